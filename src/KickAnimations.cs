/*
 * Holds the kick clips: four primary clips and one heavy clip, plus a Ready flag. ConfigureLoaded
 * checks that exactly five valid humanoid clips were given before storing any of them. ClearLoaded
 * resets the clips and the flag.
 */
using BepInEx.Logging;
using System;
using UnityEngine;

namespace MixKickingFightingStyle
{
    internal static class KickAnimations
    {
        internal static readonly AnimationClip[] Primary = new AnimationClip[4];
        internal static AnimationClip Heavy;
        internal static ManualLogSource Log;
        internal static bool Ready;

        internal static void ClearLoaded()
        {
            Ready = false;
            for (int i = 0; i < Primary.Length; ++i) Primary[i] = null;
            Heavy = null;
        }

        internal static void ConfigureLoaded(AnimationClip[] clips)
        {
            // All checks run before any assignment, so a bad input leaves the previous clips
            // untouched. Clips 0 to 3 become Primary and clip 4 becomes Heavy.
            if (clips == null || clips.Length != 5) throw new InvalidOperationException("Missing kick animations");
            for (int i = 0; i < clips.Length; ++i)
                if (!clips[i] || !clips[i].isHumanMotion)
                    throw new InvalidOperationException("Invalid humanoid kick clip " + i);

            for (int i = 0; i < 4; ++i) Primary[i] = clips[i];
            Heavy = clips[4];
            Ready = true;
        }
    }
}
