/*
 * Pairs an optional thumbnail path with an optional warning message.
 */
namespace MegabonkLevels;

public readonly record struct ThumbnailSidecar(string? Path, string? Warning);
