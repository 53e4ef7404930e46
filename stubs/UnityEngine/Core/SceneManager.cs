// Stand-in for the Unity engine: scenes and scene loading.
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        internal int handle;
        internal string sceneName;

        public string name => sceneName;
        public bool IsValid() => handle != 0;
        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
        public override bool Equals(object other) => other is Scene s && s.handle == handle;
        public override int GetHashCode() => handle;
    }

    public static class SceneManager
    {
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => Engine.ActiveScene;
        public static void LoadScene(string sceneName) => Engine.PendingScene = sceneName;

        /// <summary>
        /// Always passes LoadSceneMode.Single, the only mode LoadScene offers in this stub, while
        /// Unity also has an additive overload.
        /// </summary>
        internal static void RaiseSceneLoaded(Scene scene) => sceneLoaded?.Invoke(scene, LoadSceneMode.Single);
        internal static void ClearHandlers() => sceneLoaded = null;
    }
}
