// Stand-in for MelonLoader (mod loader): the mod base class, its logger and Harmony instance, the scene-load event, the UserData folder.
using System;
using System.Collections.Generic;
using System.IO;

namespace MelonLoader
{
    public abstract class MelonBase
    {
        private MelonLogger.Instance _logger;
        private HarmonyLib.Harmony _harmony;

        public MelonLogger.Instance LoggerInstance => _logger ??= new MelonLogger.Instance(GetType().Name);
        public HarmonyLib.Harmony HarmonyInstance => _harmony ??= new HarmonyLib.Harmony("MiviLio.host");

        public virtual void OnInitializeMelon() { }
        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
        public virtual void OnUpdate() { }
        public virtual void OnGUI() { }
    }

    public abstract class MelonMod : MelonBase
    {
        public static readonly List<MelonMod> RegisteredMelons = new List<MelonMod>();

        // Host call: the loader found this mod.
        public static void Register(MelonMod mod)
        {
            if (mod != null && !RegisteredMelons.Contains(mod)) RegisteredMelons.Add(mod);
        }
    }

    public static class MelonEvents
    {
        public static readonly MelonEvent<int, string> OnSceneWasLoaded = new MelonEvent<int, string>();
    }

    public delegate void LemonAction<in T1, in T2>(T1 arg1, T2 arg2);

    public class MelonEvent<T1, T2>
    {
        private readonly List<LemonAction<T1, T2>> _actions = new List<LemonAction<T1, T2>>();

        public void Subscribe(LemonAction<T1, T2> action) => _actions.Add(action);

        // Host calls: the loader raises the event; a new process has no subscribers.
        internal void Invoke(T1 arg1, T2 arg2) { foreach (var a in _actions.ToArray()) a(arg1, arg2); }
        internal void Clear() => _actions.Clear();
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        public static string UserDataDirectory { get; set; } = Path.Combine(AppContext.BaseDirectory, "UserData");
    }
}
