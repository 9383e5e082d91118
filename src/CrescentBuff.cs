/*
 * Loads an icon image, builds a darkened greyscale copy of it, and creates two status effects that
 * show a ready Crescent charge and its cooldown on the player. Initialize has to run before Sync
 * does anything, because Sync returns early while the ready prototype is null. Sync then adds,
 * refreshes or removes each effect from a CrescentCharge's timestamps. Shutdown removes both
 * effects from the local player and destroys every object Initialize created.
 */
using System.IO;
using UnityEngine;
using HarmonyLib;
namespace MixKickingFightingStyle {
internal static class CrescentBuff {
 static readonly int ReadyHash = "MKS_CrescentReady110".GetStableHashCode();
 static readonly int CooldownHash = "MKS_CrescentCooldown110".GetStableHashCode();
 static StatusEffect ready,cooldown;
 static Texture2D texture,dim;
 static Sprite icon,dimIcon;
 internal static void Initialize(string folder){
  string p=Path.Combine(folder,"Icons","Crescent.png");
  // Each pixel becomes its grayscale times 0.45 with alpha kept, so a mid-grey of 0.5 becomes
  // 0.225. The source texture is made non-readable only after its pixels were copied. If the file
  // is missing or fails to decode, both icons stay null and the effects show without icons.
  if(File.Exists(p)){texture=new Texture2D(2,2,TextureFormat.ARGB32,false);if(texture.LoadImage(File.ReadAllBytes(p))){icon=Sprite.Create(texture,new Rect(0,0,texture.width,texture.height),new Vector2(.5f,.5f));dim=new Texture2D(texture.width,texture.height,TextureFormat.ARGB32,false);var c=texture.GetPixels();for(int i=0;i<c.Length;i++){float v=c[i].grayscale*.45f;c[i]=new Color(v,v,v,c[i].a);}dim.SetPixels(c);dim.Apply(false,true);dimIcon=Sprite.Create(dim,new Rect(0,0,dim.width,dim.height),new Vector2(.5f,.5f));texture.Apply(false,true);}}
  ready=ScriptableObject.CreateInstance<StatusEffect>();ready.name="MKS_CrescentReady110";ready.m_name="Crescent Dodge";ready.m_tooltip="Dodge counter ready. Hold Block and press Secondary.";ready.m_icon=icon;
  cooldown=ScriptableObject.CreateInstance<StatusEffect>();cooldown.name="MKS_CrescentCooldown110";cooldown.m_name="Crescent Dodge cooldown";cooldown.m_tooltip="Crescent is recharging. Successful dodges shorten the cooldown.";cooldown.m_icon=dimIcon;
 }
 /// <summary>
 /// A remaining time of zero or less removes the effect instead of showing it. Otherwise the
 /// lifetime is set to the effect's GetDuration() plus the remaining seconds on every call, so the
 /// shown timer follows the charge rather than a fixed length.
 /// </summary>
 static void Show(Player p,int hash,StatusEffect prototype,float remaining){var m=p.GetSEMan();var existing=m.GetStatusEffect(hash);if(remaining<=0){if(existing)m.RemoveStatusEffect(hash,true);return;}if(!existing)existing=m.AddStatusEffect(prototype,false,0,0f,-1);if(existing)existing.m_ttl=existing.GetDuration()+remaining;}
 /// <summary>
 /// Ready is shown only while the feature is enabled, boots are equipped and state.Ready holds.
 /// Cooldown gets CooldownUntil minus now, which Show turns into a removal once it reaches zero.
 /// </summary>
 internal static void Sync(Player p,CrescentCharge state){if(!p||!ready)return;bool eligible=CrescentConfig.Enabled.Value&&KickBootVisuals.TryGetEquippedTier(p,out string _);Show(p,ReadyHash,ready,eligible&&state.Ready(Time.time)?(float)(state.Expires-Time.time):0f);Show(p,CooldownHash,cooldown,eligible?(float)(state.CooldownUntil-Time.time):0f);}
 internal static void Clear(Player p){if(p){p.GetSEMan().RemoveStatusEffect(ReadyHash,true);p.GetSEMan().RemoveStatusEffect(CooldownHash,true);}}
 internal static void Shutdown(){Clear(Player.m_localPlayer);if(ready)Object.Destroy(ready);if(cooldown)Object.Destroy(cooldown);if(icon)Object.Destroy(icon);if(dimIcon)Object.Destroy(dimIcon);if(texture)Object.Destroy(texture);if(dim)Object.Destroy(dim);cooldown=null;ready=null;dimIcon=null;icon=null;dim=null;texture=null;}
}
}
