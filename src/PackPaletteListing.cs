/*
 * Record pairing palette entries with pack/asset pairs missing from bundles.
 */
using System.Collections.Generic;

namespace MegabonkLevels;
public readonly record struct PackPaletteListing(
  IReadOnlyList<PaletteEntry> Entries,
  IReadOnlyList<(string Pack, string Asset)> MissingFromBundle);
