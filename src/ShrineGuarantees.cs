using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MegabonkLevels
{
    // A constraint over where shrines of a kind must end up, named by the level's author instead
    // of a slot index picked at random out of that kind's reachable slots. A rectangle pins the
    // certain shrine; the random ones stay free to go anywhere else.
    public readonly record struct ShrineGuarantee(
        string Kind,
        float MinX,
        float MaxX,
        float MinZ,
        float MaxZ,
        bool Outside = false);

    public static class ShrineGuarantees
    {
        // Satisfied by a shrine of the right kind inside the rectangle, or outside it when
        // `Outside` is set.
        public static bool Satisfies(ShrineGuarantee guarantee, ExtraShrineKind kind, Vector3Data position) =>
            ExtraShrines.ParseKinds(new[] { guarantee.Kind })[0] == kind && Inside(guarantee, position) != guarantee.Outside;

        public static IReadOnlyList<ShrineGuarantee> Unmet(
            IReadOnlyList<ShrineGuarantee> guarantees, IReadOnlyList<(ExtraShrineKind Kind, Vector3Data Position)> placed)
        {
            // A null guarantee list counts as no guarantees. A guarantee counts as met by any
            // placed shrine, so one shrine can satisfy several guarantees at once.
            return (guarantees ?? Array.Empty<ShrineGuarantee>())
                .Where(g => !placed.Any(p => Satisfies(g, p.Kind, p.Position)))
                .ToList();
        }

        // Which slots may receive `kind` so the first unmet guarantee of that kind is satisfied;
        // null when none constrains it.
        public static IReadOnlyList<int> CandidateIndexes(
            IReadOnlyList<ShrineGuarantee> guarantees, ExtraShrineKind kind,
            IReadOnlyList<Vector3Data> spots, IReadOnlyList<(ExtraShrineKind Kind, Vector3Data Position)> placed)
        {
            // Only the first unmet guarantee of this kind constrains the slots; later ones wait
            // until it is met.
            var guarantee = Unmet(guarantees, placed).Where(g => ExtraShrines.ParseKinds(new[] { g.Kind })[0] == kind).Cast<ShrineGuarantee?>().FirstOrDefault();
            if (guarantee is null) return null;
            // An empty list, not null, means a guarantee exists but no slot satisfies it.
            return Enumerable.Range(0, spots.Count).Where(i => Satisfies(guarantee.Value, kind, spots[i])).ToList();
        }

        public static void Validate(IReadOnlyList<ShrineGuarantee> guarantees)
        {
            if (guarantees == null) return;
            foreach (var g in guarantees)
            {
                // Summing the four bounds catches NaN or infinity in any one of them with a single
                // finite check.
                if (!ExtraShrines.IsKnownKind(g.Kind) || !float.IsFinite(g.MinX + g.MaxX + g.MinZ + g.MaxZ) ||
                    g.MinX > g.MaxX || g.MinZ > g.MaxZ)
                {
                    throw new ArgumentException("Each shrine guarantee names a known kind and a world rectangle with min <= max on both axes.");
                }
            }
        }

        private static bool Inside(ShrineGuarantee g, Vector3Data p) => p.X >= g.MinX && p.X <= g.MaxX && p.Z >= g.MinZ && p.Z <= g.MaxZ;
    }
}
