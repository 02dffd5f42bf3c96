/*
 * Parse maps a game-asset CatalogId onto a CatalogRoute by testing its segments against the known
 * shapes in turn: interactable kinds with no index, interactable kinds with an index, then shapes
 * rooted at a map name. A segment that fails ParseMap or Number, or a shape that matches no
 * branch, raises the ArgumentException built by Unresolvable. Fields that a shape lacks are filled
 * with EMap.None or 0.
 */
namespace MegabonkLevels;

/// <summary>Where a catalog entry sits in a bundle, derived from its
/// inventory shape.
/// Shapes:
///   interactable/(chest|chestFree|boombox)
///   interactable/(rail|chargeShrine|greedShrine)/{i}
///   {Map}/shrines/{i}
///   {Map}/randomObjectsOverride/{i}/{j}
///   {Map}/stage{S}/randomMapObjects/{i}/{j}
///   {Map}/stage{S}/stageTilePrefabs/(flat|specific)/{i}
/// where i is the game's roster index and j a sub-index within that
/// list. SubIndex is 0 for every single-element shape.</summary>
public readonly record struct CatalogRoute(
    CatalogRouteKind Kind,
    EMap Map,
    int Stage,
    int Index,
    int SubIndex)
{
    public static CatalogRoute Parse(CatalogId id)
    {
        // Only GameAsset ids carry these paths, so any other id is rejected before its segments
        // are read.
        if (id.Namespace != CatalogNamespace.GameAsset)
        {
            throw new ArgumentException(
                $"'{id.Serialize()}' is not a game-asset catalogId.", nameof(id));
        }

        var segments = id.Segments;

        if (segments.Count == 2 && segments[0] == "interactable")
        {
            return new CatalogRoute(
                segments[1] switch
                {
                    "chest" => CatalogRouteKind.Chest,
                    "chestFree" => CatalogRouteKind.ChestFree,
                    "boombox" => CatalogRouteKind.Boombox,
                    _ => throw Unresolvable(id),
                },
                EMap.None, 0, 0, 0);
        }
        // An unrecognised second segment yields null here and is not rejected yet. The id falls
        // through to the map-rooted shapes below, where its first segment must then parse as a
        // map.
        if (segments.Count == 3 && segments[0] == "interactable")
        {
            var kind = segments[1] switch
            {
                "rail" => CatalogRouteKind.Rail,
                "chargeShrine" => CatalogRouteKind.ChargeShrine,
                "greedShrine" => CatalogRouteKind.GreedShrine,
                _ => (CatalogRouteKind?)null,
            };
            if (kind is { } k)
            {
                return new CatalogRoute(k, EMap.None, 0, Number(segments[2], id), 0);
            }
        }

        // The map is parsed before any count check, so every remaining shape needs a valid map as
        // its first segment.
        var map = ParseMap(segments[0], id);
        if (segments.Count == 3 && segments[1] == "shrines")
        {
            return new CatalogRoute(CatalogRouteKind.Shrine, map, 0, Number(segments[2], id), 0);
        }
        if (segments.Count == 4 && segments[1] == "randomObjectsOverride")
        {
            return new CatalogRoute(
                CatalogRouteKind.RandomObjectOverride, map, 0,
                Number(segments[2], id), Number(segments[3], id));
        }
        if (segments.Count >= 4 && segments[1].StartsWith("stage", StringComparison.Ordinal))
        {
            // Drops the five-letter stage prefix: stage3 gives 3, while a bare stage leaves an
            // empty string that Number rejects.
            var stage = Number(segments[1][5..], id);
            if (segments.Count == 5 && segments[2] == "randomMapObjects")
            {
                return new CatalogRoute(
                    CatalogRouteKind.RandomMapObject, map, stage,
                    Number(segments[3], id), Number(segments[4], id));
            }
            if (segments.Count == 5 && segments[2] == "stageTilePrefabs" && segments[3] == "flat")
            {
                return new CatalogRoute(
                    CatalogRouteKind.FlatTilePrefab, map, stage,
                    Number(segments[4], id), 0);
            }
            if (segments.Count == 5 && segments[2] == "stageTilePrefabs" && segments[3] == "specific")
            {
                return new CatalogRoute(
                    CatalogRouteKind.SpecificTilePrefab, map, stage,
                    Number(segments[4], id), 0);
            }
        }
        throw Unresolvable(id);
    }

    private static EMap ParseMap(string segment, CatalogId id)
    {
        // Enum.TryParse also accepts numeric text such as 99. The IsDefined check rejects a value
        // with no named member, and None is refused as a map.
        if (!Enum.TryParse<EMap>(segment, ignoreCase: true, out var map)
            || map == EMap.None || !Enum.IsDefined(typeof(EMap), map))
        {
            throw Unresolvable(id);
        }
        return map;
    }

    /// <summary>
    /// Default int parsing accepts a sign, so -1 parses but fails the n &gt;= 0 test and throws.
    /// </summary>
    private static int Number(string segment, CatalogId id) =>
        int.TryParse(segment, out var n) && n >= 0 ? n : throw Unresolvable(id);

    /// <summary>
    /// Returns the exception rather than throwing it, so callers can use it as a throw expression
    /// in switch arms and conditionals.
    /// </summary>
    private static ArgumentException Unresolvable(CatalogId id) => new(
        $"catalogId '{id.Serialize()}' does not match a known game-asset catalog shape.", nameof(id));
}
