/*
 * Helpers for one wave's damage: a ledger that gives each target its initial hit once, a tick
 * timer stepping by CrescentTiming.Tick, and a kill budget that caps the extra lifetime.
 */
using System;
using System.Collections.Generic;

namespace MixKickingFightingStyle {
internal sealed class CrescentDamageLedger<T> {
 readonly HashSet<T> struck=new HashSet<T>();
 /// <summary>
 /// The first call for a target adds initial to the tick share. With initial 1, dps 2 and tick
 /// true, the first call gives 1+1=2 and later ticks give 1.
 /// </summary>
 internal float Scale(T target,bool tick,float initial,float dps)=>(struck.Add(target)?initial:0)+(tick?dps*CrescentTiming.Tick:0);
 internal bool Contains(T target)=>struck.Contains(target);
 internal void Clear()=>struck.Clear();
}

internal sealed class CrescentTicks {
 float duration,next;bool arrived;internal CrescentTicks(float lifetime){duration=lifetime;}
 internal void Arrive(float elapsed){if(arrived)return;arrived=true;next=elapsed+CrescentTiming.Tick;}
 internal void Extend(float lifetime){duration=Math.Max(duration,lifetime);}
 internal void Retarget(){arrived=false;}
 /// <summary>
 /// Each true result advances next by one tick, so a caller that falls behind can call again to
 /// catch up. No tick is granted past duration.
 /// </summary>
 internal bool Take(float elapsed){if(!arrived||float.IsNaN(elapsed)||float.IsInfinity(elapsed)||next>Math.Min(elapsed,duration))return false;next+=CrescentTiming.Tick;return true;}
}

internal sealed class CrescentKillBudget<T> {
 readonly HashSet<T> kills=new HashSet<T>();float used;
 /// <summary>
 /// With perKill 0.5, cap 2 and 1.8 already used, the credit is 0.2. A repeated victim gets 0.
 /// </summary>
 internal float Credit(T victim,float perKill,float cap){if(!kills.Add(victim))return 0;float amount=Math.Max(0,Math.Min(perKill,cap-used));used+=amount;return amount;}
}
}
