// Stand-in for the host engine (UnityEngine): Time with the host's frame step, Screen, Cursor, Application, Debug, LayerMask, Resources.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        public const float DefaultDeltaTime = 1f / 30f;

        public static float time { get; private set; }
        public static float deltaTime { get; private set; } = DefaultDeltaTime;
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; } = DefaultDeltaTime;
        public static float realtimeSinceStartup { get; private set; }
        public static float timeSinceLevelLoad => time;
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float smoothDeltaTime => deltaTime;

        // Raised at the start of every Step.
        public static event Action OnStep;

        // Ends the frame: deferred destroys, agent movement, input edges and labels, then the clock.
        public static void Step(float dt = DefaultDeltaTime)
        {
            OnStep?.Invoke();
            float scaled = dt * timeScale;
            Object.RunPendingDestroys();
            AI.NavMeshAgent.StepAll(scaled);
            Input.EndFrame();
            GUI.Labels.Clear();
            time += scaled;
            deltaTime = scaled;
            unscaledTime += dt;
            unscaledDeltaTime = dt;
            realtimeSinceStartup += dt;
            frameCount++;
        }

        // The clocks go on: in one process they never run back, and the mod's timers are static.
        public static void ResetForHost()
        {
            deltaTime = unscaledDeltaTime = DefaultDeltaTime;
            timeScale = 1f;
        }
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
        public static float dpi => 96f;
        public static bool fullScreen { get; set; } = true;
    }

    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; } = CursorLockMode.None;
        public static bool visible { get; set; } = true;
    }

    public enum RuntimePlatform { OSXPlayer = 1, WindowsPlayer = 2, LinuxPlayer = 13 }

    public static class Application
    {
        public static bool isPlaying => true;
        public static bool isFocused => true;
        public static RuntimePlatform platform => RuntimePlatform.WindowsPlayer;
        public static string unityVersion => "2022.3.62f1";
        public static string version => "1.0";
        public static string productName => "Host";
        public static int targetFrameRate { get; set; } = -1;
        public static string dataPath => Path.Combine(Path.GetTempPath(), "UnityHost", "Data");
        public static string persistentDataPath => Path.Combine(Path.GetTempPath(), "UnityHost", "Persistent");
        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");
    }

    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public static class Debug
    {
        public static void Log(object message) => Write(LogType.Log, message);
        public static void Log(object message, Object context) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogError(object message, Object context) => Write(LogType.Error, message);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception);
        public static void LogFormat(string format, params object[] args) => Write(LogType.Log, string.Format(format, args));

        private static void Write(LogType type, object message) => Console.WriteLine("[Unity " + type + "] " + message);
    }

    public struct LayerMask
    {
        // The engine's built-in layers; the rest are unnamed.
        private static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI" };

        public int value;

        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new LayerMask { value = value };

        public static int NameToLayer(string layerName) => Array.IndexOf(Names, layerName);
        public static string LayerToName(int layer) => layer >= 0 && layer < Names.Length ? Names[layer] ?? "" : "";

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }

    public static class Resources
    {
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            var o = (T)Activator.CreateInstance(typeof(T), true);
            o.name = Path.GetFileNameWithoutExtension(path);
            return o;
        }

        // Nothing is packaged with the host.
        public static T Load<T>(string path) where T : Object => null;

        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.AllLive.OfType<T>().ToArray();
    }
}
