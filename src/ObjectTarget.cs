/*
 * Identifies an edited object by either a non-blank generator id or a non-negative placement
 * number. It round-trips through the strings "gen:<id>" and "placement:<n>". Both the factories
 * and Parse route through the same checks, so every instance holds valid data for its kind.
 */
namespace MegabonkLevels
{
    using System;
    using System.Text.Json;

    public readonly record struct ObjectTarget
    {
        public ObjectTargetKind Kind { get; }

        public string GenId { get; }

        /// <summary>
        /// Holds 0 for GenId targets, while GenId holds "" for placement targets, so Kind alone
        /// says which field is meaningful.
        /// </summary>
        public int PlacementId { get; }

        private ObjectTarget(ObjectTargetKind kind, string genId, int placementId)
        {
            Kind = kind;
            GenId = genId;
            PlacementId = placementId;
        }

        public static ObjectTarget FromGenId(string genId)
        {
            if (string.IsNullOrWhiteSpace(genId))
            {
                throw new ArgumentException("genId must not be null or whitespace.", nameof(genId));
            }

            return new ObjectTarget(ObjectTargetKind.GenId, genId, 0);
        }

        public static ObjectTarget FromPlacementId(int placementId)
        {
            // A negative number throws ArgumentOutOfRangeException, including one read by Parse.
            EditOpValidation.RequireNonNegative(placementId, nameof(placementId));
            return new ObjectTarget(ObjectTargetKind.PlacementId, "", placementId);
        }

        public string Serialize()
        {
            return Kind switch
            {
                ObjectTargetKind.GenId => "gen:" + GenId,
                ObjectTargetKind.PlacementId => $"placement:{PlacementId}",
                _ => throw new ArgumentException($"Unknown {nameof(ObjectTargetKind)}: {Kind}"),
            };
        }

        /// <summary>
        /// Prefix checks are ordinal and case-sensitive, so "Gen:x" is rejected. A null target
        /// throws NullReferenceException from StartsWith.
        /// </summary>
        public static ObjectTarget Parse(string target)
        {
            const string genPrefix = "gen:";
            const string placementPrefix = "placement:";
            if (target.StartsWith(genPrefix, StringComparison.Ordinal))
            {
                // Everything after the prefix is kept verbatim, including further colons. "gen:"
                // followed by only whitespace still throws, through FromGenId.
                return FromGenId(target.Substring(genPrefix.Length));
            }

            // "placement:abc" fails TryParse and falls through to the format error, while
            // "placement:-3" parses and then throws in FromPlacementId.
            if (target.StartsWith(placementPrefix, StringComparison.Ordinal)
                && int.TryParse(target.Substring(placementPrefix.Length), out int placementId))
            {
                return FromPlacementId(placementId);
            }

            throw new ArgumentException($"Unrecognized object target format: '{target}'.", nameof(target));
        }
    }
}
