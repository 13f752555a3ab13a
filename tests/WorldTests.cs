using System;
using System.IO;
using System.Linq;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.UI;
using MelonLoader;
using MelonLoader.Utils;
using MiviLio;
using Stubs;
using UnityEngine;
using Xunit;
using static Tests.SuppliesTests;

namespace Tests;

/// <summary>The start, the police dogs, silent notifications, people kept drawn and the menu dog.</summary>
public class WorldTests
{
    // The start, before any scene, sets up the preferences and logs the loaded line; the game's managers come later, and its load and save are seen.
    [Fact]
    public void StartBeforeAnySceneLogsLoadedAndSeesTheLoadAndTheSave()
    {
        HostWorld.Reset();
        MelonEnvironment.UserDataDirectory = Path.Combine(Path.GetTempPath(), "MiviLioTests", Guid.NewGuid().ToString("N"));
        var mod = new PetsCore();
        MelonMod.Register(mod);
        mod.OnInitializeMelon();
        Assert.Null(LoadManager.Instance);
        Assert.Contains("[Msg] Natasha's Pets loaded. Open Natasha's Pets on your phone to adopt a dog or a cat.", MelonLogger.Lines);
        var prefs = MelonPreferences.GetCategory("MiviLio");
        Assert.True(prefs.GetEntry<bool>("SilentNotifications").Value && prefs.GetEntry<bool>("KeepPeopleDrawn").Value && prefs.GetEntry<bool>("PoliceDogs").Value);
        Assert.Equal(0.3f, prefs.GetEntry<float>("PoliceDogShare").Value);

        World(500f);
        HostWorld.LoadGame(mod, "start");
        Assert.True(MiviLio.ElleFen.FortifyApi.InGame);
        HostWorld.SaveGame();
        Assert.True(File.Exists(Path.Combine(MelonEnvironment.UserDataDirectory, "MiviLio", "Saves", "start.json")));
    }

    // A police dog heels, smells what the player carries; a retired police dog growls and earns a tip.
    [Fact]
    public void PoliceDogsSniffAndARetiredOneGrowlsAndEarnsATip()
    {
        var mod = Start("k9", cash: 0f);
        Pets.Adopt(Pets.Breeds.First(b => b.K9));
        var ace = Pets.All[0];
        Assert.Contains(ace.Root.GetComponentsInChildren<Transform>(), t => t.name == "K9Vest");
        var oscar = HostWorld.AddOfficer("officer_1", "Oscar", new Vector3(12f, 0f, 0f), true);
        HostWorld.AddOfficer("A", "Al", new Vector3(-12f, 0f, 0f), true); // his ID loses the share
        HostWorld.Frames(mod, 90);
        var dogs = GameObject.Find("MiviLio_K9").transform;
        Assert.Equal(1, dogs.childCount);
        var dogRoot = dogs.GetChild(0);
        Assert.True(Vector3.Distance(dogRoot.position, oscar.transform.position) < 1.5f, dogRoot.position.ToString());
        Assert.Contains(dogRoot.GetComponentsInChildren<Transform>(), t => t.name == "K9Vest");

        // Carrying: the pet near the player growls at the officer 12 m away.
        Assert.True(HostWorld.GiveItem(HostWorld.Item("weed", "Weed", true), 1));
        Assert.True(Until(mod, () => NotificationsManager.Shown.Any(n => n.subtitle == "Ace is growling: police 12 m away, and you're carrying."), 10f));

        // A handover with Ace within 12 m: a tenth of the payment on top.
        var contract = new GameObject("Deal").AddComponent<Contract>();
        contract.Payment = 500f;
        new GameObject("Customer").AddComponent<Customer>().ProcessHandover(contract, null, true);
        Assert.Equal(550f, MoneyManager.Instance.cashBalance);

        // Within 4 m of the dog: it alerts and the officer starts a body search.
        Player.Local.transform.position = oscar.transform.position + new Vector3(-2f, 0f, 0f);
        Assert.True(Until(mod, () => PoliceOfficer.BodySearches.Contains(("officer_1", Player.Local.PlayerCode)), 200f));
        Assert.Contains(NotificationsManager.Shown, n => n.subtitle == "The police dog smelled something on you.");

        // In a vehicle and out of sight: the dog goes.
        oscar.FootPatrolBehaviour.Active = oscar.BodySearchBehaviour.Active = false;
        oscar.IsInVehicle = true;
        Player.Local.transform.position = oscar.transform.position + new Vector3(-30f, 0f, 0f);
        Player.Local.transform.rotation = Quaternion.LookRotation(Vector3.left);
        Camera.main.transform.localRotation = Quaternion.identity;
        HostWorld.Frames(mod, 5);
        Assert.True(GameObject.Find("MiviLio_K9") == null || GameObject.Find("MiviLio_K9").transform.childCount == 0);
    }

    // Notifications arrive without the sound while SilentNotifications is on.
    [Fact]
    public void NotificationsAreSilentWhileThePreferenceIsOn()
    {
        Start("silent");
        NotificationsManager.Instance.SendNotification("Game", "on", null, 5f, true);
        MelonPreferences.GetCategory("MiviLio").GetEntry<bool>("SilentNotifications").Value = false;
        NotificationsManager.Instance.SendNotification("Game", "off", null, 5f, true);
        Assert.Equal(new[] { false, true }, NotificationsManager.Shown.Where(n => n.title == "Game").Select(n => n.playSound));
    }

    // Every 3 s the avatars are kept drawn out to 100 m; larger ranges stay.
    [Fact]
    public void PeopleAreKeptDrawnOutTo100Metres()
    {
        var mod = Start("drawn");
        var kyle = HostWorld.AddNpc("Kyle", new Vector3(20f, 0f, 0f));
        var oscar = HostWorld.AddOfficer("cop", "Oscar", new Vector3(-20f, 0f, 0f), false);
        oscar.Avatar._cullingRange = 150f;
        HostWorld.Frames(mod, 100);
        Assert.Equal((100f, 10000f), (kyle.Avatar._cullingRange, kyle.Avatar._visibilityRangeSqr));
        Assert.Equal((150f, 10000f), (oscar.Avatar._cullingRange, oscar.Avatar._visibilityRangeSqr));
    }

    // The first pet of the newest save sits beside the menu avatar; another scene removes it.
    [Fact]
    public void TheMenuDogIsTheNewestSavesFirstPet()
    {
        HostWorld.Reset();
        MelonEnvironment.UserDataDirectory = Path.Combine(Path.GetTempPath(), "MiviLioTests", Guid.NewGuid().ToString("N"));
        var saves = Directory.CreateDirectory(Path.Combine(MelonEnvironment.UserDataDirectory, "MiviLio", "Saves")).FullName;
        File.WriteAllText(Path.Combine(saves, "old.json"), "{\"Data\":{\"MiviLio\":\"[{\\\"Name\\\":\\\"Rex\\\",\\\"Breed\\\":\\\"dog_gsd\\\"}]\"}}");
        File.WriteAllText(Path.Combine(saves, "new.json"), "{\"Data\":{\"MiviLio\":\"[{\\\"Name\\\":\\\"Luna\\\",\\\"Breed\\\":\\\"cat_black\\\"}]\"}}");
        File.SetLastWriteTimeUtc(Path.Combine(saves, "old.json"), DateTime.UtcNow.AddDays(-1));
        var mod = new PetsCore();
        MelonMod.Register(mod);
        mod.OnInitializeMelon();
        var avatar = HostWorld.MakeMenuAvatar(Vector3.zero);
        HostWorld.Scene(mod, "Menu");
        HostWorld.Frames(mod, 30);
        Assert.Contains(MelonLogger.Lines, l => l.StartsWith("[Msg] Natasha's Pets: Luna the ") && l.EndsWith(" is keeping you company on the main menu."));
        var pet = GameObject.Find("MiviLio_MenuPet");
        Assert.True(Vector3.Distance(pet.transform.position, avatar.transform.position) < 1.5f);

        HostWorld.Scene(mod, "Main");
        HostWorld.Frames(mod, 2);
        Assert.Null(GameObject.Find("MiviLio_MenuPet"));

        // With no save it is one of the first three breeds.
        Directory.Delete(saves, true);
        HostWorld.Scene(mod, "Menu");
        HostWorld.Frames(mod, 30);
        Assert.Contains(MelonLogger.Lines, l => Pets.Breeds.Take(3).Any(b => l == "[Msg] Natasha's Pets: a " + b.Label + " is keeping you company on the main menu."));
    }
}
