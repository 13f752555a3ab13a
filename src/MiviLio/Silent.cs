/*
 * Takes the sound out of the game's notification calls while a preference allows it. Init finds or
 * creates that preference and patches NotificationsManager.SendNotification with Prefix, which
 * sets the call's playSound argument to false before the original method runs.
 */
using Il2CppScheduleOne.UI;
using MelonLoader;
using UnityEngine;

namespace MiviLio;

/// <summary>Notifications pop up without the buzz sound. The notification itself still appears.
/// A preference turns this off.</summary>
internal static class Silent
{
    private static MelonLoader.MelonPreferences_Entry<bool> _on;

    internal static void Init(MelonLoader.MelonMod mod)
    {
        try
        {
            // One preference, on by default.
            var cat = MelonLoader.MelonPreferences.GetCategory("MiviLio") ?? MelonLoader.MelonPreferences.CreateCategory("MiviLio", "Natasha's Pets");
            _on = cat.GetEntry<bool>("SilentNotifications") ?? cat.CreateEntry<bool>("SilentNotifications", true, "Silent notifications", "Notifications pop up without the buzz sound.");

            // The sound is switched off in a prefix on NotificationsManager.SendNotification.
            mod.HarmonyInstance.Patch(
                HarmonyLib.AccessTools.Method(typeof(NotificationsManager), "SendNotification"),
                prefix: new HarmonyLib.HarmonyMethod(typeof(Silent), nameof(Prefix)));
        }
        catch (System.Exception ex) { PetsCore.Log.Warning("Natasha's Pets: silent notifications not applied (" + ex.Message + ")."); }
    }

    private static void Prefix(ref bool playSound)
    {
        // Treated as on when no preference was loaded; the parameter must keep the patched
        // method's parameter name for Harmony to pass it in.
        try { if (_on == null || _on.Value) playSound = false; } catch { }
    }
}
