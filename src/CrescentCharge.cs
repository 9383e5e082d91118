/*
 * Tracks one charge's lifecycle as timestamps. A charge is granted, then reserved for a cast, then
 * either cancelled back to ready or committed, which clears it and starts the cooldown. Generation
 * ties a reservation to the grant it belongs to.
 */
using System;

namespace MixKickingFightingStyle {
internal sealed class CrescentCharge {
 double granted,cooldown;bool charged,reserved;internal int Generation{get;private set;}internal double Expires{get;private set;}internal double CooldownUntil=>cooldown;
 internal bool Ready(double now)=>charged&&!reserved&&now<=Expires&&now>=cooldown;
 internal bool Grant(double now,double duration,int generation){if(reserved||now<cooldown)return false;charged=true;granted=now;Expires=now+duration;Generation=generation;return true;}
 internal bool Reserve(double now){if(!Ready(now))return false;reserved=true;return true;}
 /// <summary>
 /// Accepts a press up to 0.75 s old and at most 0.02 s ahead, within the grant window plus 0.02 s
 /// of slack. Unlike Reserve, it checks the press time rather than now against Expires.
 /// </summary>
 internal bool ReserveAt(double pressed,double now,int generation){if(!charged||reserved||generation!=Generation||now<cooldown||double.IsNaN(pressed)||double.IsInfinity(pressed)||now-pressed>.75||pressed-now>.02||pressed>Expires+.02||pressed<granted-.02)return false;reserved=true;return true;}
 /// <summary>
 /// Cooldown never drops below now, so 3 s left with a 5 s reduction ends the cooldown at now.
 /// </summary>
 internal bool ReduceCooldown(double now,double seconds){if(seconds<=0||now>=cooldown)return false;cooldown=Math.Max(now,cooldown-seconds);return true;}
 internal void Cancel()=>reserved=false;internal void Commit(double now,double seconds){charged=reserved=false;cooldown=now+seconds;}
 internal void Clear()=>charged=reserved=false;internal void Reset(){Clear();cooldown=0;Generation=0;Expires=0;}
}
}
