/*
 * Decides where a screenshot is written. Rooted paths, and runs without an evidence directory,
 * keep the given path. Relative paths are placed under the evidence directory and refused with an
 * error when that file already exists.
 */
namespace MegabonkLevels;

/// <summary>Evidence-directed screenshots must never collide with an artifact which has already been submitted.</summary>
public readonly record struct ScreenshotTarget(string? Path, string? Error);

public static class ScreenshotPath
{
    public const string EvidenceVariable = "MEGABONK_EVIDENCE_DIR";

    public static ScreenshotTarget Resolve(string path, string? evidenceDirectory, Func<string, bool> exists)
    {
        if (Path.IsPathRooted(path) || string.IsNullOrEmpty(evidenceDirectory))
        {
            return new ScreenshotTarget(path, null);
        }

        var target = Path.Combine(evidenceDirectory, path);
        return exists(target)
            ? new ScreenshotTarget(null, target + " already exists; choose another name")
            : new ScreenshotTarget(target, null);
    }
}
