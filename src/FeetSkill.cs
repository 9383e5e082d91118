/*
 * Registers the Feet skill with Jotunn, loading an icon from the Icons folder when one exists. It
 * also holds the admin-only toggle that decides whether kicks use Feet or Fists. AttackOwner is
 * per-thread state set by the attack and tooltip patches, and Redirect swaps Unarmed for Feet only
 * for that player while the toggle is on.
 */
using System;
using System.IO;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace MixKickingFightingStyle;

internal static class FeetSkill
{
    internal static ConfigEntry<bool> Enabled;
    internal static Skills.SkillType Type;
    internal static Sprite Icon;
    /// <summary>
    /// ThreadStatic keeps an owner set on one thread from leaking to other threads.
    /// </summary>
    [ThreadStatic] internal static Character AttackOwner;

    internal static void Initialize(ConfigFile config, string folder)
    {
        Configure(config);
        var skill = new SkillConfig { Identifier = "dravatia.mixkickingfightingstyle.feet", Name = "Feet", Description = "The art of striking with the feet. Improves the damage of kicking weapons.", IncreaseStep = 1 };
        string path = Path.Combine(folder, "Icons", "Feet.png");
        if (File.Exists(path))
        {
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            // If decoding fails, the texture is destroyed and the skill has no icon.
            if (texture.LoadImage(File.ReadAllBytes(path), true))
                skill.Icon = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(.5f, .5f), 100);
            else UnityEngine.Object.Destroy(texture);
        }
        Icon = skill.Icon;
        Type = SkillManager.Instance.AddSkill(skill);
    }
    internal static void Configure(ConfigFile config)
    {
        // Unsubscribing first lets Configure run again without adding the tooltip refresh handler
        // twice.
        if (Enabled != null) Enabled.SettingChanged -= FightingArmor.RefreshTooltips;
        Enabled = config.Bind("Combat Skills", "UseFeetSkill", true, new ConfigDescription(
            "True: kicks gain independent Feet XP and use Feet damage scaling. False: use Fists. Existing progress is preserved separately. Server-synced; admins only. Restart after editing the file externally.",
            null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        Enabled.SettingChanged += FightingArmor.RefreshTooltips;
        var migration = config.Bind("Combat Skills", "FeetDefaultApplied053", false,
            "Records the one-time Feet default migration. After the first 0.5.3 start, UseFeetSkill remains freely configurable.");
        // On the first start without the marker, the toggle is forced on once and saved. Later
        // starts keep the configured value.
        if (!migration.Value) { Enabled.Value = true; migration.Value = true; config.Save(); }
    }
    internal static void Shutdown() { if (Enabled != null) Enabled.SettingChanged -= FightingArmor.RefreshTooltips; }
    internal static bool Redirect(Player player, Skills.SkillType skill) =>
        Enabled.Value && skill == Skills.SkillType.Unarmed && AttackOwner == player;
}
