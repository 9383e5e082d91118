/*
 * Maps the kicking boot weapons to biome tiers and keeps a per-biome cache of left, right and wrap
 * visual prefabs. A table of stable name hashes, built once by Initialize, lets callers find a
 * tier in three ways: from an equipped item, from a networked player's synced right-item hash, or
 * from a VisEquipment's current item hashes. Private Humanoid and VisEquipment fields are read by
 * reflection through FieldInfoCache. CacheBiome fills the prefab dictionaries, GetPrefab and
 * GetWrapPrefab read them, and TrimCache or ClearCache empty them.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using Object = UnityEngine.Object;

namespace MixKickingFightingStyle;

/// <summary>
/// Looks up a named field once, by reflection, and reads it from any target later on.
/// </summary>
internal sealed class FieldInfoCache
{
    private readonly FieldInfo _field;

    public FieldInfoCache(Type type, string fieldName) => _field = AccessTools.Field(type, fieldName);
    /// <summary>
    /// When the lookup found no field, _field is null and Get returns null instead of throwing, so
    /// callers' `is int` and `as` checks just fail.
    /// </summary>
    public object Get(object target) => _field?.GetValue(target);
}

internal static class KickBootVisuals
{
    /// <summary>
    /// Keyed by biome name, such as "Meadows". WrapPrefabs uses the biome plus an "L" or "R" suffix
    /// instead.
    /// </summary>
    private static readonly Dictionary<string, GameObject> LeftPrefabs = new Dictionary<string, GameObject>();
    private static readonly Dictionary<string, GameObject> RightPrefabs = new Dictionary<string, GameObject>();
    private static readonly Dictionary<string, GameObject> WrapPrefabs = new Dictionary<string, GameObject>();
    private static readonly FieldInfoCache RightField = new FieldInfoCache(typeof(Humanoid), "m_rightItem");
    private static readonly FieldInfoCache VisField = new FieldInfoCache(typeof(Humanoid), "m_visEquipment");
    private static readonly FieldInfoCache RightHash = new FieldInfoCache(typeof(VisEquipment), "m_currentRightItemHash");
    /// <summary>
    /// Stable hash of each boot prefab name, mapped to its biome. It stays empty until Initialize
    /// runs, so every tier lookup before then fails.
    /// </summary>
    private static readonly Dictionary<int, string> BiomesByHash = new Dictionary<int, string>();
    /// <summary>
    /// Checked in this order by TryGetVisualTier: right hand, right back, left hand, left back.
    /// </summary>
    private static readonly FieldInfoCache[] StandWeaponHashes = {
        RightHash,
        new FieldInfoCache(typeof(VisEquipment), "m_currentRightBackItemHash"),
        new FieldInfoCache(typeof(VisEquipment), "m_currentLeftItemHash"),
        new FieldInfoCache(typeof(VisEquipment), "m_currentLeftBackItemHash")
    };

    public static void Initialize()
    {
        // Substring(3) drops the "01_" prefix, so "01_Meadows" stores the hash of
        // "MKS_MeadowsBoots" under "Meadows". These names must match the Tier.PrefabName values
        // Plugin registers.
        foreach (var key in new[] { "01_Meadows", "02_BlackForest", "03_Ocean", "04_Swamp", "05_Mountain", "06_Plains", "07_Mistlands", "08_Ashlands", "09_DeepNorth" })
            BiomesByHash[("MKS_" + key.Substring(3) + "Boots").GetStableHashCode()] = key.Substring(3);
    }

    /// <summary>
    /// Turns a biome name into its numbered asset key. Any other name throws ArgumentException.
    /// </summary>
    internal static string AssetKey(string biome)
    {
        switch (biome)
        {
            case "Meadows": return "01_Meadows";
            case "BlackForest": return "02_BlackForest";
            case "Ocean": return "03_Ocean";
            case "Swamp": return "04_Swamp";
            case "Mountain": return "05_Mountain";
            case "Plains": return "06_Plains";
            case "Mistlands": return "07_Mistlands";
            case "Ashlands": return "08_Ashlands";
            case "DeepNorth": return "09_DeepNorth";
            default: throw new ArgumentException("Unknown boot biome", nameof(biome));
        }
    }

    /// <summary>
    /// Adds each of the three driver components only if the player lacks it, so repeated calls
    /// never stack duplicates. A null player does nothing.
    /// </summary>
    public static void Ensure(Player player)
    {
        if (player != null && player.GetComponent<KickBootVisualDriver>() == null)
            player.gameObject.AddComponent<KickBootVisualDriver>();
        if (player != null && player.GetComponent<KickAnimationDriver>() == null)
            player.gameObject.AddComponent<KickAnimationDriver>();
        if (player != null && player.GetComponent<KickCombatDriver>() == null)
            player.gameObject.AddComponent<KickCombatDriver>();
    }

    internal static bool TryGetVisualTier(VisEquipment equipment, out string biome)
    {
        biome = null;
        if (!equipment) return false;
        foreach (var field in StandWeaponHashes)
        {
            // A missing or non-int field fails the pattern, and the first slot holding a boot hash
            // wins.
            if (field.Get(equipment) is int hash && BiomesByHash.TryGetValue(hash, out biome)) return true;
        }
        return false;
    }

    internal static bool IsBootHash(int hash) => BiomesByHash.ContainsKey(hash);

    internal static ItemDrop.ItemData GetRightItem(Humanoid humanoid) => RightField.Get(humanoid) as ItemDrop.ItemData;

    /// <summary>
    /// Tries three sources in turn. First comes the local item's drop prefab name. For a valid
    /// network view this client does not own, the ZDO's synced right-item hash decides the result
    /// alone. Otherwise the VisEquipment's current right hash is used. The humanoid must not be
    /// null.
    /// </summary>
    internal static bool TryGetEquippedTier(Humanoid humanoid, out string biome)
    {
        biome = null;
        var item = GetRightItem(humanoid);
        // A right item that is not a boot falls through to the later sources instead of returning
        // false.
        if (item?.m_dropPrefab && BiomesByHash.TryGetValue(item.m_dropPrefab.name.GetStableHashCode(), out biome)) return true;
        var network = humanoid.GetComponent<ZNetView>();
        if (network && network.IsValid() && !network.IsOwner())
        {
            return BiomesByHash.TryGetValue(network.GetZDO().GetInt(ZDOVars.s_rightItem, 0), out biome);
        }
        if (VisField.Get(humanoid) is VisEquipment equipment && equipment != null && RightHash.Get(equipment) is int hash) return BiomesByHash.TryGetValue(hash, out biome);
        return false;
    }

    /// <summary>
    /// Reads the biome straight from the prefab name, with no hash table, so it works before
    /// Initialize.
    /// </summary>
    internal static bool TryGetTier(ItemDrop.ItemData item, out string biome)
    {
        biome = null;
        var prefab = item?.m_dropPrefab != null ? item.m_dropPrefab.name : string.Empty;
        if (string.IsNullOrEmpty(prefab)) return false;
        if (!prefab.StartsWith("MKS_", StringComparison.Ordinal) || !prefab.EndsWith("Boots", StringComparison.Ordinal)) return false;
        // Strips "MKS_" (4 chars) and "Boots" (5 chars). For "MKS_MeadowsBoots", length 16 gives
        // Substring(4, 7) = "Meadows". Both affixes must match, so the length is at least 9 and
        // the call cannot throw.
        biome = prefab.Substring(4, prefab.Length - 9);
        return true;
    }

    /// <summary>
    /// Only LeftPrefabs keys are checked for removal. The removals are collected first because
    /// changing a dictionary while enumerating it throws.
    /// </summary>
    internal static void TrimCache(HashSet<string> keep)
    {
        var remove = new List<string>();
        foreach (var key in LeftPrefabs.Keys) if (!keep.Contains(key)) remove.Add(key);
        foreach (var key in remove)
        {
            LeftPrefabs.Remove(key);
            RightPrefabs.Remove(key);
            WrapPrefabs.Remove(key + "L");
            WrapPrefabs.Remove(key + "R");
        }
    }

    internal static void ClearCache()
    {
        LeftPrefabs.Clear(); RightPrefabs.Clear(); WrapPrefabs.Clear();
    }

    /// <summary>
    /// Overwrites any earlier entries for the biome. A wrap for "Meadows" is stored as "MeadowsL"
    /// and "MeadowsR".
    /// </summary>
    internal static void CacheBiome(string biome, GameObject left, GameObject right, GameObject leftWrap, GameObject rightWrap)
    {
        LeftPrefabs[biome] = left;
        RightPrefabs[biome] = right;
        WrapPrefabs[biome + "L"] = leftWrap;
        WrapPrefabs[biome + "R"] = rightWrap;
    }

    internal static GameObject GetWrapPrefab(string biome, bool left)
    {
        WrapPrefabs.TryGetValue(biome + (left ? "L" : "R"), out var wrap);
        return wrap;
    }

    /// <summary>
    /// Returns null when the biome has not been cached.
    /// </summary>
    internal static GameObject GetPrefab(string biome, bool left)
    {
        (left ? LeftPrefabs : RightPrefabs).TryGetValue(biome, out var prefab);
        return prefab;
    }
}
