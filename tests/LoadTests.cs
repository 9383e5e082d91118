/*
 * Loads the plug-in into a fresh host and checks the config file it writes, the Harmony patches it
 * applies and removes, and how values edited in that file are read back. ReadConfig turns the
 * written file into Section/Key entries for the assertions.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using MixKickingFightingStyle;
using Xunit;

namespace Tests;

public class LoadTests
{
    /// <summary>Reads "Section/Key" to the written value.</summary>
    internal static Dictionary<string, string> ReadConfig(string path)
    {
        var values = new Dictionary<string, string>();
        // Keys met before any section header get a key that starts with a slash, since the null
        // section concatenates as empty.
        string section = null;
        foreach (string raw in File.ReadAllLines(path))
        {
            string line = raw.Trim();
            if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
            else if (line.Length > 0 && !line.StartsWith("#") && line.Contains('='))
            {
                // Splitting at the first '=' keeps any later '=' in the value;
                // KickDamageMultiplier = 1 under [Combat] becomes Combat/KickDamageMultiplier with
                // value 1, and a repeated key keeps its last value.
                int split = line.IndexOf('=');
                values[section + "/" + line.Substring(0, split).Trim()] = line.Substring(split + 1).Trim();
            }
        }
        return values;
    }

    [Fact]
    public void LoadWritesConfigPatchesAndUnloadUndoesIt()
    {
        using var host = new TestHost().Load();
        var config = ReadConfig(host.ConfigPath);
        Assert.Equal("5", config["Crescent/ChargeDuration"]);
        Assert.Equal("1", config["Combat/KickDamageMultiplier"]);
        Assert.Equal("1.25", config["Utility/CartPullSpeedMultiplier"]);
        Assert.Equal("true", config["Combat Skills/UseFeetSkill"]);
        Assert.Equal("8", config["Takedown/HoldStaminaPerSecond"]);
        Assert.Equal("3", config["CounterHeavy/DurationSeconds"]);
        Assert.Equal("true", config["Combat Skills/FeetDefaultApplied053"]);
        Assert.Equal("true", config["Compatibility/CrescentFlowDefaultsApplied"]);
        Assert.Contains(Harmony.GetAllPatchedMethods(), method => method.DeclaringType == typeof(Attack) && method.Name == "DoMeleeAttack");
        Assert.Contains(Harmony.GetAllPatchedMethods(), method => method.DeclaringType == typeof(Character) && method.Name == "UpdateWalking");

        UnityEngine.Object.DestroyImmediate(host.Plugin.gameObject);
        // Destroying the plug-in's object must leave no patch owned by its GUID.
        Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), method => Harmony.GetPatchInfo(method).Owners.Contains(Plugin.PluginGuid));
    }

    [Fact]
    public void OutOfRangeValueInFileComesBackClamped()
    {
        using var first = new TestHost().Load();
        string path = first.ConfigPath;
        UnityEngine.Object.DestroyImmediate(first.Plugin.gameObject);
        // The replacements match the exact text the first load wrote, so any change in that
        // formatting would leave the file unchanged.
        File.WriteAllText(path, File.ReadAllText(path)
            .Replace("CartPullSpeedMultiplier = 1.25", "CartPullSpeedMultiplier = 7.5")
            .Replace("KickDamageMultiplier = 1", "KickDamageMultiplier = 0.01")
            .Replace("UseFeetSkill = true", "UseFeetSkill = false"));

        using var second = new TestHost();
        // The edited file is copied into the second host's root before Load, so the plug-in reads
        // it instead of writing defaults.
        Directory.CreateDirectory(Path.GetDirectoryName(second.ConfigPath));
        File.Copy(path, second.ConfigPath);
        second.Load();
        // 7.5 comes back as 3 and 0.01 as 0.1.
        Assert.Equal(3f, CartPullPassive.Speed.Value);
        Assert.Equal(0.1f, BalanceConfig.KickDamageMultiplier.Value);
        // The Feet migration is already recorded in the file, so the choice made there stays.
        Assert.False(FeetSkill.Enabled.Value);
    }
}
