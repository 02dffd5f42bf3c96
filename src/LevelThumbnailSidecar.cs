using System;
using System.Buffers.Binary;
using System.IO;
using System.Linq;

namespace MegabonkLevels;

/// <summary>
/// Looking for a level's thumbnail next to its manifest: an image named
/// &lt;name&gt;.png (or .jpg/.jpeg) beside &lt;name&gt;.mblevel.json.
/// The stem match is exact, not a prefix.
/// </summary>
public static class LevelThumbnailSidecar
{
    private static readonly string[] Extensions = [".png", ".jpg", ".jpeg"];

    // Checked before reading, so a stray large file can't tie up the frame.
    public const long MaxBytes = 8L * 1024 * 1024;

    // The largest width or height a thumbnail may have.
    public const int MaxDimension = 4096;

    // A map's biome icon lives alongside its thumbnail as <name>.biome.png,
    // so a different suffix is all it takes to ask for one instead.
    public const string BiomeSuffix = ".biome";

    private const string LevelSuffix = ".mblevel.json";

    public static ThumbnailSidecar Find(string levelPath, string stemSuffix = "")
    {
        var what = stemSuffix == BiomeSuffix ? "biome icon" : "thumbnail";
        var file = Path.GetFileName(levelPath);
        // Trimming the full double suffix makes "a.mblevel.json" give "a";
        // GetFileNameWithoutExtension alone would give "a.mblevel".
        var baseName = file.EndsWith(LevelSuffix, StringComparison.OrdinalIgnoreCase)
            ? file[..^LevelSuffix.Length]
            : Path.GetFileNameWithoutExtension(file);

        var directory = Path.GetDirectoryName(Path.GetFullPath(levelPath))!;
        string[] names;
        try
        {
            names = Directory.GetFiles(directory);
        }
        catch (DirectoryNotFoundException)
        {
            // A missing folder means there is nothing to find, so it is reported silently like no
            // match.
            return default(ThumbnailSidecar);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return new ThumbnailSidecar(null, $"could not scan '{directory}' for a {what}: {e.Message}.");
        }

        // The extension test and the stem test each ignore case, so "A.PNG" and "a.png" both match
        // and then count as two images.
        var matches = names
            .Where(f => Extensions.Contains(Path.GetExtension(f), StringComparer.OrdinalIgnoreCase)
                     && string.Equals(Path.GetFileNameWithoutExtension(f), baseName + stemSuffix, StringComparison.OrdinalIgnoreCase))
            .OrderBy(f => f, StringComparer.Ordinal)
            .ToList();
        // Nothing found is not an error, so this returns with neither a path nor a message.
        if (matches.Count == 0)
        {
            return default;
        }

        // A name carrying path or control characters is one this project
        // wouldn't have written, so decline rather than pass it along
        // unexamined.
        if (string.IsNullOrWhiteSpace(baseName) || baseName.IndexOfAny(['/', '\\', ':']) >= 0
            || baseName.Any(char.IsControl))
        {
            return new ThumbnailSidecar(null, $"skipping {what} for invalid level name '{baseName}'.");
        }

        if (matches.Count > 1)
        {
            // Two images for one level means someone's been copying files
            // around, and which of them the filesystem returns first isn't
            // something the mod should pick.
            return new ThumbnailSidecar(null,
                $"ambiguous {what} for '{baseName}': "
                + $"{string.Join(", ", matches.Select(Path.GetFileName))}; keep one image.");
        }

        return Validate(matches[0], what);
    }

    // What decides this is a picture is the file's magic bytes, not its
    // extension.
    public static bool TryReadDimensions(byte[] data, out int width, out int height)
    {
        width = height = 0;
        // Both readers set the out values, so a failed PNG check leaves JPEG to decide and a
        // double failure leaves zeros.
        return TryReadPng(data, out width, out height)
            || TryReadJpeg(data, out width, out height);
    }

    public static bool DimensionsWithinLimit(int width, int height) =>
        width is > 0 and <= MaxDimension && height is > 0 and <= MaxDimension;

    private static ThumbnailSidecar Validate(string file, string kind)
    {
        var name = Path.GetFileName(file);
        try
        {
            // A linked file is declined before its length is read, so a size and content from
            // elsewhere are never taken for this level's.
            if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0)
            {
                return new ThumbnailSidecar(null, $"skipping linked {kind} '{name}'.");
            }

            var length = new FileInfo(file).Length;
            if (length == 0)
            {
                return new ThumbnailSidecar(null, $"{kind} '{name}' is empty.");
            }
            if (length > MaxBytes)
            {
                return new ThumbnailSidecar(null, $"{kind} '{name}' is {length} bytes, over the {MaxBytes} byte limit.");
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return new ThumbnailSidecar(null, $"could not inspect {kind} '{name}': {e.Message}.");
        }

        return new ThumbnailSidecar(file, null);
    }

    // IHDR is the first chunk in any valid PNG, so the width and height sit
    // in the first 24 bytes - found with one read and no image library.
    private static bool TryReadPng(byte[] data, out int width, out int height)
    {
        width = height = 0;
        ReadOnlySpan<byte> magic = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];
        ReadOnlySpan<byte> ihdr = [0x49, 0x48, 0x44, 0x52];
        // Bytes 8 to 11 hold the IHDR length and are not checked; only the signature and the chunk
        // type must match.
        if (data.Length < 24
            || !data.AsSpan(0, 8).SequenceEqual(magic)
            || !data.AsSpan(12, 4).SequenceEqual(ihdr))
            return false;
        // Read as signed ints, so a value of 0x80000000 or above comes out negative;
        // DimensionsWithinLimit rejects anything not above zero.
        width = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16));
        height = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20));
        return true;
    }

    // The dimensions live in the first frame header, which varies in position
    // with the segments before it, so the segments get walked.
    private static bool TryReadJpeg(byte[] data, out int width, out int height)
    {
        width = height = 0;
        if (data.Length < 4 || data[0] != 0xFF || data[1] != 0xD8)
            return false;
        var i = 2;
        while (i + 4 <= data.Length)
        {
            if (data[i] != 0xFF)
                return false;
            var marker = data[i + 1];
            // A run of 0xFF bytes is fill before a marker, so the cursor moves one byte and reads
            // again.
            if (marker == 0xFF)
            {
                i++;
                continue;
            }
            // SOF0 to SOF15 carry the frame size, but C4, C8 and CC share the range while being
            // Huffman tables, reserved and arithmetic-coding data, so they are skipped as ordinary
            // segments.
            if (marker is >= 0xC0 and <= 0xCF and not 0xC4 and not 0xC8 and not 0xCC)
            {
                if (i + 9 > data.Length)
                    return false;
                // In a frame header the length and precision come first, so height is the
                // big-endian pair at i + 5 and width at i + 7.
                height = (data[i + 5] << 8) | data[i + 6];
                width = (data[i + 7] << 8) | data[i + 8];
                return true;
            }
            // Each segment length counts its own two length bytes but not the two marker bytes, so
            // the next marker is at i + 2 + length; for a length of 16 at i = 2 that is offset 20.
            i += 2 + ((data[i + 2] << 8) | data[i + 3]);
        }
        return false;
    }
}
