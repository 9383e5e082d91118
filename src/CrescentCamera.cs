/*
 * Overrides the local player's camera anchor while the network layer reports a Crescent camera
 * offset, then eases back over 0.2 seconds once it stops. Both patches read the same shared state.
 * The base-offset postfix replaces the returned offset. The position prefix moves the eye
 * transform only for the call, and the finalizer restores its local position even when the
 * original method throws.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace MixKickingFightingStyle {
internal static class CrescentCameraState {
 static Player owner;static Vector3 last;static float until;
 /// <summary>
 /// A non-finite offset, or one longer than 4 metres, falls back to 1.6 up. Anything else is
 /// clamped, so (0.9, 3, 0) becomes (0.5, 2.5, 0).
 /// </summary>
 internal static Vector3 Sanitize(Vector3 offset){if(float.IsNaN(offset.sqrMagnitude)||float.IsInfinity(offset.sqrMagnitude)||offset.sqrMagnitude>16f)return Vector3.up*1.6f;return new Vector3(Mathf.Clamp(offset.x,-.5f,.5f),Mathf.Clamp(offset.y,.5f,2.5f),Mathf.Clamp(offset.z,-.5f,.5f));}
 internal static bool Offset(Player p,out Vector3 offset){if(!p){offset=default;return false;}
  if(CrescentNetwork.CameraOffset(p,out offset)){owner=p;last=Sanitize(offset);until=Time.unscaledTime+.2f;offset=last;return true;}
  // t runs from 0 to 1 over the 0.2 s after the last reported offset, blending from that offset to
  // the live eye offset. With 0.1 s left, t is 0.5.
  if(owner==p&&p.m_eye&&Time.unscaledTime<until)
  {float t=1f-(until-Time.unscaledTime)/.2f;offset=Vector3.Lerp(last,Sanitize(p.m_eye.position-p.transform.position),Mathf.SmoothStep(0,1,t));return true;}offset=default;return false;}
 internal static void Clear(){owner=null;last=default;until=0;}
}
[HarmonyPatch(typeof(GameCamera),"GetCameraBaseOffset")]
internal static class CrescentCameraAnchor {
 static void Postfix(Player player,ref Vector3 __result){if(player==Player.m_localPlayer&&CrescentCameraState.Offset(player,out Vector3 o))__result=o;}
}
[HarmonyPatch(typeof(GameCamera),"GetCameraPosition")]
internal static class CrescentCameraEye {
 internal struct Saved {internal Transform Eye;internal Vector3 Position;}
 static void Prefix(out Saved __state){__state=default(Saved);var p=Player.m_localPlayer;if(!p||!p.m_eye||!CrescentCameraState.Offset(p,out Vector3 o))return;__state.Eye=p.m_eye;__state.Position=p.m_eye.localPosition;p.m_eye.position=p.transform.position+o;}
 static Exception Finalizer(Exception __exception,Saved __state){if(__state.Eye)__state.Eye.localPosition=__state.Position;return __exception;}
}
}
