// Stand-in for the host engine (UnityEngine): Time with the host's frame step, Screen, Cursor, Debug, Resources.
using System;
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
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;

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
    }

    public enum CursorLockMode { None = 0, Locked = 1 }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; } = CursorLockMode.None;
        public static bool visible { get; set; } = true;
    }

    public enum LogType { Error = 0 }

    public static class Debug
    {
        public static void LogError(object message) => Write(LogType.Error, message);

        private static void Write(LogType type, object message) => Console.WriteLine("[Unity " + type + "] " + message);
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.AllLive.OfType<T>().ToArray();
    }
}
