using System.Text.Json.Nodes;

namespace MegabonkLevels;

/// <summary>Snapshot of the running game's Steamworks state.</summary>
public readonly record struct SteamReadiness(bool Ready, string? BuildId)
{
    private const string NotInitializedMessage = "Steamworks is not initialized";

    /// <summary>
    /// Reads the current build id. Until Steamworks has been initialized the read throws,
    /// and that reads as not ready.
    /// </summary>
    public static SteamReadiness Probe(Func<string> currentBuildId)
    {
        try
        {
            // Any other exception from the read passes through to the caller.
            return new SteamReadiness(true, currentBuildId());
        }
        catch (Exception exception) when (exception.Message.Contains(NotInitializedMessage))
        {
            return new SteamReadiness(false, null);
        }
    }

    /// <summary>
    /// The build id is written only when Steamworks is ready.
    /// </summary>
    public JsonObject ToJson()
    {
        JsonObject record = new() { ["ready"] = Ready };
        if (Ready)
        {
            // A ready probe with a null id writes "buildId": null, not leave the key out.
            record["buildId"] = BuildId;
        }
        return record;
    }
}
