/*
 * A name counts as a boss portal when, ignoring case, it contains both "portal" and "boss" but not
 * "spawn". For example, "BossPortal" passes, "BossPortalSpawn" fails, and null or blank names
 * fail.
 */
namespace MegabonkLevels
{
    public static class EditorValidationTargets
    {
        public static bool IsBossPortalName(string? objectName)
        {
            if (string.IsNullOrWhiteSpace(objectName))
                return false;

            string name = objectName.ToLowerInvariant();
            return name.Contains("portal") && name.Contains("boss") && !name.Contains("spawn");
        }
    }
}
