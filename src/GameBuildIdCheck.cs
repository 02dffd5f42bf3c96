namespace MegabonkLevels;

/// <summary>
/// Compares a level's saved game build id with the running one. The answer is only logged: a level
/// from another build still loads.
/// </summary>
public static class GameBuildIdCheck
{
    /// <summary>
    /// Null when the ids agree or either is unknown (null or blank).
    /// </summary>
    public static string? MismatchWarning(string? savedBuildId, string? currentBuildId)
    {
        if (string.IsNullOrWhiteSpace(savedBuildId) || string.IsNullOrWhiteSpace(currentBuildId)
            || savedBuildId == currentBuildId)
            return null;
        return $"Level was saved on game build {savedBuildId}, this is build {currentBuildId}; it may not play as it was built.";
    }
}
