/*
 * Judges only the first press of each press-and-hold, which is captured when chord and ready are
 * both true, and releasing the button resets that decision.
 */
using Jotunn.Utils;
using UnityEngine;

namespace MixKickingFightingStyle;

internal sealed class CrescentSecondaryIntent
{
    private bool decided;
    internal bool Captured { get; private set; }
    internal bool Press(bool pressed, bool held, bool chord, bool ready)
    {
        if (!pressed && !held)
        {
            Reset();
            return false;
        }
        if (!pressed || decided) return false;
        decided = true;
        return Captured = chord && ready;
    }
    internal void Reset()
    {
        decided = false;
        Captured = false;
    }
}
