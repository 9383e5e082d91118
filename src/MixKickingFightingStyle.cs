/*
 * Gives players a movement speed bonus while they pull a cart with an eligible right-hand item,
 * and supplies the state and assets for a Parry-earned Counter Heavy attack. Harmony patches on
 * cart attach, detach and destroy, and on player destroy, keep a two-way player/cart pairing up to
 * date. A transpiler on the walking code multiplies each speed field it reads by a factor looked
 * up from that pairing. The Counter Heavy side holds a single expiring charge guarded by a
 * generation number, loads its animation clip from a bundle in a coroutine, and mirrors the charge
 * into a status effect icon. Session and claim classes carry per-attack data for callers.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Collections;
using System.IO;
using UnityEngine;

namespace MixKickingFightingStyle
{
    internal static class CartPullPassive
    {
        /// <summary>
        /// Stays null until Initialize runs; Multiplier and Tooltip then fall back to 1.25.
        /// </summary>
        internal static ConfigEntry<float> Speed;
        /// <summary>
        /// This map and Carts below are kept as mirrors: each tracked player has one cart, and that
        /// cart maps back to that player.
        /// </summary>
        private static readonly Dictionary<Player, PullState> Players = new Dictionary<Player, PullState>();
        private static readonly Dictionary<Vagon, Player> Carts = new Dictionary<Vagon, Player>();
        /// <summary>
        /// Record reads this private Vagon field to find the object the cart is attached to.
        /// </summary>
        private static readonly FieldInfo Attached = typeof(Vagon).GetField("m_attachedObject", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Caches the eligibility result so TryGetTier runs only when the held item or its drop
        /// prefab changes; Checked false forces the first evaluation.
        /// </summary>
        private sealed class PullState
        {
            internal Vagon Cart;
            internal ItemDrop.ItemData Item;
            internal GameObject Prefab;
            internal bool Checked;
            internal bool Eligible;
        }

        internal sealed class CartSpeedRange : AcceptableValueBase
        {
            internal CartSpeedRange() : base(typeof(float)) { }
            /// <summary>
            /// Non-finite values reset to 1.25, and the rest are clamped to 0.1..3. For example, 5
            /// becomes 3 and 0.05 becomes 0.1.
            /// </summary>
            internal static float Normalize(float value)
            {
                return float.IsNaN(value) || float.IsInfinity(value) ? 1.25f : Math.Max(.1f, Math.Min(3f, value));
            }

            public override object Clamp(object value) { return Normalize((float)value); }
            public override bool IsValid(object value)
            {
                return value is float f && !float.IsNaN(f) && !float.IsInfinity(f) && f >= .1f && f <= 3f;
            }
            public override string ToDescriptionString() { return "# Acceptable value range: From 0.1 to 3; non-finite values reset to 1.25"; }
        }

        internal static void Initialize(ConfigFile config)
        {
            Speed = config.Bind("Utility", "CartPullSpeedMultiplier", 1.25f,
                new ConfigDescription("Movement speed while actively pulling a cart with a MixKicking weapon equipped. Default 1.25 grants +25%; 1 disables the bonus. Range 0.1-3. Cart mass, cargo, slope, stamina and joint physics are unchanged. Server-synced; admins only. In-game changes apply immediately; restart after editing the file externally.", new CartSpeedRange(), new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        /// <summary>
        /// The old pairing for this cart is dropped first, so a re-attach to a non-player still
        /// clears stale data. A pairing is stored only when the attached object has a Player that
        /// the cart reports as attached.
        /// </summary>
        internal static void Record(Vagon cart)
        {
            ForgetCart(cart);
            if (!cart) return;
            var attached = Attached.GetValue(cart) as GameObject;
            var player = attached ? attached.GetComponent<Player>() : null;
            if (!player || !cart.IsAttached(player)) return;
            // Drops any earlier cart of this player, so both Add calls below never meet an
            // existing key.
            ForgetPlayer(player);
            Players.Add(player, new PullState { Cart = cart });
            Carts.Add(cart, player);
        }
        internal static void ForgetCart(Vagon cart)
        {
            // ReferenceEquals skips Unity's destroyed-object check, so a destroyed Vagon that
            // still keys the dictionary can still be removed.
            if (ReferenceEquals(cart, null) || !Carts.TryGetValue(cart, out var player)) return;
            Carts.Remove(cart);
            // The player entry is removed only if it still points at this cart, so a newer pairing
            // for the same player is kept.
            if (Players.TryGetValue(player, out var state) && ReferenceEquals(state.Cart, cart)) Players.Remove(player);
        }
        internal static void ForgetPlayer(Player player)
        {
            if (ReferenceEquals(player, null) || !Players.TryGetValue(player, out var state)) return;
            Players.Remove(player);
            Carts.Remove(state.Cart);
        }
        /// <summary>
        /// Returns 1 for non-players, for untracked players and for players whose right-hand item
        /// fails TryGetTier. A player whose cart is gone or no longer attached is also pruned and
        /// gets 1. Otherwise it returns the normalized config value; for example, a setting of 4
        /// yields 3.
        /// </summary>
        internal static float Multiplier(Character character)
        {
            var player = character as Player;
            if (!player || !Players.TryGetValue(player, out var state)) return 1f;
            if (!state.Cart || !state.Cart.IsAttached(player)) { ForgetPlayer(player); return 1f; }
            var item = KickBootVisuals.GetRightItem(player);
            var prefab = item == null ? null : item.m_dropPrefab;
            if (!state.Checked || item != state.Item || prefab != state.Prefab)
            {
                state.Checked = true;
                state.Item = item;
                state.Prefab = prefab;
                state.Eligible = KickBootVisuals.TryGetTier(item, out _);
            }
            if (!state.Eligible) return 1f;
            return Speed != null ? CartSpeedRange.Normalize(Speed.Value) : 1.25f;
        }
        /// <summary>
        /// The parameter order matches the stack built by the transpiler: the loaded speed field
        /// first, then the character pushed by ldarg_0.
        /// </summary>
        internal static float ScaleSpeed(float speed, Character character) { return speed * Multiplier(character); }
        internal static string Tooltip()
        {
            var multiplier = Speed == null ? 1.25f : CartSpeedRange.Normalize(Speed.Value);
            // Returns an empty string when the multiplier is exactly 1. The percentage uses
            // invariant culture with an explicit sign: 1.5 gives "+50" and 0.5 gives "-50".
            return multiplier == 1f ? string.Empty : "\n\n<color=orange>Hauler's Stride</color>\n" + ((multiplier - 1) * 100).ToString("+0.##;-0.##;0", System.Globalization.CultureInfo.InvariantCulture) + "% movement speed while pulling a cart.";
        }
        internal static void Shutdown() { Players.Clear(); Carts.Clear(); }
    }

    [HarmonyPatch(typeof(Vagon), "AttachTo")]
    internal static class KickCartAttached
    {
        /// <summary>
        /// Runs as a postfix so the attached-object field is already set when Record reads it.
        /// </summary>
        private static void Postfix(Vagon __instance) { CartPullPassive.Record(__instance); }
    }

    [HarmonyPatch(typeof(Vagon), "Detach")]
    internal static class KickCartDetached
    {
        private static void Prefix(Vagon __instance) { CartPullPassive.ForgetCart(__instance); }
    }

    [HarmonyPatch(typeof(Vagon), "OnDestroy")]
    internal static class KickCartDestroyed
    {
        private static void Prefix(Vagon __instance) { CartPullPassive.ForgetCart(__instance); }
    }

    [HarmonyPatch(typeof(Player), "OnDestroy")]
    internal static class KickCartPlayerDestroyed
    {
        private static void Prefix(Player __instance) { CartPullPassive.ForgetPlayer(__instance); }
    }

    [HarmonyPatch(typeof(Character), "UpdateWalking")]
    internal static class KickCartMovement
    {
        /// <summary>
        /// After each ldfld of the four speed fields, this inserts ldarg_0 and a call to
        /// ScaleSpeed. The loaded value therefore becomes speed * Multiplier(this) before the
        /// original code uses it.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var fields = new[]
            {
                AccessTools.Field(typeof(Character), "m_speed"),
                AccessTools.Field(typeof(Character), "m_walkSpeed"),
                AccessTools.Field(typeof(Character), "m_runSpeed"),
                AccessTools.Field(typeof(Character), "m_crouchSpeed")
            };
            var counts = new int[fields.Length];
            var code = new List<CodeInstruction>();
            var method = AccessTools.Method(typeof(CartPullPassive), nameof(CartPullPassive.ScaleSpeed));
            foreach (var instruction in instructions)
            {
                code.Add(instruction);
                if (instruction.opcode != OpCodes.Ldfld) continue;
                for (int i = 0; i < fields.Length; i++)
                {
                    if (!Equals(instruction.operand, fields[i])) continue;
                    code.Add(new CodeInstruction(OpCodes.Ldarg_0));
                    code.Add(new CodeInstruction(OpCodes.Call, method));
                    counts[i]++;
                }
            }
            // Each field must be read exactly once. Any other count throws, so the patch fails
            // instead of scaling the wrong number of sites.
            for (int i = 0; i < counts.Length; i++)
                if (counts[i] != 1) throw new InvalidOperationException($"Mix Kicking: expected one cart speed branch for {fields[i].Name}, found {counts[i]}");
            return code;
        }
    }

    [HarmonyPatch(typeof(FejdStartup), "SetupCharacterPreview")]
    internal static class KickingCharacterPreview
    {
        /// <summary>
        /// CharacterChanged and the screen assignment run before the null check, so they also see a
        /// missing preview instance. Existing components are reused rather than duplicated.
        /// </summary>
        private static void Postfix(GameObject ___m_playerInstance, GameObject ___m_characterSelectScreen)
        {
            KickAssetLifetime.CharacterChanged(___m_playerInstance);
            VisualLoadPolicy.CharacterScreen = ___m_characterSelectScreen;
            if (!___m_playerInstance) return;
            var armor = ___m_playerInstance.GetComponent<FightingArmorVisuals>() ?? ___m_playerInstance.AddComponent<FightingArmorVisuals>();
            armor.CharacterPreview = true;
            var kick = ___m_playerInstance.GetComponent<KickBootVisualDriver>() ?? ___m_playerInstance.AddComponent<KickBootVisualDriver>();
            kick.CharacterPreview = true;
        }
    }

    /// <summary>Hit-time sampler.</summary>
    internal sealed class CounterAnimationClock
    {
        private int marker;
        private float sampled;

        /// <summary>
        /// The sample is clamped to 0..duration and never moves backwards. When it reaches or
        /// passes the next hit marker that lies within duration, it snaps to that marker exactly.
        /// For example, with a marker at 0.4, an elapsed jump from 0.3 to 0.6 returns 0.4, and the
        /// next call returns 0.6. Only one marker is consumed per call. Non-finite input repeats
        /// the last sample.
        /// </summary>
        internal float Sample(float wallElapsed, float duration)
        {
            if (float.IsNaN(wallElapsed) || float.IsInfinity(wallElapsed)) return sampled;
            var next = Math.Max(sampled, Math.Min(duration, Math.Max(0f, wallElapsed)));
            if (marker < CounterHeavyTimeline.Hits.Length &&
                CounterHeavyTimeline.Hits[marker] <= duration &&
                next >= CounterHeavyTimeline.Hits[marker])
                next = CounterHeavyTimeline.Hits[marker++];
            return sampled = next;
        }
    }

    /// <summary>Single reusable Parry charge with absolute expiry.</summary>
    internal sealed class CounterChargeState
    {
        private bool charged, infinite, reserved;
        private double granted, expires;
        /// <summary>
        /// The longest allowed gap, in seconds, between a request's press time and its receipt.
        /// </summary>
        internal const double RequestTransitLimit = .75;

        /// <summary>
        /// Identifies which grant a reservation, confirmation or consume refers to, so a request
        /// made for an older charge cannot spend a newer one.
        /// </summary>
        internal int Generation { get; private set; }
        internal double RecoveryUntil { get; private set; }
        internal bool Ready(double now) { return charged && !reserved && (infinite || now <= expires); }
        internal bool Retain(double now)
        {
            // && binds before ||. A charge is retained for 0.77 s past expiry so a press made just
            // before expiry can still arrive, and also while miss recovery runs; the reserved flag
            // is ignored here.
            return charged && (infinite || now <= expires + RequestTransitLimit + .02) || Recovering(now);
        }
        internal double Remaining(double now)
        {
            if (!Ready(now)) return 0;
            return infinite ? double.PositiveInfinity : Math.Max(0, expires - now);
        }
        /// <summary>
        /// Overwrites any existing charge, which keeps the cap at one. A positive generation is
        /// adopted as given; otherwise the generation increments. Any miss recovery is cleared.
        /// </summary>
        internal void Grant(double now, float seconds, bool forever, int generation = 0)
        {
            charged = true; reserved = false; infinite = forever; granted = now; expires = now + seconds;
            Generation = generation > 0 ? generation : Generation + 1;
            RecoveryUntil = 0;
        }
        /// <summary>
        /// While reserved, Ready is false, so a second Reserve fails until CancelReservation or
        /// Confirm is called with the matching generation.
        /// </summary>
        internal bool Reserve(double now) { if (!Ready(now)) return false; reserved = true; return true; }
        internal void CancelReservation(int generation) { if (Generation == generation) reserved = false; }
        internal void Confirm(int generation) { if (Generation == generation) { charged = reserved = false; } }
        /// <summary>
        /// Rejects a request on a generation mismatch, a non-finite press time, more than 0.75 s of
        /// transit, a press stamped over 0.02 s after receipt, or a press outside the grant window,
        /// which has 0.02 s slack. Example: granted at 10 and expiring at 13, a press at 12.9
        /// received at 13.5 consumes the charge; the same press received at 13.8 fails. The
        /// reserved flag does not block consuming.
        /// </summary>
        internal bool ConsumeAt(double pressedAt, double receivedAt, int generation)
        {
            if (!charged || generation != Generation || double.IsNaN(pressedAt) || double.IsInfinity(pressedAt) ||
                receivedAt - pressedAt > RequestTransitLimit || pressedAt - receivedAt > .02 ||
                pressedAt < granted - .02 || !infinite && pressedAt > expires + .02)
                return false;
            charged = reserved = false;
            return true;
        }
        internal void Miss(double now)
        {
            // Recovery can only be extended, to at least 0.7 s after now, and is never shortened.
            RecoveryUntil = Math.Max(RecoveryUntil, now + .7);
        }
        internal bool Recovering(double now) { return now < RecoveryUntil; }
        /// <summary>
        /// Generation is left untouched, so requests tied to the cleared charge still mismatch
        /// after the next Grant.
        /// </summary>
        internal void Clear() { charged = reserved = false; RecoveryUntil = 0; }
    }

    /// <summary>Name check for Valheim training dummies.</summary>
    internal static class CounterDummyIdentity
    {
        internal static bool Matches(string prefab, string componentType = "")
        {
            // A null prefab counts as empty. Underscores, hyphens and spaces are removed before
            // lowercasing, so "Training_Target" matches as "trainingtarget". The component type is
            // checked for "dummy" case-insensitively.
            var p = (prefab ?? "").Replace("_", "").Replace("-", "").Replace(" ", "").ToLowerInvariant();
            return p.Contains("dummy") || p.Contains("archerytarget") || p.Contains("trainingtarget") ||
                   p.Contains("practicetarget") ||
                   !string.IsNullOrEmpty(componentType) && componentType.IndexOf("dummy", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }

    internal static class CounterHeavyAssets
    {
        internal static AnimationClip Clip;
        private static MonoBehaviour host;
        private static string path;
        private static AssetBundle bundle;
        private static AssetBundleCreateRequest opening;
        private static Coroutine worker;
        private static bool loading, failed;
        /// <summary>
        /// A clip counts only if it is humanoid motion, so a generic clip leaves Ready false.
        /// </summary>
        internal static bool Ready { get { return Clip && Clip.isHumanMotion; } }
        internal static void Initialize(MonoBehaviour owner, string directory)
        { host = owner; path = Path.Combine(directory, "mkscounterheavy"); }
        internal static void Request()
        {
            // Loading starts at most once at a time. After a failure the failed flag stays set,
            // blocking retries until Shutdown resets it.
            if (Ready || loading || failed || !host) return;
            loading = true; worker = host.StartCoroutine(Load());
        }
        private static IEnumerator Load()
        {
            if (!File.Exists(path)) { failed = true; loading = false; yield break; }
            opening = AssetBundle.LoadFromFileAsync(path);
            yield return opening;
            bundle = opening.assetBundle;
            opening = null;
            if (bundle)
            {
                var req = bundle.LoadAssetAsync<AnimationClip>("MKS_CounterHeavy");
                yield return req;
                Clip = req.asset as AnimationClip;
            }
            // A missing bundle, missing asset or non-humanoid clip all end as failed. The bundle
            // stays loaded until Shutdown.
            failed = !Ready; loading = false; worker = null;
        }
        internal static void Shutdown()
        {
            if (host && worker != null) host.StopCoroutine(worker);
            worker = null;
            // If the async open is still pending, its bundle is unloaded on completion, because
            // the stopped coroutine will no longer collect it.
            if (opening != null)
            {
                var req = opening; opening = null;
                if (req.isDone) { if (req.assetBundle) req.assetBundle.Unload(false); }
                else req.completed += _ => { if (req.assetBundle) req.assetBundle.Unload(false); };
            }
            if (bundle) bundle.Unload(false);
            // Resetting the flags and host lets a later Initialize and Request load again.
            bundle = null; Clip = null; loading = failed = false; host = null;
        }
    }

    internal static class CounterHeavyBuff
    {
        private const string EffectName = "MKS_CounterHeavyReady108";
        private static StatusEffect prototype;
        private static Sprite icon;
        private static Texture2D texture;
        private static int hash;

        internal static void Initialize(string folder)
        {
            // The stable hash is the key used for every SEMan lookup and removal of this effect.
            hash = EffectName.GetStableHashCode();
            var path = Path.Combine(folder, "Icons", "CounterHeavy.png");
            if (File.Exists(path))
            {
                // The 2x2 texture is replaced by the decoded image size. If the file is missing or
                // decoding fails, the icon stays null and the effect shows no image.
                texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (texture.LoadImage(File.ReadAllBytes(path), true))
                    icon = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(.5f, .5f));
            }
            prototype = ScriptableObject.CreateInstance<CounterReadyEffect>();
            prototype.name = EffectName; prototype.m_name = "Counter Heavy";
            prototype.m_tooltip = "Parry counter ready. Use Secondary to spend one charge."; prototype.m_icon = icon;
        }
        /// <summary>
        /// The status effect mirrors the charge. It is removed when the feature is disabled, the
        /// clip is not ready, or the charge is not Ready, which includes while reserved. Times come
        /// from Time.time, so charge times must be on that clock.
        /// </summary>
        internal static void Sync(Player player, CounterChargeState state)
        {
            if (!player || !prototype) return;
            var sem = player.GetSEMan();
            bool active = CounterHeavyConfig.Enabled.Value && CounterHeavyAssets.Ready && state.Ready(Time.time);
            var current = sem.GetStatusEffect(hash);
            if (!active) { if (current) sem.RemoveStatusEffect(hash, true); return; }
            var remaining = (float)state.Remaining(Time.time);
            if (!current) current = sem.AddStatusEffect(prototype);
            // An infinite charge gets ttl 0, which CounterReadyEffect shows as ∞. Otherwise the
            // effect's GetDuration is added to the remaining seconds to set the ttl.
            if (current) current.m_ttl = float.IsInfinity(remaining) ? 0 : current.GetDuration() + remaining;
        }
        internal static void Remove(Player player) { if (player) player.GetSEMan().RemoveStatusEffect(hash, true); }
        internal static void Shutdown()
        {
            // Removes the effect only from the local player before destroying the prototype,
            // sprite and texture this class created.
            Remove(Player.m_localPlayer);
            if (prototype) UnityEngine.Object.Destroy(prototype);
            if (icon) UnityEngine.Object.Destroy(icon);
            if (texture) UnityEngine.Object.Destroy(texture);
            prototype = null; icon = null; texture = null;
        }
    }

    internal sealed class CounterReadyEffect : StatusEffect
    {
        /// <summary>
        /// A ttl of 0 or less marks an infinite charge.
        /// </summary>
        public override string GetIconText() { return m_ttl <= 0 ? "∞" : base.GetIconText(); }
    }

    internal static class CounterHeavyConfig
    {
        internal static ConfigEntry<bool> Enabled, Infinite;
        internal static ConfigEntry<float> Damage, Duration;
        internal static void Initialize(ConfigFile config)
        {
            Enabled = config.Bind("CounterHeavy", "Enabled", true, new ConfigDescription("Enable Parry-earned Counter Heavy charges. Server-synced; admins only.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // Both float ranges reuse TakedownConfig.FiniteRange, given minimum, maximum and a
            // fallback equal to the default.
            Damage = config.Bind("CounterHeavy", "DamageMultiplier", 2f, new ConfigDescription("Total Counter Heavy damage relative to the existing Heavy. One means one Heavy across the complete sequence.", new TakedownConfig.FiniteRange(.1f, 20f, 2f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            Duration = config.Bind("CounterHeavy", "DurationSeconds", 3f, new ConfigDescription("Global charge lifetime in seconds. Another successful Parry refreshes it; cap is one charge.", new TakedownConfig.FiniteRange(1f, 60f, 3f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            Infinite = config.Bind("CounterHeavy", "InfiniteDuration", false, new ConfigDescription("Keep the single charge until spent. Overrides DurationSeconds; it does not make the attack or enemy lock infinite.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }
    }

    /// <summary>
    /// Carries one Counter Heavy attack's participants, network ids, timing values and impact
    /// cursor.
    /// </summary>
    internal sealed class CounterHeavySession
    {
        internal Player Player;
        internal Character Victim;
        internal CounterTarget Target;
        internal bool Practice;
        internal ZDOID AttackerId, VictimId;
        internal long Peer;
        internal int Token, ServerHit, ChargeGeneration, Contacts;
        internal bool OwnerStarted, StartAcknowledged, RecoveryApplied;
        internal float ServerExpires, Began, Lease, Heartbeat;
        internal float DamageScale;
        internal bool Broken, RemoteServerSession;
        internal float StaminaCost;
        internal ItemDrop.ItemData Weapon;
        internal CounterHeavyPresentation Presentation;
        internal Vector3 Anchor, Forward;
        /// <summary>
        /// Targeting depends on VictimId, not on the Victim reference, so a session with a cached
        /// Victim but no id counts as a whiff.
        /// </summary>
        internal bool HasTarget { get { return VictimId != ZDOID.None; } }
        /// <summary>
        /// A session with a target uses the full timeline duration; one without uses the whiff
        /// duration.
        /// </summary>
        internal float Duration { get { return HasTarget ? CounterHeavyTimeline.Duration : CounterHeavyTimeline.WhiffDuration; } }
        internal readonly CounterImpactCursor Impacts = new CounterImpactCursor();
    }

    internal sealed class CounterParryClaim
    {
        internal Player Player;
        internal Character Victim;
        internal long Peer;
        internal float Expires;
    }
}
