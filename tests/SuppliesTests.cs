/*
 * Tests the pet supplies that the hardware stores sell and that WoodKit's Placement puts in the
 * world. Each test calls Start, which resets the shared world, runs PetsCore in a fresh temporary
 * user-data folder, builds the stores, the player and an owned home, and loads a named save. The
 * tests then step frames through HostWorld while driving Input and aiming the camera with Aim.
 * Hints are read from the "WoodKit Hint" object, and placed items are checked through
 * Placement.All, including across save, exit and load. The helpers are internal static so
 * PetsTests can reuse them through using static.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EvsaLin.WoodKit;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Shop;
using MelonLoader;
using MelonLoader.Utils;
using MiviLio;
using Stubs;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Placed = EvsaLin.WoodKit.Placement.Placed;

namespace Tests;

/// <summary>The pet supplies: sold at the hardware stores, placed, saved, used by the pets, picked up (WoodKit under Supplies).</summary>
public class SuppliesTests
{
    /// <summary>
    /// Each hardware store must list every one of these ids at exactly this price, with a non-empty
    /// description and an icon.
    /// </summary>
    private static readonly (string id, float price)[] Prices =
    {
        ("nps_dogbed", 120f), ("nps_catbed", 80f), ("nps_bowls", 40f), ("nps_ball", 10f), ("nps_yarn", 10f),
        ("nps_bone", 15f), ("nps_rope", 15f), ("nps_mouse", 8f), ("nps_scratch", 45f), ("nps_cattower", 250f),
    };

    // Buy a bowl set, put it down, save, load, the pet eats there, pick it up.
    [Fact]
    public void BoughtBowlsArePlacedSavedLoadedEatenFromAndPickedUp()
    {
        var mod = Start("bowls");
        // World adds the stores, and this filter must find exactly two whose name contains
        // "Hardware".
        var stores = ShopInterface.AllShops.ToArray().Where(s => s.ShopName.Contains("Hardware")).ToList();
        Assert.Equal(2, stores.Count);
        foreach (var s in stores)
            foreach (var (id, price) in Prices)
                Assert.Contains(s.Listings.ToArray(), l => l.Item.ID == id && l.Price == price && l.Item.Description.Length > 0 && l.Item.Icon != null);
        Assert.Single(NotificationsManager.Shown, n => n.subtitle.Contains("Dan's Hardware"));

        var bowls = stores[1].Listings.ToArray().First(l => l.Item.ID == "nps_bowls");
        Assert.True(stores[1].Buy(bowls, 1));
        // Equips the hotbar slot holding the bowls, so the next left click places them.
        Hold("nps_bowls");
        var spot = new Vector3(1f, 0f, 2.5f);
        Aim(spot);
        HostWorld.Frame(mod);
        Assert.Equal("[Left Click] Place Food and Water Bowls", ShownHint());
        // A left click places the item at the aimed spot and takes it out of the inventory, so the
        // count drops from 1 to 0.
        Click(mod, 0);
        var placed = Assert.Single(Placement.All);
        Assert.True(Vector3.Distance(spot, placed.Go.transform.position) < 0.01f);
        Assert.Equal(0, PlayerInventory.Instance.GetAmountOfItem("nps_bowls"));

        Assert.StartsWith("Buddy", Pets.Adopt(Pets.Breeds[0]));
        HostWorld.SaveGame();
        HostWorld.ExitToMenu(mod);
        Assert.Empty(Placement.All);
        // Rebuilds the stores, player and home before loading, as Start does, so the load finds a
        // world to restore the bowls into.
        World(500f);
        HostWorld.LoadGame(mod, "bowls");
        HostWorld.Frame(mod);
        placed = Assert.Single(Placement.All);
        Assert.True(Vector3.Distance(spot, placed.Go.transform.position) < 0.01f);

        // Routine picks what to do at random; within an hour of game time the pet has eaten.
        var pet = Assert.Single(Pets.All);
        var food = Supplies.Spot(placed, "Food");
        // Polls for up to 3600 seconds of game time in 0.2-second frames, at most about 18,000
        // frames. The pet must be eating within 0.8 m of the bowl's Food spot.
        Assert.True(Until(mod, () => pet.DevState().Contains("act=Eat") && Vector3.Distance(pet.Root.position, food.position) < 0.8f, 3600f, 0.2f), pet.DevState());
        Assert.Contains("food=nps_bowls/Food", pet.DevState());

        Aim(spot);
        HostWorld.Frame(mod);
        Assert.Equal("Food and Water Bowls    [Hold Right Click] Pick up", ShownHint());
        // Holding the right mouse button over the item for 30 frames picks it up, emptying
        // Placement.All and returning one set of bowls to the inventory.
        Input.PressMouse(1);
        HostWorld.Frames(mod, 30);
        Input.ReleaseMouse(1);
        Assert.Empty(Placement.All);
        Assert.Equal(1, PlayerInventory.Instance.GetAmountOfItem("nps_bowls"));
    }

    // "Next bed" goes starter -> nearer bed -> farther bed -> starter, skipping another pet's bed.
    [Fact]
    public void NextBedCyclesTheFreeBedsNearThePet()
    {
        var mod = Start("beds");
        Pets.Adopt(Pets.Breeds[1]);
        Pets.Adopt(Pets.Breeds[4]);
        Pet rex = Pets.All[0], shadow = Pets.All[1];
        var at = rex.Root.position;
        // Seen from Rex, the beds are 1.5 m (near), 4 m (taken) and 25 m (far) away. The 4 m bed
        // goes to Shadow, so Rex's cycle skips it.
        var near = Placement.PlaceFree(Catalog.Get("nps_dogbed"), at + new Vector3(1.5f, 0f, 0f), Quaternion.identity);
        var taken = Placement.PlaceFree(Catalog.Get("nps_catbed"), at + new Vector3(-4f, 0f, 0f), Quaternion.identity);
        var far = Placement.PlaceFree(Catalog.Get("nps_dogbed"), at + new Vector3(0f, 0f, 25f), Quaternion.identity);
        Supplies.Assign(shadow, taken);
        var app = (PetsApp)S1API.PhoneApp.PhoneApp.Created.Single(a => a is PetsApp);
        app.Open();

        Assert.Equal("Starter bed", BedRow(mod, 0));
        var seen = new List<string>();
        for (int i = 0; i < 3; i++)
        {
            NextBed(mod, 0);
            seen.Add(BedRow(mod, 0) + "=" + Name(Supplies.BedOf(rex.Data.Id), near, far));
        }
        Assert.Equal(new[] { "Dog Bed 1=near", "Dog Bed 2=far", "Starter bed=none" }, seen);
        Assert.Same(taken, Supplies.BedOf(shadow.Data.Id));

        // After three presses Rex is back on the starter bed. A fourth press gives him the near
        // bed again, so its hint now names Rex.
        NextBed(mod, 0);
        Aim(near.Go.transform.position);
        HostWorld.Frame(mod);
        Assert.Equal("Dog Bed: Rex's bed    [Hold Right Click] Pick up", ShownHint());
    }

    [Fact]
    public void LookingAtAnItemShowsItsHintAndAFreeBedAsksForAPet()
    {
        var mod = Start("hints");
        var ball = Placement.PlaceFree(Catalog.Get("nps_ball"), new Vector3(0f, 0f, 2f), Quaternion.identity);
        var bed = Placement.PlaceFree(Catalog.Get("nps_catbed"), new Vector3(2f, 0f, 2f), Quaternion.identity);
        Aim(ball.Go.transform.position);
        HostWorld.Frame(mod);
        Assert.Equal("Tennis Ball    [Hold Right Click] Pick up", ShownHint());
        Aim(bed.Go.transform.position);
        HostWorld.Frame(mod);
        Assert.StartsWith("Cat Bed: give it to a pet", ShownHint());
        // Aiming at empty ground leaves the hint text empty.
        Aim(new Vector3(-2f, 0f, 2f));
        HostWorld.Frame(mod);
        Assert.Equal("", ShownHint());
    }

    [Fact]
    public void ASlotHoldsTenOfAnItem()
    {
        Start("stack", cash: 5000f);
        var store = ShopInterface.AllShops[0];
        // Twelve dog beds at 120 each cost 1,440, leaving 3,560 of 5,000. They fill one slot with
        // 10 and a second with 2.
        Assert.True(store.Buy(store.Listings.ToArray().First(l => l.Item.ID == "nps_dogbed"), 12));
        var counts = PlayerInventory.Instance.hotbarSlots.ToArray().Where(s => s.Quantity > 0).Select(s => s.Quantity);
        Assert.Equal(new[] { 10, 2 }, counts);
        Assert.Equal(5000f - 12 * 120f, Il2CppScheduleOne.Money.MoneyManager.Instance.cashBalance);
    }

    [Fact]
    public void PickingUpTakesAHeldRightClickOnTheSameItem()
    {
        var mod = Start("hold");
        var toy = Placement.PlaceFree(Catalog.Get("nps_bone"), new Vector3(0f, 0f, 2f), Quaternion.identity);
        Aim(toy.Go.transform.position);
        Input.PressMouse(1);
        // Fifteen frames at 1/30 s make half a second of hold, not enough to pick up. Releasing
        // resets the timer, so the second half-second also leaves the bone in place. Only five
        // more frames, about 0.67 s in all, pick it up.
        HostWorld.Frames(mod, 15, 1f / 30f); // half a second
        Input.ReleaseMouse(1);
        HostWorld.Frame(mod);
        Input.PressMouse(1);
        HostWorld.Frames(mod, 15, 1f / 30f); // half a second again: the hold starts over
        Assert.Single(Placement.All);
        HostWorld.Frames(mod, 5, 1f / 30f);
        Assert.Empty(Placement.All);
        Assert.Equal(1, PlayerInventory.Instance.GetAmountOfItem("nps_bone"));
    }

    [Fact]
    public void ADevGivenBedFacesThePlayersYawInStepsAndKeepsItsTextInTheSaveFile()
    {
        var mod = Start("yaw");
        // The dev key gives one of each item, as many as the eight hotbar slots hold.
        Input.Press(KeyCode.P);
        HostWorld.Frame(mod);
        Input.Release(KeyCode.P);
        Assert.Equal(8, PlayerInventory.Instance.hotbarSlots.ToArray().Count(s => s.Quantity == 1));
        Hold("nps_dogbed");
        var spot = new Vector3(1.5f, 0f, 2f);
        Aim(spot);
        Click(mod, 0);
        var bed = Assert.Single(Placement.All);
        // Aimed at about 37 degrees; the 45-degree step rounds it to 45.
        Assert.Equal(45f, bed.Go.transform.eulerAngles.y, 2);
        bed.Text = "owner";
        HostWorld.SaveGame();
        var file = Path.Combine(MelonEnvironment.UserDataDirectory, "MiviLioupplies", "yaw.json");
        Assert.Contains("\"Text\":\"owner\"", File.ReadAllText(file));
        HostWorld.ExitToMenu(mod);
        World(500f);
        HostWorld.LoadGame(mod, "yaw");
        HostWorld.Frame(mod);
        Assert.Equal("owner", Assert.Single(Placement.All).Text);
    }

    // ---- helpers -----------------------------------------------------------------------------

    /// <summary>The mod started as the loader does, a player at the origin with an owned home nearby, both hardware stores and a loaded save.</summary>
    internal static PetsCore Start(string save, float cash = 500f)
    {
        HostWorld.Reset();
        // A new GUID folder per call keeps one test's save files from being loaded by another.
        MelonEnvironment.UserDataDirectory = Path.Combine(Path.GetTempPath(), "MiviLioTests", Guid.NewGuid().ToString("N"));
        var mod = new PetsCore();
        // Registers the mod and then runs its initialisation in the same order the loader uses,
        // before any world exists.
        MelonMod.Register(mod);
        mod.OnInitializeMelon();
        World(cash);
        HostWorld.LoadGame(mod, save);
        HostWorld.Frames(mod, 2);
        return mod;
    }

    /// <summary>What a loaded game has: both stores, the player at the origin, an owned home nearby.</summary>
    internal static void World(float cash)
    {
        HostWorld.AddHardwareStores();
        HostWorld.MakePlayer(Vector3.zero, 10000f, cash);
        // The home is already owned and stands 8 m in front of the origin, the player's starting
        // point.
        HostWorld.AddProperty("home", "Home", new Vector3(0f, 0f, 8f), true);
    }

    /// <summary>Turns the player toward the spot and points the camera at it.</summary>
    internal static void Aim(Vector3 at)
    {
        var player = Player.Local.transform;
        // Levels the target so the player only turns on the yaw axis. The camera alone tilts
        // toward the exact point.
        var flat = at - player.position; flat.y = 0f;
        player.rotation = Quaternion.LookRotation(flat);
        Camera.main.transform.LookAt(at);
    }

    /// <summary>The hint on the screen: the kit's own text.</summary>
    private static string ShownHint() => GameObject.Find("WoodKit Hint").GetComponentInChildren<Text>().text;

    internal static void Hold(string id)
    {
        var inv = PlayerInventory.Instance;
        var slots = inv.hotbarSlots.ToArray();
        // If no slot holds that id, FindIndex gives -1 and that becomes the equipped index.
        inv.EquippedSlotIndex = Array.FindIndex(slots, s => s.ItemInstance != null && s.ItemInstance.ID == id);
    }

    /// <summary>
    /// Press and release fall in separate frames, so the mod sees the button go down in one frame
    /// and up in the next.
    /// </summary>
    private static void Click(PetsCore mod, int button)
    {
        Input.PressMouse(button);
        HostWorld.Frame(mod);
        Input.ReleaseMouse(button);
        HostWorld.Frame(mod);
    }

    /// <summary>
    /// Checks the condition before each frame, then once more after the last one. With 10 seconds
    /// at 1/30 s this runs about 300 frames. The result is false only if the condition never holds.
    /// </summary>
    internal static bool Until(PetsCore mod, Func<bool> done, float seconds, float dt = 1f / 30f)
    {
        for (float t = 0f; t < seconds; t += dt)
        {
            if (done()) return true;
            HostWorld.Frame(mod, dt);
        }
        return done();
    }

    /// <summary>The bed rows of the app, one per pet in order (waits for the app to redraw).</summary>
    private static List<Text> BedRows(PetsCore mod)
    {
        HostWorld.Frames(mod, 20);
        return UnityEngine.Object.FindObjectsOfType<Text>().Where(t => t.text.StartsWith("<size=16>Bed: ")).ToList();
    }

    /// <summary>
    /// Strips the row markup, so "&lt;size=16&gt;Bed: Dog Bed 1&lt;/size&gt;" becomes "Dog Bed 1".
    /// </summary>
    private static string BedRow(PetsCore mod, int pet) => BedRows(mod)[pet].text.Replace("<size=16>Bed: ", "").Replace("</size>", "");

    /// <summary>
    /// The bed row's button is found under the row text's parent, the same container Tap searches.
    /// </summary>
    private static void NextBed(PetsCore mod, int pet) => BedRows(mod)[pet].transform.parent.GetComponentInChildren<Button>().onClick.Invoke();

    /// <summary>
    /// Compares by reference, so only the exact placed objects map to "near" or "far". Null means
    /// the pet is on its starter bed.
    /// </summary>
    private static string Name(Placed bed, Placed near, Placed far) => bed == null ? "none" : bed == near ? "near" : bed == far ? "far" : "other";
}
