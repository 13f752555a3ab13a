// Stand-in for MelonLoader (mod loader): the mod base class, its logger and Harmony instance, the UserData folder.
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
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        public static string UserDataDirectory { get; set; } = Path.Combine(AppContext.BaseDirectory, "UserData");
    }
}
