// Stand-in for Unity's scene manager: the active scene's name and the loaded/unloaded events.
// Objects are kept across scene changes.
using System;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single
    }

    public struct Scene
    {
        private string sceneName;

        internal Scene(string name) => sceneName = name;

        public string name => sceneName ?? string.Empty;
    }

    public static class SceneManager
    {
        private static Scene active;
        private static bool any;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;

        public static Scene GetActiveScene() => active;

        public static void LoadScene(string sceneName)
        {
            if (any) sceneUnloaded?.Invoke(active);
            active = new Scene(sceneName);
            any = true;
            sceneLoaded?.Invoke(active, LoadSceneMode.Single);
        }
    }
}
