/*
 * The start: plays the mod loader's part on a small stand-in world. It creates MiviLio.PetsCore as
 * the loader does, calls OnInitializeMelon, loads the "Menu" scene and steps frames, then loads a
 * save and the game scene, steps frames, saves and leaves to the menu. The mod's log is printed as
 * it goes. The only argument is the UserData folder (default: UserData in the working folder).
 */
using System;
using System.IO;
using System.Linq;
using MelonLoader;
using MiviLio;
using Stubs;
using UnityEngine;
using UnityEngine.UI;

internal static class Program
{
    private static void Step(string what) => Console.WriteLine("\n== " + what);

    private static int Main(string[] args)
    {
        string userData = Path.GetFullPath(args.Length > 0 ? args[0] : "UserData");
        Directory.CreateDirectory(userData);
        MelonLoader.Utils.MelonEnvironment.UserDataDirectory = userData;
        HostWorld.Reset();

        Step("Loader starts MiviLio.PetsCore (UserData: " + userData + ")");
        var mod = new PetsCore();
        MelonMod.Register(mod);
        mod.OnInitializeMelon();

        Step("Menu scene");
        HostWorld.MakeMenuAvatar(new Vector3(0f, 0f, 0f));
        HostWorld.Scene(mod, "Menu");
        HostWorld.Frames(mod, 30);
        foreach (var go in UnityEngine.Object.FindObjectsOfType<Transform>().Where(t => t.parent == null).Select(t => t.gameObject))
            Console.WriteLine("  in the menu: " + go.name + " at " + go.transform.position);

        Step("Game: the world, then the save \"SaveGame_1\" loads");
        HostWorld.AddProperty("motel", "Motel Room", new Vector3(10f, 0f, 10f), true);
        HostWorld.MakePlayer(new Vector3(12f, 0f, 8f), 5000f, 3000f);
        HostWorld.AddHardwareStores();
        HostWorld.AddOfficer("officer_1", "Oscar", new Vector3(30f, 0f, 8f), true);
        HostWorld.AddNpc("Kyle", new Vector3(20f, 0f, 20f));
        HostWorld.AddNpc("Jessi", new Vector3(-15f, 0f, 5f));
        HostWorld.LoadGame(mod, "SaveGame_1");
        HostWorld.Frames(mod, 90);

        if (Pets.All.Count == 0)
        {
            Step("No pets yet: the phone app opens and its first \"Adopt\" button is tapped");
            foreach (var app in S1API.PhoneApp.PhoneApp.Created) app.Open();
            HostWorld.Frames(mod, 20);
            Tap("Adopt");
            HostWorld.Frames(mod, 60);
        }
        foreach (var p in Pets.All) Console.WriteLine("  pet: " + p.Describe());
        Console.WriteLine("  police: " + K9.DevState());

        Step("The game saves");
        HostWorld.SaveGame();

        Step("Back to the menu");
        HostWorld.ExitToMenu(mod);
        HostWorld.Frames(mod, 30);

        Step("Notifications shown");
        foreach (var n in Il2CppScheduleOne.UI.NotificationsManager.Shown)
            Console.WriteLine($"  {n.title}: {n.subtitle} (sound {n.playSound})");
        return 0;
    }

    /// <summary>Taps the first button in the phone apps whose label is label.</summary>
    private static void Tap(string label)
    {
        foreach (var b in UnityEngine.Object.FindObjectsOfType<Button>())
        {
            var t = b.GetComponentInChildren<Text>(true);
            if (t != null && t.text == label) { b.onClick.Invoke(); return; }
        }
    }
}
