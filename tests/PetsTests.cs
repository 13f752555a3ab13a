using System.Collections.Generic;
using System.IO;
using System.Linq;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI;
using MelonLoader;
using MelonLoader.Utils;
using MiviLio;
using Stubs;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;
using Xunit;
using static Tests.SuppliesTests;

namespace Tests;

/// <summary>The pets: adopted through the phone app, their rows, their menu, their day, saved and loaded.</summary>
public class PetsTests
{
    // The app's "Adopt" button refuses, then pays from the bank first and the rest from cash.
    [Fact]
    public void AdoptRefusesThenPaysBankFirstAndShowsThePetsRow()
    {
        var mod = Start("adopt");
        HostWorld.ExitToMenu(mod);
        HostWorld.MakeMenuAvatar(Vector3.zero);
        Assert.Equal("Load a save first.", Pets.Adopt(Pets.Breeds[1]));

        HostWorld.AddHardwareStores();
        HostWorld.MakePlayer(Vector3.zero, 1000f, 1999f);
        var home = HostWorld.AddProperty("home", "Home", new Vector3(0f, 0f, 8f), false);
        HostWorld.LoadGame(mod, "adopt");
        OpenApp(mod);
        Tap(mod, "<b>German Shepherd", "Adopt");
        Assert.StartsWith("You need a property first.", Head());
        home.SetOwned();
        Tap(mod, "<b>German Shepherd", "Adopt");
        Assert.Equal("German Shepherd: $3,000. You have $2,999.", Head());
        Assert.Empty(Pets.All);

        MoneyManager.Instance.cashBalance = 2500f;
        Tap(mod, "<b>German Shepherd", "Adopt");
        Assert.Equal(0f, MoneyManager.Instance.onlineBalance);
        Assert.Equal(500f, MoneyManager.Instance.cashBalance);
        var rex = Assert.Single(Pets.All);
        // Within 30 m of home the pet stands 2 m in front of the player (not the menu's camera), with its station there.
        Assert.True(Vector3.Distance(new Vector3(0f, 0f, 2f), new Vector3(rex.Data.X, rex.Data.Y, rex.Data.Z)) < 0.01f);
        var station = GameObject.Find("PetStation_Rex").transform;
        Assert.Equal(new[] { "Food", "Water", "Bed", "Toy" }, new[] { "Food", "Water", "Bed", "Toy" }.Where(n => station.Find(n) != null));
        Assert.Contains(NotificationsManager.Shown, n => n.subtitle == "Rex the German Shepherd is waiting at Home, with food and water bowls, a bed and a toy.");
        Assert.Contains(Rows(mod), r => r.StartsWith("<b>Rex</b>"));

        MoneyManager.Instance.cashBalance = 3000f;
        Tap(mod, "<b>German Shepherd", "Adopt");
        Assert.Equal("Rex 2", Pets.All[1].Data.Name);
    }

    // "Next mode" cycles the modes, "Call my pets to me" brings them over.
    [Fact]
    public void NextModeCyclesAndCallBringsThePetsOver()
    {
        var mod = Start("rows");
        Pets.Adopt(Pets.Breeds[0]);
        Pets.Adopt(Pets.Breeds[4]);
        OpenApp(mod);
        var seen = new List<string>();
        for (int i = 0; i < 3; i++)
        {
            Tap(mod, "<b>Buddy</b>", "Next mode");
            seen.Add(Head() + " " + Rows(mod).Single(r => r.StartsWith("<b>Buddy</b>")).Split('\n')[1]);
        }
        Assert.Equal(new[]
        {
            "Buddy: Free roam. <size=15>Free roam at Home</size>",
            "Buddy: Follow me. <size=15>Follow me at Home</size>",
            "Buddy: Routine. <size=15>Routine at Home</size>",
        }, seen);

        Player.Local.transform.position = new Vector3(20f, 0f, 0f);
        Tap(mod, "", "Call my pets to me");
        Assert.Equal("2 pets are coming to you.", Head());
        Assert.All(Pets.All, p => Assert.True(Vector3.Distance(p.Root.position, Player.Local.transform.position) < 2f, p.Root.position.ToString()));
    }

    // The prompt, E opens the menu, a mode button sets the mode and closes it, Escape closes it.
    [Fact]
    public void LookingAtAPetPromptsAndItsMenuSetsTheMode()
    {
        var mod = Start("menu");
        Pets.Adopt(Pets.Breeds[0]);
        var buddy = Pets.All[0];
        Assert.Contains("[E] Buddy (Routine)", Labels(mod, buddy));

        Input.Press(KeyCode.E);
        Labels(mod, buddy);
        Input.Release(KeyCode.E);
        Assert.Contains("Close", Labels(mod, buddy));
        Assert.True(Cursor.visible);
        HostWorld.Frames(mod, 10);

        mod.OnUpdate();
        mod.OnGUI();
        var follow = GUI.Labels.First(l => l.text.StartsWith("Follow me")).rect;
        Time.Step();
        Input.SetMouse(new Vector2(follow.center.x, Screen.height - follow.center.y));
        Input.PressMouse(0);
        Labels(mod, buddy);
        Input.ReleaseMouse(0);
        Assert.Equal(Pets.Follow, buddy.Data.Mode);
        Assert.DoesNotContain("Close", Labels(mod, buddy));
        Assert.False(Cursor.visible);

        Input.Press(KeyCode.E);
        Labels(mod, buddy);
        Input.Release(KeyCode.E);
        Input.Press(KeyCode.Escape);
        Labels(mod, buddy);
        Input.Release(KeyCode.Escape);
        Assert.DoesNotContain("Close", Labels(mod, buddy));

        // Turned away: the pet is behind the camera and gets no prompt.
        Player.Local.transform.rotation = Quaternion.LookRotation(Player.Local.transform.position - buddy.Root.position);
        Camera.main.transform.localRotation = Quaternion.identity;
        mod.OnUpdate();
        mod.OnGUI();
        Assert.DoesNotContain(GUI.Labels, l => l.text.StartsWith("[E]"));
        Time.Step();
    }

    // Routine walks to a station piece and does that there; Follow me keeps up, hidden in a vehicle;
    // back to Routine she walks at her own pace and shows again; far away nothing runs; a wall off the mesh ends a walk.
    [Fact]
    public void APetsDayRoutineFollowAndRest()
    {
        var mod = Start("day");
        Pets.Adopt(Pets.Breeds[0]);
        var buddy = Pets.All[0];
        var station = GameObject.Find("PetStation_Buddy").transform;
        var pieces = new Dictionary<string, string> { ["Eat"] = "Food", ["Drink"] = "Water", ["Sleep"] = "Bed", ["Play"] = "Toy" };
        Assert.True(Until(mod, () =>
        {
            var act = pieces.Keys.FirstOrDefault(a => buddy.DevState().Contains("act=" + a + " "));
            return act != null && Vector3.Distance(buddy.Root.position, station.Find(pieces[act]).position) < 1.2f;
        }, 600f, 0.1f), buddy.DevState());

        Pets.SetMode(buddy, Pets.Follow);
        for (int i = 0; i < 300; i++)
        {
            Player.Local.transform.position += new Vector3(0.04f, 0f, 0f);
            HostWorld.Frame(mod);
        }
        Assert.True(Until(mod, () => Vector3.Distance(buddy.Root.position, Player.Local.transform.position) < 4f, 10f), buddy.DevState());
        Player.Local.IsInVehicle = true;
        HostWorld.Frame(mod);
        Assert.False(buddy.Root.gameObject.activeSelf);

        Pets.SetMode(buddy, Pets.Routine);
        Player.Local.IsInVehicle = false;
        HostWorld.Frame(mod);
        Assert.True(buddy.Root.gameObject.activeSelf);
        Assert.Equal(1.6f, buddy.Root.GetComponent<NavMeshAgent>().speed);
        var back = Player.Local.transform.position;
        Player.Local.transform.position = buddy.Root.position + new Vector3(0f, 0f, 100f);
        // Its agent may finish the step it was on, but no new activity starts.
        string Act() => buddy.DevState().Split(' ')[1];
        var act = Act();
        for (int i = 0; i < 300; i++) { HostWorld.Frame(mod, 0.1f); Assert.Equal(act, Act()); }

        // On a platform off the mesh, sent to her bed behind a wall: she gives up the walk and sleeps there.
        Player.Local.transform.position = back;
        var bed = GameObject.Find("PetStation_Buddy").transform.Find("Bed").position;
        Box(bed + new Vector3(5f, 0.5f, 0f), new Vector3(4f, 1f, 4f));
        Box(bed + new Vector3(4f, 2f, 0f), new Vector3(0.2f, 2f, 4f));
        buddy.DevLift(0f);
        buddy.Root.position = bed + new Vector3(6f, 1.005f, 0f);
        buddy.DevSleep();
        Assert.True(Until(mod, () => Act() == "act=Sleep", 10f), buddy.DevState());
        Assert.True(buddy.Root.position.x > bed.x + 4f, buddy.DevState());
    }

    // Two pets are saved with the game, come back on load, and go when leaving to the menu.
    [Fact]
    public void PetsAreSavedLoadedAndTornDown()
    {
        var mod = Start("saved");
        Pets.Adopt(Pets.Breeds[0]);
        Pets.Adopt(Pets.Breeds[5]);
        Pets.SetMode(Pets.All[1], Pets.Roam);
        var before = Pets.All.Select(p => (p.Data.Name, p.Data.Mode, p.Data.X, p.Data.Z)).ToList();
        HostWorld.SaveGame();
        Assert.Contains("\"Data\":{\"MiviLio\":", File.ReadAllText(Path.Combine(MelonEnvironment.UserDataDirectory, "MiviLio", "Saves", "saved.json")));

        HostWorld.ExitToMenu(mod);
        HostWorld.Frame(mod);
        Assert.Empty(Pets.All);
        Assert.Null(GameObject.Find("Pet_Buddy"));
        Assert.Null(GameObject.Find("PetStation_Buddy"));

        World(500f);
        HostWorld.LoadGame(mod, "saved");
        Assert.Equal(before, Pets.All.Select(p => (p.Data.Name, p.Data.Mode, p.Data.X, p.Data.Z)));
        Assert.NotNull(GameObject.Find("Pet_Buddy"));

        // A pets entry that doesn't parse is logged and spawns nothing.
        HostWorld.ExitToMenu(mod);
        File.WriteAllText(Path.Combine(MelonEnvironment.UserDataDirectory, "MiviLio", "Saves", "broken.json"), "{\"Data\":{\"MiviLio\":\"[{oops\"}}");
        World(500f);
        HostWorld.LoadGame(mod, "broken");
        Assert.Empty(Pets.All);
        Assert.Contains(MelonLogger.Lines, l => l.StartsWith("[Warning] Natasha's Pets: couldn't read your pets ("));
    }

    // ---- helpers -----------------------------------------------------------------------------

    /// <summary>Aims at the pet and runs one frame; the labels drawn in it.</summary>
    private static List<string> Labels(PetsCore mod, Pet pet)
    {
        Aim(pet.Root.position + Vector3.up * 0.4f);
        mod.OnUpdate();
        mod.OnGUI();
        var seen = GUI.Labels.Select(l => l.text).ToList();
        Time.Step();
        return seen;
    }

    private static void Box(Vector3 at, Vector3 size)
    {
        var box = new GameObject("Box");
        box.transform.position = at;
        box.AddComponent<BoxCollider>().size = size;
    }

    private static void OpenApp(PetsCore mod)
    {
        S1API.PhoneApp.PhoneApp.Created.Single(a => a is PetsApp).Open();
        HostWorld.Frames(mod, 20);
    }

    /// <summary>Taps the button with that label on the first row whose text starts with row; waits for the redraw.</summary>
    private static void Tap(PetsCore mod, string row, string label)
    {
        var button = Object.FindObjectsOfType<Button>().First(b => b.GetComponentInChildren<Text>().text == label
            && b.transform.parent.GetComponentsInChildren<Text>().Any(t => t.text.StartsWith(row)));
        button.onClick.Invoke();
        HostWorld.Frames(mod, 20);
    }

    private static string Head() => Object.FindObjectsOfType<Text>().Single(t => t.name == "Head").text;

    private static List<string> Rows(PetsCore mod) => Object.FindObjectsOfType<Text>().Where(t => t.name == "Text").Select(t => t.text).ToList();
}
