/*
 * Keeps the list of live pets for the loaded save, rebuilding it from JSON stored under one key
 * when a save loads and writing it back when the game saves. Adopt checks the pet cap, an owned
 * property and the combined bank and cash balance. It then charges the bank before cash, picks a
 * spot near the home and spawns a Pet whose PetData holds breed, name, mode, home code and
 * placement. Each frame Update ticks every pet and makes the nearest pet inside a view cone the
 * prompt target; the use key opens a centred menu that Gui draws, whose buttons change mode or
 * trigger pet actions. Loaded must run before any spawn because pets are built on its root object,
 * and Reset clears the loaded flag so Saving and Adopt do nothing afterwards.
 */
using System.Text.Json.Serialization;
using MelonLoader;
using UnityEngine;

namespace MiviLio;

/// <summary>What's on offer. The model filenames are what the asset bundle calls them.</summary>
internal sealed class Breed
{
    /// <summary>
    /// Matched against PetData.Breed by BreedOf, so renaming an Id makes saved pets of that breed
    /// fall back to the first entry.
    /// </summary>
    public string Id;
    public string Label;
    /// <summary>
    /// Several breeds can share one model, as the K9 entry reuses the shepherd file.
    /// </summary>
    public string Model;
    /// <summary>
    /// Passed through UniqueName at adoption, so it is only a starting point for the pet's name.
    /// </summary>
    public string DefaultName;
    /// <summary>
    /// Charged in full at adoption, split between bank and cash by Adopt.
    /// </summary>
    public float Price;
    public bool Cat;
    /// <summary>A retired police dog.</summary>
    public bool K9;
}

/// <summary>One saved pet.</summary>
internal sealed class PetData
{
    /// <summary>
    /// Eight hex characters cut from a new GUID at adoption; Find looks pets up by it.
    /// </summary>
    public string Id { get; set; }
    public string Breed { get; set; }
    public string Name { get; set; }
    /// <summary>
    /// One of Routine, Roam or Follow, and used directly as an index into ModeNames, so it has to
    /// stay within 0 to 2.
    /// </summary>
    public int Mode { get; set; }
    /// <summary>
    /// A property code, counted by Adopt to spread pets at the same home and turned into a display
    /// name by PropName.
    /// </summary>
    public string Home { get; set; }
    /// <summary>
    /// Adopt sets X, Y and Z to the chosen spot, with Yaw starting at zero.
    /// </summary>
    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; }
    public float Yaw { get; set; }
}

internal static class Pets
{
    /// <summary>
    /// These values are indices into ModeNames and the cases ModeBlurb switches on, so all three
    /// must keep the same order.
    /// </summary>
    internal const int Routine = 0, Roam = 1, Follow = 2;
    internal const int MaxPets = 8;
    /// <summary>
    /// Used both as the stored data key and as the name of the root GameObject.
    /// </summary>
    private const string SaveKey = "MiviLio";

    internal static readonly string[] ModeNames = { "Routine", "Free roam", "Follow me" };

    /// <summary>The breeds Natasha offers: four dogs and three cats.</summary>
    internal static readonly Breed[] Breeds =
    {
        new Breed { Id = "dog_lab", Label = "White Lab", Model = "pet_dog_lab.glb", DefaultName = "Buddy", Price = 2500 },
        new Breed { Id = "dog_gsd", Label = "German Shepherd", Model = "pet_dog_gsd.glb", DefaultName = "Rex", Price = 3000 },
        new Breed { Id = "dog_samoyed", Label = "Samoyed", Model = "pet_dog_samoyed.glb", DefaultName = "Snowball", Price = 3500 },
        new Breed { Id = "dog_k9", Label = "Retired Police Dog", Model = "pet_dog_gsd.glb", DefaultName = "Ace", Price = 6000, K9 = true },
        new Breed { Id = "cat_black", Label = "Black Cat", Model = "pet_cat_black.glb", DefaultName = "Shadow", Price = 1200, Cat = true },
        new Breed { Id = "cat_white", Label = "White Cat", Model = "pet_cat_white.glb", DefaultName = "Luna", Price = 1200, Cat = true },
        new Breed { Id = "cat_orange", Label = "Orange Cat", Model = "pet_cat_orange.glb", DefaultName = "Ginger", Price = 1200, Cat = true },
    };

    /// <summary>
    /// Every pet is ticked, saved and listed in the order it sits in this list.
    /// </summary>
    internal static readonly System.Collections.Generic.List<Pet> All = new();
    private static bool _loaded;
    private static GameObject _root;
    /// <summary>
    /// The pet the open menu belongs to; Update closes the menu if this pet has left All.
    /// </summary>
    private static Pet _menuFor;
    private static bool _menuOpen;
    /// <summary>
    /// Rebuilt on every Update and shown by Gui only while the menu is closed.
    /// </summary>
    private static string _hint;

    internal static Breed BreedOf(string id)
    {
        // Linear scan; an unknown or null id returns the first breed rather than null, so callers
        // never check for null.
        foreach (var b in Breeds) if (b.Id == id) return b;
        return Breeds[0];
    }

    /// <summary>A save is loaded: start fresh and bring the saved pets back.</summary>
    public static void Loaded()
    {
        // Reset runs first so a second load leaves nothing of the previous save behind; because
        // Reset clears _loaded, the flag is set only afterwards.
        Reset();
        _loaded = true;
        _root = new GameObject(SaveKey);
        // Keeps the root across scene loads until Reset destroys it.
        Object.DontDestroyOnLoad(_root);
        var json = ElleFen.FortifyApi.GetData(SaveKey);
        // No stored data means the save simply starts with no pets.
        if (string.IsNullOrEmpty(json)) return;
        try
        {
            var list = System.Text.Json.JsonSerializer.Deserialize<System.Collections.Generic.List<PetData>>(json);
            // The JSON text "null" deserializes to a null list.
            if (list == null) return;
            // If deserializing or spawning throws partway, the pets spawned so far stay in All and
            // only a warning is logged.
            foreach (var d in list) Spawn(d);
            PetsCore.Log.Msg($"Natasha's Pets: {All.Count} pet(s) back home.");
        }
        catch (System.Exception e) { PetsCore.Log.Warning("Natasha's Pets: couldn't read your pets (" + e.Message + ")."); }
    }

    /// <summary>Save the list.</summary>
    public static void Saving()
    {
        // Without this check, a save made before loading or after Reset would write an empty list
        // over the stored pets.
        if (!_loaded) return;
        var list = new System.Collections.Generic.List<PetData>();
        // Each pet's own Data object is what gets serialized.
        foreach (var p in All) list.Add(p.Data);
        ElleFen.FortifyApi.SetData(SaveKey, System.Text.Json.JsonSerializer.Serialize(list));
    }

    /// <summary>Out of the world: close the menu and tear every pet down.</summary>
    public static void Reset()
    {
        // The menu is closed before the pets are destroyed, so _menuFor cannot outlive its pet.
        CloseMenu();
        foreach (var p in All) p.Destroy();
        All.Clear();
        if (_root != null) Object.Destroy(_root);
        // Nulling the root makes Adopt refuse until Loaded builds a new one.
        _root = null;
        _loaded = false;
    }

    private static Pet Spawn(PetData d)
    {
        // Requires _root; called before Loaded, _root.transform throws.
        var p = new Pet(d, _root.transform);
        All.Add(p);
        return p;
    }

    // =====================================================================
    // The shop counter: adoption, and choosing what a pet does
    // =====================================================================

    internal static Il2CppScheduleOne.PlayerScripts.Player Me => Il2CppScheduleOne.PlayerScripts.Player.Local;
    /// <summary>
    /// With no local player this falls back to the world origin, and distances are measured from
    /// there.
    /// </summary>
    internal static Vector3 MePos => Me == null ? Vector3.zero : Me.transform.position;

    /// <summary>The property you own nearest you. Null if you own nothing.</summary>
    internal static Il2CppScheduleOne.Property.Property NearestOwned(out float dist)
    {
        // Distances go to HomeSpot rather than the property transform; an exception keeps whatever
        // was best so far, or null with dist left at float.MaxValue.
        Il2CppScheduleOne.Property.Property best = null;
        dist = float.MaxValue;
        try
        {
            var owned = Il2CppScheduleOne.Property.Property.OwnedProperties;
            var me = MePos;
            for (int i = 0; owned != null && i < owned.Count; i++)
            {
                var pr = owned[i];
                if (pr == null) continue;
                var pos = HomeSpot(pr);
                float d = Vector3.Distance(me, pos);
                if (d < dist) { dist = d; best = pr; }
            }
        }
        catch { }
        return best;
    }

    /// <summary>Where a pet waits: the interior spawn point, else the spawn point, else
    /// the property itself.</summary>
    internal static Vector3 HomeSpot(Il2CppScheduleOne.Property.Property pr)
    {
        // Takes the first non-null of interior spawn, spawn point and transform; any exception
        // falls back to the transform.
        try { return (pr.InteriorSpawnPoint != null ? pr.InteriorSpawnPoint
                  : pr.SpawnPoint != null ? pr.SpawnPoint : pr.transform).position; }
        catch { return pr.transform.position; }
    }

    internal static string PropName(string code)
    {
        try
        {
            // Searches every property, owned or not, by code; an unknown code returns the code
            // itself and a null code returns "your place".
            var props = Il2CppScheduleOne.Property.Property.Properties;
            for (int i = 0; props != null && i < props.Count; i++)
                if (props[i] != null && props[i].PropertyCode == code) return props[i].PropertyName;
        }
        catch { }
        return code ?? "your place";
    }

    /// <summary>Bank first, then your hand.</summary>
    internal static float Bank { get { try { return S1API.Money.Money.GetOnlineBalance(); } catch { return 0f; } } }
    /// <summary>
    /// Both balances read as zero on any failure, so Adopt treats a failed read as having no money.
    /// </summary>
    internal static float Cash { get { try { return S1API.Money.Money.GetCashBalance(); } catch { return 0f; } } }

    /// <summary>Adopt a pet. The pet only lands once the money did, at the property you
    /// own nearest you.</summary>
    internal static string Adopt(Breed b)
    {
        // Checks run in this order (loaded, cap, home, funds), and no money moves until all of
        // them pass.
        if (!_loaded || _root == null) return "Load a save first.";
        if (All.Count >= MaxPets) return "You have " + MaxPets + " pets already. That's Natasha's limit.";

        var home = NearestOwned(out _);
        if (home == null) return "You need a property first. Natasha brings your pet and its bowls to the place you own nearest you.";

        float bank = Bank, cash = Cash;
        // For example, a 3000 Shepherd with 1000 in the bank and 2500 in cash passes, since 3500
        // is at least 3000.
        if (bank + cash < b.Price) return $"{b.Label}: ${b.Price:N0}. You have ${(bank + cash):N0}.";

        // Bank first; whatever's left comes out of your hand.
        try
        {
            if (bank >= b.Price) S1API.Money.Money.CreateOnlineTransaction("Natasha's Pets", -b.Price, 1f, "Adopted a " + b.Label);
            else
            {
                // In that example the bank pays 1000 here and the next line takes the remaining
                // 2000 from cash.
                if (bank > 0f) S1API.Money.Money.CreateOnlineTransaction("Natasha's Pets", -bank, 1f, "Adopted a " + b.Label);
                S1API.Money.Money.ChangeCashBalance(-(b.Price - bank), true, true);
            }
        }
        catch (System.Exception e) { return "The payment didn't go through (" + e.Message + ")."; }

        // At home; if you're already near it, the pet appears in front of you instead.
        var spot = HomeSpot(home);
        // Within 30 units of home the pet appears 2 units ahead along the camera's forward with
        // its tilt flattened out.
        if (Vector3.Distance(MePos, spot) < 30f)
        {
            var cam = Camera.main != null ? Camera.main.transform : null;
            var fwd = cam != null ? Vector3.ProjectOnPlane(cam.forward, Vector3.up).normalized : Vector3.forward;
            spot = MePos + fwd * 2f;
        }
        // Further pets at the same home are fanned around it, never on top of each other.
        int kin = 0;
        foreach (var p in All) if (p.Data.Home == home.PropertyCode) kin++;
        // Each earlier pet at this home turns the offset by 60 degrees; for the third pet kin is
        // 2, so it sits 2.6 units out at 120 degrees.
        if (kin > 0) spot += Quaternion.Euler(0f, kin * 60f, 0f) * Vector3.forward * 2.6f;
        // Snaps to the navmesh within 4 units; if nothing is found, the unsnapped spot is kept.
        if (UnityEngine.AI.NavMesh.SamplePosition(spot, out var snap, 4f, UnityEngine.AI.NavMesh.AllAreas)) spot = snap.position;

        var d = new PetData {
            Id = System.Guid.NewGuid().ToString("N").Substring(0, 8),
            Breed = b.Id, Name = UniqueName(b.DefaultName), Mode = Routine,
            Home = home.PropertyCode, X = spot.x, Y = spot.y, Z = spot.z, Yaw = 0f,
        };
        Spawn(d);

        string at = home.PropertyName;
        ElleFen.FortifyApi.Notify("Natasha's Pets", $"{d.Name} the {b.Label} is waiting at {at}, with food and water bowls, a bed and a toy.");
        PetsCore.Log.Msg($"Natasha's Pets: adopted {d.Name} the {b.Label} for ${b.Price:N0}, home at {at}.");
        return $"{d.Name} the {b.Label} is yours. Natasha dropped them off at {at}.";
    }

    /// <summary>No two pets share a name, so a second Shadow becomes Shadow 2.</summary>
    private static string UniqueName(string n)
    {
        // For example, with Shadow and Shadow 2 taken, the loop tries Shadow, then Shadow 2, then
        // returns Shadow 3.
        var result = n;
        int k = 2;
        bool taken;
        do
        {
            taken = false;
            foreach (var p in All) if (p.Data.Name == result) { taken = true; break; }
            if (taken) result = n + " " + k++;
        } while (taken);
        return result;
    }

    internal static void SetMode(Pet p, int mode)
    {
        // The mode is stored before the pet is told, so ModeChanged sees the new value; the range
        // is not checked here.
        p.Data.Mode = mode;
        p.ModeChanged();
    }

    // =====================================================================
    // Updates and prompts
    // =====================================================================

    internal static void Update()
    {
        if (!_loaded) return;
        _hint = null;
        if (Me == null) return;

        Pet near = null;
        // Only pets within 3 units qualify, and each closer match lowers this limit, so the
        // nearest one wins.
        float best = 3f;
        var cam = Camera.main != null ? Camera.main.transform : null;
        foreach (var p in All)
        {
            p.Tick();
            if (cam == null || p.Root == null) continue;
            // Aim at the pet's middle, not on top of it, and only within a cone - a
            // straight ahead away from it must neither show a prompt nor steal one from
            // a pet you're actually looking at.
            var w = (p.Root.position + Vector3.up * p.Height * 0.6f) - cam.position;
            // The aim point is 60 percent of the pet's height above its root.
            float d = w.magnitude;
            // Rejects targets past the current best, closer than 0.2 units, or more than 22
            // degrees off the camera's forward.
            if (d > best || d < 0.2f || Vector3.Angle(cam.forward, w) > 22f) continue;
            best = d;
            near = p;
        }

        // While the menu is open pets still tick, but no prompt is built and the use key is
        // ignored.
        if (_menuOpen)
        {
            if (_menuFor == null || !All.Contains(_menuFor) || Input.GetKeyDown(KeyCode.Escape))
                CloseMenu();
            return;
        }
        if (near != null)
        {
            // ModeNames is indexed by Mode, so a saved out-of-range mode throws here.
            _hint = $"[{ElleFen.FortifyApi.UseKey}] {near.Data.Name} ({ModeNames[near.Data.Mode]})";
            if (ElleFen.FortifyApi.KeyDown(ElleFen.FortifyApi.UseKey)) OpenMenu(near);
        }
    }

    /// <summary>
    /// Unscaled time, so the click delay still counts when the game's time scale is changed.
    /// </summary>
    private static float _menuOpenedAt;

    private static void OpenMenu(Pet p)
    {
        _menuFor = p;
        _menuOpen = true;
        _menuOpenedAt = Time.unscaledTime;
        ElleFen.FortifyApi.OpenMenu("MiviLioMenu");
        p.Greet();
    }

    internal static void CloseMenu()
    {
        // The guard lets Reset call this freely; the API's CloseMenu runs only when the menu is
        // actually open.
        if (!_menuOpen) return;
        _menuOpen = false;
        _menuFor = null;
        ElleFen.FortifyApi.CloseMenu("MiviLioMenu");
    }

    public static string DevFloat(float up)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var p in All)
        {
            // Errors from lifting are swallowed so every pet is still described.
            try { p.DevLift(up); } catch { }
            sb.Append(p.Describe()).Append(" | ");
        }
        return sb.ToString();
    }

    public static string DevCall()
    {
        var sb = new System.Text.StringBuilder("me " + MePos + " | ");
        // A failed call appends the exception message just before that pet's description.
        foreach (var p in All) { try { p.ComeTo(); } catch (System.Exception e) { sb.Append(e.Message); } sb.Append(p.Describe()).Append(" | "); }
        return sb.ToString();
    }

    public static string DevList() // just where everything is - no movement
    {
        var sb = new System.Text.StringBuilder("me " + MePos + " | ");
        foreach (var p in All) sb.Append(p.Describe()).Append(" | ");
        return sb.ToString();
    }

    // =====================================================================
    // Display menu
    // =====================================================================

    internal static void Gui()
    {
        if (!_loaded) return;

        // Menu closed: only the prompt.
        if (!_menuOpen) { if (_hint != null) ElleFen.FortifyApi.Hint(_hint); return; }

        var p = _menuFor;
        if (p == null) return;

        // At 1080 pixels tall the scale is 1; at 720 it clamps to 0.9 and at 2160 to 2.
        float s = Mathf.Clamp(Screen.height / 1080f, 0.9f, 2f);
        float w = 380f * s, h = 450f * s;
        // Centres the panel on screen.
        var r = new Rect(Screen.width * 0.5f - w * 0.5f, Screen.height * 0.5f - h * 0.5f, w, h);

        ElleFen.FortifyApi.UiFill(r, new Color(0.07f, 0.08f, 0.09f, 0.94f));
        ElleFen.FortifyApi.UiFrame(r, new Color(0.95f, 0.62f, 0.75f), 2f);

        var breed = BreedOf(p.Data.Breed);
        ElleFen.FortifyApi.UiText(new Rect(r.x, r.y + 10f * s, w, 34f * s), p.Data.Name,
            Mathf.RoundToInt(24f * s), Color.white, TextAnchor.MiddleCenter, bold: true);
        ElleFen.FortifyApi.UiText(new Rect(r.x, r.y + 42f * s, w, 24f * s),
            breed.Label + " - lives at " + PropName(p.Data.Home),
            Mathf.RoundToInt(15f * s), new Color(0.8f, 0.85f, 0.9f), TextAnchor.MiddleCenter, bold: false);

        float y = r.y + 80f * s;
        float bw = w - 60f * s, bh = 40f * s;
        float bx = r.x + 30f * s;

        // The pointer left over from opening it presses Routine on the very next frame.
        bool click = Time.unscaledTime - _menuOpenedAt > 0.2f;
        for (int i = 0; i < 3; i++)
        {
            // Pressed highlights the current mode; presses within 0.2 seconds of opening are
            // ignored.
            if (ElleFen.FortifyApi.UiButton(new Rect(bx, y, bw, bh), ModeNames[i] + ModeBlurb(i),
                    enabled: true, pressed: p.Data.Mode == i, Mathf.RoundToInt(16f * s)) && click)
            { SetMode(p, i); CloseMenu(); return; }
            y += bh + 8f * s;
        }
        y += 6f * s;

        if (ElleFen.FortifyApi.UiButton(new Rect(bx, y, bw, bh), "Come to me", true, false, Mathf.RoundToInt(16f * s)) && click)
        { p.ComeTo(); CloseMenu(); return; }
        y += bh + 8f * s;
        if (ElleFen.FortifyApi.UiButton(new Rect(bx, y, bw, bh), "Pet " + p.Data.Name, true, false, Mathf.RoundToInt(16f * s)) && click)
        { p.BePetted(); CloseMenu(); return; }
        y += bh + 8f * s;
        if (ElleFen.FortifyApi.UiButton(new Rect(bx, y, bw, bh), "Move bowls and bed here", true, false, Mathf.RoundToInt(16f * s)) && click)
        { p.MoveStationToPlayer(); CloseMenu(); return; }
        y += bh + 8f * s;
        if (ElleFen.FortifyApi.UiButton(new Rect(bx, y, bw, bh), "Close", true, false, Mathf.RoundToInt(16f * s)) && click)
            CloseMenu();
    }

    private static string ModeBlurb(int i)
    {
        switch (i)
        {
            case Routine: return ": eat, drink, nap, play";
            case Roam: return ": wander, drop by";
            // Follow and any other value share this text.
            default: return ": stay with me";
        }
    }

    // =====================================================================
    // Developer console
    // =====================================================================

    internal static Pet Find(string id)
    {
        // Returns null when no pet has that id.
        foreach (var p in All) if (p.Data.Id == id) return p;
        return null;
    }

    /// <summary>Adopt with the price handed to you first - for testing the pet, not for play.</summary>
    public static string DevAdopt(string breed)
    {
        // An unknown breed id adopts the first breed, at that breed's price.
        var b = BreedOf(breed);
        // Hands over exactly the price, so Adopt's money check passes and the payment takes it
        // back. A refused adoption takes it back here.
        int had = All.Count;
        try { S1API.Money.Money.ChangeCashBalance(b.Price, false, false); } catch { }
        var said = Adopt(b);
        // An unchanged count means Adopt refused, so the handed-over price is taken back.
        if (All.Count == had) try { S1API.Money.Money.ChangeCashBalance(-b.Price, false, false); } catch { }
        return said;
    }

    public static string DevMode(int mode)
    {
        // Clamped so the ModeNames lookup and every pet's mode stay in range.
        mode = Mathf.Clamp(mode, Routine, Follow);
        foreach (var p in All) SetMode(p, mode);
        return "mode " + ModeNames[mode] + " for " + All.Count;
    }

    public static string DevState()
    {
        var sb = new System.Text.StringBuilder();
        foreach (var p in All) { sb.Append(p.Describe()).Append(" || "); }
        return sb.ToString();
    }
}
