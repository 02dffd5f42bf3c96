/*
 * A value-type identifier parsed from text: an optional "bundle:" prefix, then two or more
 * slash-separated segments. TryParse returns the first problem it finds as error text, and Parse
 * throws that text as an ArgumentException. Serialize writes the same format back out. Equality
 * and hashing compare the namespace and the segments in order.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace MegabonkLevels;

/// <summary>
/// Identifier for a catalog entry. Segments are separated by '/' and each
/// contains only [A-Za-z0-9_-]; a leading 'bundle:' selects the bundle namespace.
/// </summary>
public readonly struct CatalogId : IEquatable<CatalogId> {
    /// <summary>
    /// Must match the whole segment. Empty segments would also fail this, but they are caught
    /// earlier with a clearer message.
    /// </summary>
    private static readonly Regex SegmentPattern = new("^[A-Za-z0-9_-]+$", RegexOptions.Compiled);
    private const string BundlePrefix = "bundle:";

    public CatalogNamespace Namespace { get; }
    public IReadOnlyList<string> Segments { get; }

    private CatalogId(CatalogNamespace ns, IReadOnlyList<string> segments) {
        Namespace = ns;
        Segments = segments;
    }

    public static CatalogId Parse(string raw) {
        if (!TryParse(raw, out CatalogId id, out string? e)) {
            throw new ArgumentException(e, nameof(raw));
        }
        return id;
    }

    public static bool TryParse(string raw, out CatalogId id, out string? error) {
        id = default;
        if (string.IsNullOrWhiteSpace(raw)) {
            error = "catalogId must not be empty or whitespace.";
            return false;
        }
        CatalogNamespace ns;
        string body;
        // The ordinal match is case-sensitive, so "Bundle:a/b" reaches the unknown-prefix error.
        if (raw.StartsWith(BundlePrefix, StringComparison.Ordinal)) {
            ns = CatalogNamespace.Bundle;
            body = raw[BundlePrefix.Length..];
        } else if (raw.Contains(':')) {
            error = $"catalogId '{raw}' has an unknown namespace prefix; only 'bundle:' is recognized.";
            return false;
        } else {
            ns = CatalogNamespace.GameAsset;
            body = raw;
        }
        // "bundle:a/b" gives body "a/b" and the segments ["a","b"]. "a//b" and "a/" both produce
        // an empty segment.
        string[] segments = body.Split('/');
        foreach (string seg in segments) {
            if (seg.Length == 0) {
                error = $"catalogId '{raw}' contains an empty segment (check for leading/trailing or doubled '/').";
                return false;
            }
            if (!SegmentPattern.IsMatch(seg)) {
                error = $"catalogId '{raw}' has invalid character(s) in segment '{seg}'; only letters, digits, '_', and '-' are allowed.";
                return false;
            }
        }
        // The count is checked after the characters, so "a b" reports an invalid character rather
        // than too few segments.
        if (segments.Length < 2) {
            error = $"catalogId '{raw}' has too few segments; must have at least 2, got {segments.Length}.";
            return false;
        }
        id = new CatalogId(ns, segments);
        error = null;
        return true;
    }

    public string Serialize()
        => Namespace switch {
            CatalogNamespace.GameAsset => string.Join("/", Segments),
            CatalogNamespace.Bundle => BundlePrefix + string.Join("/", Segments),
            _ => throw new ArgumentException($"Unknown {nameof(CatalogNamespace)}: {Namespace}"),
        };

    /// <summary>
    /// default(CatalogId) has null Segments. It equals another default but never a parsed id.
    /// </summary>
    public bool Equals(CatalogId other)
        => Namespace == other.Namespace
            && (Segments is null && other.Segments is null
                || Segments is not null && other.Segments is not null && Segments.SequenceEqual(other.Segments));

    /// <summary>
    /// Hashes the segments in order, which matches the ordered SequenceEqual used in Equals.
    /// </summary>
    public override int GetHashCode() {
        var h = new HashCode();
        h.Add(Namespace);
        if (Segments is not null) {
            foreach (string s in Segments) {
                h.Add(s);
            }
        }
        return h.ToHashCode();
    }

    public override string ToString() {
        var sb = new StringBuilder();
        _ = sb.Append("CatalogId { ");
        if (PrintMembers(sb)) {
            _ = sb.Append(' ');
        }
        _ = sb.Append('}');
        return sb.ToString();
    }

    private bool PrintMembers(StringBuilder builder) {
        _ = builder.Append("Namespace = ");
        _ = builder.Append(Namespace);
        _ = builder.Append(", Segments = ");
        // Appends the list object's own string form, not the individual segment values.
        _ = builder.Append(Segments);
        return true;
    }

    public static bool operator !=(CatalogId left, CatalogId right) => !(left == right);
    public static bool operator ==(CatalogId left, CatalogId right) => left.Equals(right);

    public override bool Equals(object? obj) => obj is CatalogId other && Equals(other);
}
