/*
 * Builds a blank level for the requested map, stage, tier and size, writes it as a new file in the
 * levels directory and starts it, then returns the file's name and path as JSON. The stage index
 * and the size are checked against the map's data before anything is written, so a refused request
 * throws and leaves no file.
 */
using Assets.Scripts.MapGeneration.ProceduralTiles;
using System.Linq;
using System.Text.Json.Nodes;

namespace MegabonkLevels;

// An empty, playable level of a chosen size — the from-scratch starting point.
public static class NewLevel
{
    public static JsonObject Create(string? requestedName, NewLevelArgs args, ModLogger logger)
    {
        var map = (EMap)args.Map;
        var mapData = LevelLoaderPatch.FindMapData(map)
                      ?? throw new System.InvalidOperationException($"no MapData for map {map}");
        if (args.StageIndex >= mapData.stages.Length)
        {
            throw new System.ArgumentException(
                $"stageIndex {args.StageIndex} is out of range for {map} ({mapData.stages.Length} stages)");
        }

        var level = BlankLevel.Create(
            map, args.StageIndex, args.Tier, args.Size,
            mapData.stages[args.StageIndex].mapParameters.scaledTileWidth,
            GameBuildIdPatch.CurrentBuildId() ?? "");

        // The grid built from the requested size is checked against the stage's own map size, and
        // any message returned is the reason for the refusal.
        var refusal = FromScratchLayout.SizeRefusal(
            level.Grid.Value, mapData.stages[args.StageIndex].mapParameters.size);
        if (refusal is not null)
        {
            throw new System.ArgumentException(refusal);
        }

        var fileName = EditorFileNaming.NewLevelFileName(requestedName, LiveEditPatch.ListLevelFiles());
        var path = System.IO.Path.Combine(LiveEditPatch.LevelsDirectoryPath(), fileName);
        System.IO.File.WriteAllText(path, LevelFileSerializer.Serialize(level));

        // A failed start throws, but the file written above stays on disk.
        if (!LevelLoaderPatch.LoadAndStart(path, logger))
        {
            throw new System.InvalidOperationException("could not start " + fileName);
        }
        EditorMode.RequestReenter(logger);
        logger.Msg($"NewLevel: wrote {fileName} ({args.Size}x{args.Size} {map} stage {args.StageIndex} tier {args.Tier}) and started it");
        return new JsonObject { ["name"] = fileName, ["path"] = path };
    }
}
