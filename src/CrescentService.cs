/*
 * Ties CrescentNetwork to this component's lifetime: enabling marks it running, each frame
 * forwards Update and LateUpdate and prunes CrescentChase, and disabling stops and clears it.
 */
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace MixKickingFightingStyle;

internal sealed class CrescentService : MonoBehaviour
{
    private void OnEnable() => CrescentNetwork.Running = true;
    private void Update() => CrescentNetwork.Update();
    private void LateUpdate()
    {
        CrescentNetwork.LateUpdate();
        CrescentChase.Prune();
    }
    private void OnDisable()
    {
        CrescentNetwork.Running = false;
        CrescentNetwork.Clear();
    }
}
