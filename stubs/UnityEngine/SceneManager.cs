// Stand-in for Unity's scene manager (UnityEngine.CoreModule): a scene is the set of live
// GameObjects; loading one destroys them, lets the scene's content be built and tells listeners.
// Not the engine: there are no scene files.
using System;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0 }

    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        private static Scene _active = new Scene { name = "" };

        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => _active;

        /// <summary>
        /// Destroys every live object, makes sceneName the active scene, runs build (what the
        /// scene file would hold), then raises sceneLoaded.
        /// </summary>
        public static void LoadScene(string sceneName, Action build)
        {
            GameObject.ClearScene();
            _active = new Scene { name = sceneName };
            build?.Invoke();
            sceneLoaded?.Invoke(_active, LoadSceneMode.Single);
        }
    }
}
