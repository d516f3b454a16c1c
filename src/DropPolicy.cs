/*
 * Classifies world objects by prefab name for the mining features: a fixed list of rock and cliff
 * names counts as targets and a second list is excluded. Both lists are also kept as stable-hash
 * lookups, so callers that hold only a hash can resolve or reject it.
 */
using System;
using System.Collections.Generic;

namespace MistlandsControl;

internal static class DropPolicy
{
    /// <summary>
    /// Static fields initialize in text order, so this array must stay above TargetHashes;
    /// otherwise TargetIds would enumerate a null array.
    /// </summary>
    private static readonly string[] Targets =
    {
        "cliff_mistlands1", "cliff_mistlands1_frac", "cliff_mistlands2", "cliff_mistlands2_frac",
        "rock_mistlands1", "rock_mistlands1_frac", "rock_mistlands2", "rock_mistlands2_frac",
        "rock1_mistlands", "rock1_mountain_frac"
    };

    /// <summary>
    /// Dictionary.Add throws on a repeated key, so two names with the same stable hash would make
    /// the static initialization of this type fail.
    /// </summary>
    private static Dictionary<int, string> TargetIds()
    {
        var result = new Dictionary<int, string>();
        foreach (string name in Targets)
            result.Add(StringExtensionMethods.GetStableHashCode(name), name);
        return result;
    }

    private static HashSet<int> ExcludedIds()
    {
        var result = new HashSet<int>();
        foreach (string name in new[]
        {
            "cliff_mistlands1_creep", "cliff_mistlands1_creep_frac", "ancient_skull", "giant_skull_frac",
            "giant_ribs_frac", "giant_helmet1_destruction", "giant_helmet2_destruction",
            "MineRock_Copper", "MineRock_Iron", "MineRock_Obsidian", "MineRock_Tin",
            "rock4_copper_frac", "rock3_silver_frac", "silvervein_frac"
        })
            result.Add(StringExtensionMethods.GetStableHashCode(name));
        return result;
    }

    private static readonly Dictionary<int, string> TargetHashes = TargetIds();
    private static readonly HashSet<int> ExcludedHashes = ExcludedIds();

    internal static string NameForHash(int hash) =>
        TargetHashes.TryGetValue(hash, out string name) ? name : null;

    internal static bool Excluded(int hash) => ExcludedHashes.Contains(hash);

    internal static string Normalize(string name)
    {
        // The loop removes stacked suffixes, for example "rock1_mistlands(Clone)(Clone)" becomes
        // "rock1_mistlands"; a null name passes through unchanged.
        while (name != null && name.EndsWith("(Clone)", StringComparison.Ordinal))
            name = name.Substring(0, name.Length - "(Clone)".Length);
        return name;
    }

    internal static bool IsTarget(string name)
    {
        name = Normalize(name);
        // This is a linear ordinal comparison against the same list the hash lookup is built from.
        foreach (string target in Targets)
            if (target == name)
                return true;
        return false;
    }
}
