/*
 * Holds the shared timing constants, the server-synced configuration and two Harmony patches that
 * tie Crescent into player movement. A chase table marks damaged enemies by ZDOID for 1.25
 * seconds. A transpiler routes the run speed read in Character.UpdateWalking through
 * CrescentChase.Scale, which raises it while the local player runs toward a marked enemy. The
 * dodge patch compares the dodge state before and after UpdateDodge and reports a newly started
 * roll to CrescentNetwork.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace MixKickingFightingStyle {
internal static class CrescentTiming {
 internal const float ReleaseNormalized=.5f,Tick=.5f;
 /// <summary>
 /// With release at the halfway point, the whole cast lasts twice the release time, so 0.45 s gives
 /// 0.9 s.
 /// </summary>
 internal static float CastDuration(float releaseSeconds)=>releaseSeconds/ReleaseNormalized;
}

internal static class CrescentChase {
 static readonly Dictionary<ZDOID,float> Marks=new Dictionary<ZDOID,float>();
 static readonly List<ZDOID> Old=new List<ZDOID>();
 static float nextPrune;
 /// <summary>
 /// The table holds at most 64 entries. Once it is full, existing targets are still refreshed, but
 /// new ones are dropped.
 /// </summary>
 internal static void Mark(ZDOID target){if(Marks.Count<64||Marks.ContainsKey(target))Marks[target]=Time.time+1.25f;}
 /// <summary>
 /// Runs at most every 0.25 s. Expired keys are gathered first because the dictionary cannot change
 /// while it is being enumerated.
 /// </summary>
 internal static void Prune(){if(Time.time<nextPrune)return;nextPrune=Time.time+.25f;Old.Clear();foreach(var pair in Marks)if(Time.time>pair.Value)Old.Add(pair.Key);foreach(var key in Old)Marks.Remove(key);}
 /// <summary>
 /// Speed is returned unchanged unless the caller is the living, unattached local player with boots
 /// equipped and at least one mark present. The move direction is flattened and must be longer than
 /// 0.1.
 /// </summary>
 internal static float Scale(float speed,Character character){var p=character as Player;if(!CrescentConfig.Enabled.Value||!p||p!=Player.m_localPlayer||p.IsDead()||p.IsAttached()||!KickBootVisuals.TryGetEquippedTier(p,out string _)||Marks.Count==0)return speed;Vector3 direction=p.GetMoveDir();direction.y=0;if(direction.sqrMagnitude<.01f)return speed;direction.Normalize();
  // The first live, untamed, non-player marked enemy between 1.5 and 15 m away on the flat, and
  // within about 49 degrees of the movement (dot above 0.65), grants the bonus. With ChaseSpeed
  // 15, a speed of 7 becomes 8.05.
  foreach(var pair in Marks){if(Time.time>pair.Value)continue;var target=CrescentNetwork.FindEnemy(pair.Key);if(!target||target.IsDead()||target.IsPlayer()||target.IsTamed())continue;Vector3 delta=target.transform.position-p.transform.position;delta.y=0;if(delta.sqrMagnitude<1.5f*1.5f||delta.sqrMagnitude>15f*15f||Vector3.Dot(direction,delta.normalized)<=.65f)continue;return speed*(1+CrescentConfig.ChaseSpeed.Value/100f);}
  return speed;
 }
 internal static void Clear(){Marks.Clear();Old.Clear();nextPrune=0;}
}

[HarmonyPatch(typeof(Character),"UpdateWalking")]
internal static class CrescentRunSpeed {
 /// <summary>
 /// After each load of m_runSpeed, this pushes the character and calls Scale, replacing the loaded
 /// value on the stack with Scale(value, character). It throws unless exactly one such load was
 /// found, so patching fails instead of scaling zero or several reads.
 /// </summary>
 static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> input){var field=AccessTools.Field(typeof(Character),nameof(Character.m_runSpeed));int count=0;foreach(var code in input){yield return code;if(code.opcode==System.Reflection.Emit.OpCodes.Ldfld&&Equals(code.operand,field)){count++;yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0);yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Call,AccessTools.Method(typeof(CrescentChase),nameof(CrescentChase.Scale)));}}if(count!=1)throw new InvalidOperationException("Crescent expected one native run-speed branch.");}
}

internal static class CrescentConfig {
 internal static BepInEx.Configuration.ConfigEntry<bool> Enabled;
 internal static BepInEx.Configuration.ConfigEntry<float> ChargeDuration,Cooldown,Duration,InitialDamage,DamagePerSecond,CastingTime,Radius,Stagger,Stamina,Range,Speed,DodgeReduction,KillExtension,MaxExtension,RetargetRange,ChaseSpeed,Brightness,HitStop;
 internal static void Initialize(BepInEx.Configuration.ConfigFile c){
  Enabled=c.Bind("Crescent","Enabled",true,new BepInEx.Configuration.ConfigDescription("Earn a Crescent charge by actually dodging an attack. Hold Block and press Secondary to cast. Server-synced; admins only.",null,new ConfigurationManagerAttributes{IsAdminOnly=true}));
  ChargeDuration=Bind(c,"ChargeDuration",5,1,60,"Lifetime of one ready charge in seconds.");Cooldown=Bind(c,"Cooldown",10,1,120,"Cooldown in seconds, starting when the wave is released. Successful dodges reduce remaining cooldown; they do not stack charges.");Duration=Bind(c,"Duration",2,.5f,10,"Wave lifetime in seconds, including travel. Confirmed kills can extend it within MaximumKillExtension.");InitialDamage=Bind(c,"InitialDamageMultiplier",0.6f,0,20,"Initial damage per enemy, relative to a normal kick before combo and Heavy bonuses.");DamagePerSecond=Bind(c,"DamagePerSecondMultiplier",0.55f,0,20,"Damage per second relative to a normal kick; applied in half-second ticks.");CastingTime=Bind(c,"CastingTime",0.45f,0.2f,2,"Seconds to release at the halfway Leg Sweep pose. The whole animation scales with this setting.");Radius=Bind(c,"AOERadius",2,.5f,5,"Damage radius in metres. Walls block damage.");Stagger=Bind(c,"StaggerMultiplier",0.3f,0,2,"Native stagger multiplier per damage event. Does not force stun.");Stamina=Bind(c,"StaminaCost",25,0,100,"Stamina consumed once an approved cast starts.");Range=Bind(c,"TargetRange",12,3,25,"Maximum visible target range in metres.");Speed=Bind(c,"ProjectileSpeed",18,5,40,"Homing travel speed in metres per second.");
  DodgeReduction=Bind(c,"DodgeCooldownReduction",1,0,3,"Seconds removed from remaining cooldown per successful dodge roll.");KillExtension=Bind(c,"KillExtension",0.5f,0,1,"Seconds added per confirmed Crescent kill. Practice dummies do not count.");MaxExtension=Bind(c,"MaximumKillExtension",2,0,5,"Maximum total extra lifetime per wave.");RetargetRange=Bind(c,"RetargetRange",8,2,15,"Search radius from a slain target for the next visible hostile creature.");ChaseSpeed=Bind(c,"ChaseSpeedPercent",15,0,30,"Extra running speed toward a living creature recently damaged by your Crescent. No bonus when moving away.");Brightness=Bind(c,"VFXBrightness",1.8f,.5f,3,"White wave brightness; the first release used 2.5.");HitStop=Bind(c,"HitStopSeconds",0.035f,0,.08f,"Short visual-only wave hit-stop on confirmed damage. Does not freeze the camera, game clock or enemy AI.");
  var migrated=c.Bind("Compatibility","CrescentFlowDefaultsApplied",false,"Tracks one-time Crescent balance default migration; custom values are preserved.");
  // Runs only while the flag is false. Values still equal to 0.5 are set to the current defaults,
  // and other values are kept. Saving the flag makes later loads skip this step.
  if(!migrated.Value){if(InitialDamage.Value==.5f)InitialDamage.Value=.6f;if(DamagePerSecond.Value==.5f)DamagePerSecond.Value=.55f;if(Stagger.Value==.5f)Stagger.Value=.3f;migrated.Value=true;c.Save();}
 }
 /// <summary>
 /// Each float entry goes under the Crescent section, gets the admin suffix on its description, and
 /// is limited by TakedownConfig.FiniteRange from min to max with the default value.
 /// </summary>
 static BepInEx.Configuration.ConfigEntry<float> Bind(BepInEx.Configuration.ConfigFile c,string key,float value,float min,float max,string text)=>c.Bind("Crescent",key,value,new BepInEx.Configuration.ConfigDescription(text+" Server-synced; admins only.",new TakedownConfig.FiniteRange(min,max,value),new ConfigurationManagerAttributes{IsAdminOnly=true}));
}

[HarmonyPatch(typeof(Player),"UpdateDodge")]
internal static class CrescentRoll {
 static void Prefix(Player __instance,out bool __state)=>__state=__instance.InDodge();
 /// <summary>
 /// Fires only when the local player goes from not dodging to dodging within one UpdateDodge call,
 /// so each roll is reported once.
 /// </summary>
 static void Postfix(Player __instance,bool __state){if(__instance==Player.m_localPlayer&&!__state&&__instance.InDodge())CrescentNetwork.RollStarted();}
}
}
