// Stand-in for the engine's Application, Debug and scene management.
using System;

namespace UnityEngine
{
    public static class Application
    {
        public static event Action onBeforeRender;

        public static bool isPlaying => true;

        public static bool isEditor => false;

        public static string version => "1.0";

        internal static void RaiseBeforeRender() => onBeforeRender?.Invoke();
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);

        public static void LogWarning(object message) => Console.WriteLine(message);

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
        private static int handles;

        public static Scene GetActiveScene() => active;

        // Loading a scene ends the one before: every object not kept on load is destroyed.
        public static void LoadScene(string sceneName)
        {
            Frames.ClearScene();
            active = new Scene { name = sceneName, handle = ++handles };
        }
    }
}
