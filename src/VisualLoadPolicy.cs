/*
 * Decides whether visuals may load. Loading is allowed whenever the active scene is named "main",
 * ignoring case, or for a selected character preview while CharacterScreen is active.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MixKickingFightingStyle
{
    internal static class VisualLoadPolicy
    {
        internal static GameObject CharacterScreen;

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so the preview condition is one group: the flag, a
        /// non-null CharacterScreen and its active state must all hold.
        /// </summary>
        internal static bool CanLoad(bool selectedCharacterPreview)
        {
            return string.Equals(SceneManager.GetActiveScene().name, "main",
                       System.StringComparison.OrdinalIgnoreCase)
                   || selectedCharacterPreview
                      && CharacterScreen != null && CharacterScreen.activeInHierarchy;
        }
    }
}
