/*
 * Keeps a request alive for 0.4 s after Request. Take succeeds at most once per 0.05 s inside that
 * window, and Expired reports a lapsed request so the caller can Clear it.
 */
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace MixKickingFightingStyle;

internal sealed class CrescentInputBuffer
{
    private bool requested;
    private double until;
    private double next;

    internal bool Pending(double now) => requested && now <= until;
    /// <summary>
    /// Setting next to now lets the first Take after a request succeed at once.
    /// </summary>
    internal void Request(double now) { requested = true; until = now + .4; next = now; }
    internal bool Take(double now)
    {
        if (!Pending(now) || now < next) return false;
        next = now + .05;
        return true;
    }
    internal bool Expired(double now) => requested && now > until;
    internal void Clear() { requested = false; until = next = 0; }
}
