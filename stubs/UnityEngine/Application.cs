// Stand-in for the engine's Application, Debug and scene management.
using System;

namespace UnityEngine
{
    public static class Application
    {
        public static event Action onBeforeRender;

        public static bool isPlaying => true;

        internal static void RaiseBeforeRender() => onBeforeRender?.Invoke();
    }

    public static class Debug
    {
        public static void LogError(object message) => Console.Error.WriteLine(message);

        public static void LogException(Exception exception) => Console.Error.WriteLine(exception);
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }

        public int handle { get; internal set; }

        public bool isLoaded => name != null;
    }

    public static class SceneManager
    {
        private static Scene active = new Scene { name = "" };
        private static readonly System.Collections.Generic.List<Scene> added = new System.Collections.Generic.List<Scene>();
        private static int handles;

        public static Scene GetActiveScene() => active;

        // Loading a scene ends the one before and those added to it: every object not kept on load is
        // destroyed.
        public static void LoadScene(string sceneName)
        {
            Frames.ClearScene();
            added.Clear();
            active = new Scene { name = sceneName, handle = ++handles };
        }

        // An added scene loads beside the active one (its objects are the active scene's).
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single)
            {
                LoadScene(sceneName);
                return;
            }
            added.Add(new Scene { name = sceneName, handle = ++handles });
        }

        public static void UnloadSceneAsync(string sceneName) => added.RemoveAll(s => s.name == sceneName);

        // A scene not loaded is a blank one, not loaded.
        public static Scene GetSceneByName(string name)
            => active.name == name ? active : added.Find(s => s.name == name);
    }

    public enum LoadSceneMode
    {
        Single,
        Additive,
    }
}
