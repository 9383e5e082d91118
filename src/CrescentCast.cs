/*
 * Plays a humanoid clip over the player's running animator controller for one cast, using a
 * playable graph that is evaluated by hand. The constructor copies the animator's parameters,
 * layer states and weights into a fresh controller playable, so the blend starts from the current
 * pose, and mixes the clip in as a second input. Each Update samples a CrescentCastClock, drives
 * the clip time and mixer weights, and reports whether the cast is still running. Dispose destroys
 * the graph and replays the last layer states on the animator.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Animations;

namespace MixKickingFightingStyle {
internal sealed class CrescentCast : IDisposable {
 readonly Animator animator;readonly bool rootMotion;readonly Player player;readonly float began,total,release;readonly CrescentCastClock clock;PlayableGraph graph;AnimatorControllerPlayable native;AnimationClipPlayable clip;AnimationMixerPlayable mixer;
 /// <summary>
 /// ReleasePoint uses the higher foot bone, falling back to the other foot, or to the character
 /// centre when neither bone exists.
 /// </summary>
 bool disposed;internal Vector3 EyeOffset{get;}internal Vector3 ReleasePoint{get{var right=animator.GetBoneTransform(HumanBodyBones.RightFoot);var left=animator.GetBoneTransform(HumanBodyBones.LeftFoot);var bone=right&&(!left||right.position.y>=left.position.y)?right:left;return bone?bone.position:player.GetCenterPoint();}}
 internal float Sampled{get;private set;}
 internal bool Released=>Sampled>=release;
 /// <summary>
 /// began is moved back by elapsed so a cast can resume partway through. total is twice castTime,
 /// so a 0.45 s release gives a 0.9 s cast. The eye rotation is captured before setup and written
 /// back after it. Any failure disposes the partial state and rethrows.
 /// </summary>
 internal CrescentCast(Player p,Vector3 direction,float castTime,float elapsed=0f){var orientation=p&&p.m_eye?p.m_eye.rotation:Quaternion.identity;try{player=p;EyeOffset=CrescentCameraState.Sanitize(p.m_eye?p.m_eye.position-p.transform.position:Vector3.up*1.6f);began=Time.time-elapsed;release=castTime;total=CrescentTiming.CastDuration(castTime);clock=new CrescentCastClock(castTime);
  // Root motion is switched off for the cast, and Dispose restores the saved value.
  animator=p.GetComponentsInChildren<Animator>(true).FirstOrDefault(a=>a.isHuman&&a.runtimeAnimatorController);if(!animator)throw new InvalidOperationException("No humanoid Animator for Crescent");rootMotion=animator.applyRootMotion;animator.applyRootMotion=false;
  graph=PlayableGraph.Create("MKS_CrescentCast");graph.SetTimeUpdateMode(DirectorUpdateMode.Manual);native=AnimatorControllerPlayable.Create(graph,animator.runtimeAnimatorController);
  foreach(var parameter in animator.parameters){switch(parameter.type){case AnimatorControllerParameterType.Float:native.SetFloat(parameter.nameHash,animator.GetFloat(parameter.nameHash));break;
    case AnimatorControllerParameterType.Int:native.SetInteger(parameter.nameHash,animator.GetInteger(parameter.nameHash));break;
    case AnimatorControllerParameterType.Bool:native.SetBool(parameter.nameHash,animator.GetBool(parameter.nameHash));break;}}
  // Layers whose current state hash is zero are not replayed on the controller playable.
  for(int i=0;i<animator.layerCount;i++){var state=animator.GetCurrentAnimatorStateInfo(i);if(state.fullPathHash!=0)native.Play(state.fullPathHash,i,state.normalizedTime);native.SetLayerWeight(i,animator.GetLayerWeight(i));}
  // At speed 0 the clip moves only when Update calls SetTime.
  clip=AnimationClipPlayable.Create(graph,CrescentAssets.Clip);clip.SetSpeed(0);clip.SetApplyFootIK(false);clip.SetApplyPlayableIK(false);mixer=AnimationMixerPlayable.Create(graph,2);
  graph.Connect(native,0,mixer,0);graph.Connect(clip,0,mixer,1);AnimationPlayableOutput.Create(graph,"Crescent",animator).SetSourcePlayable(mixer);graph.Play();
  if(p.m_eye)p.m_eye.rotation=orientation;}catch{Dispose();throw;}}
 internal bool Update(){if(disposed||!player)return false;var eye=player.m_eye;var orientation=eye?eye.rotation:Quaternion.identity;float next=clock.Sample(Time.time-began);Sampled=next;
  // Clip time maps linearly from cast time, so the release at half of total lands at half the
  // clip. The clip weight ramps in over the first 0.12 s and out over the last 0.18 s. With total
  // 0.9 and next 0.81, (0.9-0.81)/0.18 is 0.5, which smoothsteps to 0.5, giving both inputs a
  // weight of 0.5.
  clip.SetTime(CrescentAssets.Clip.length*next/total);float p=Mathf.SmoothStep(0,1,Mathf.Min(Mathf.Clamp01(next/.12f),Mathf.Clamp01((total-next)/.18f)));mixer.SetInputWeight(0,1-p);mixer.SetInputWeight(1,p);graph.Evaluate(Time.deltaTime);
  // While CounterHeavyNetwork.Owns the player, horizontal velocity is zeroed every frame and
  // vertical velocity is kept. The method returns false once the sample reaches total.
  if(CounterHeavyNetwork.Owns(player)){var rb=player.GetComponent<Rigidbody>();if(rb){var velocity=rb.linearVelocity;rb.linearVelocity=new Vector3(0,velocity.y,0);}}if(eye)eye.rotation=orientation;return next<total;}
 public void Dispose(){if(disposed)return;var eye=player?player.m_eye:null;var orientation=eye?eye.rotation:Quaternion.identity;disposed=true;
  // Layer states are read from the controller playable before the graph is destroyed, then
  // replayed on the animator, so the animator continues from the pose the cast left.
  if(graph.IsValid()){var states=new AnimatorStateInfo[animator&&native.IsValid()?animator.layerCount:0];for(int i=0;i<states.Length;i++)states[i]=native.GetCurrentAnimatorStateInfo(i);graph.Destroy();
   if(animator)for(int i=0;i<states.Length;i++)if(states[i].fullPathHash!=0)animator.Play(states[i].fullPathHash,i,states[i].normalizedTime);}
  if(animator)animator.applyRootMotion=rootMotion;if(eye)eye.rotation=orientation;}}

internal sealed class CrescentCastClock {
 readonly float release,total;bool shown;
 internal CrescentCastClock(float releaseSeconds){release=releaseSeconds;total=CrescentTiming.CastDuration(releaseSeconds);}
 /// <summary>
 /// Non-finite elapsed returns 0. The first sample at or past release returns exactly release once,
 /// so Released turns true on a frame posed at release even if a frame skips past it. With release
 /// 0.45, an elapsed of 0.5 first yields 0.45, and later calls return the clamped elapsed.
 /// </summary>
 internal float Sample(float elapsed){if(float.IsNaN(elapsed)||float.IsInfinity(elapsed))return 0;float t=Math.Max(0,Math.Min(total,elapsed));if(!shown&&t>=release){shown=true;return release;}return t;}
}
}
