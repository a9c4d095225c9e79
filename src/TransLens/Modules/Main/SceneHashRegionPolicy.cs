/*
 * Chooses which configured areas feed the scene hash, and folds per-region hashes into one value.
 */
#nullable enable

using System;
using System.Linq;
using System.Collections.Generic;
using TransLens.Modules.Translate;

namespace TransLens.Modules.Main;

internal static class SceneHashRegionPolicy
{
    public static IReadOnlyList<SceneTranslationArea> SelectGameRegions(
        TranslationScenario scenario,
        GameScanMode scanMode,
        IReadOnlyList<SceneTranslationArea> configuredAreas)
        => scenario == TranslationScenario.Game &&
           scanMode == GameScanMode.DialogueAreas &&
           configuredAreas.Count > 0
            ? [.. configuredAreas.Where(area => !area.IsEmpty).Select(area => area.Clamp())]
            : [];

    public static long CombineRegionHashes(ReadOnlySpan<long> regionHashes)
    {
        unchecked
        {
            const ulong offset = 14695981039346656037;
            const ulong prime = 1099511628211;
            // Seeding with the count and multiplying after each xor makes the result depend on
            // both order and number of regions. Being unchecked lets the product wrap.
            var hash = (offset ^ (uint)regionHashes.Length) * prime;
            foreach (var regionHash in regionHashes)
            {
                hash = (hash ^ (ulong)regionHash) * prime;
            }
            return (long)hash;
        }
    }
}
