/*
 * Defines the pet supplies (two beds, a bowl set, six toys and a cat tower), registers them as
 * placeable items, and answers the pet code's queries about which placed supplies are near a spot
 * and who owns which bed. Init runs Specs, which fills the id-to-Kind table as a side effect, so
 * every lookup here returns nothing useful until Init has run. Ownership lives in each placed
 * bed's Text, which holds the owning pet's id; Assign rewrites it and saves. Each model is built
 * from collider-less primitives plus one box collider, with named empty children ("Sleep", "Toy",
 * "Food", "Water") that Spot finds. The Dev methods build test layouts, trigger pet states and
 * take screenshots, each returning a short status string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using HarmonyLib;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.CharacterCreator;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.PlayerScripts;
using MelonLoader;
using MelonLoader.Utils;
using EvsaLin.WoodKit;
using UnityEngine;
using Placed = EvsaLin.WoodKit.Placement.Placed;

namespace MiviLio;

internal static class Supplies
{
    // Supplies work anywhere nearby: every pet within this of the bed, toy or bowls is eligible (no
    // claiming or assigning in the app).
    internal const float Reach = 40f;
    internal enum Kind { Bed, Bowls, Toy, Tower }
    /// <summary>
    /// Maps an item id to its Kind, matching ids regardless of case; ids missing from the table
    /// never count as supplies.
    /// </summary>
    private static readonly Dictionary<string, Kind> Kinds = new(StringComparer.OrdinalIgnoreCase);

    private static Material Mat(string key, UnityEngine.Color c, float metal = 0f, float smooth = 0.2f)
        => Models.Mat(key, c, metal, smooth);

    public static void Init(MelonMod mod)
    {
        Host.Init(mod, "MiviLioupplies", "Natasha's Pets", "nps_");
        Host.WhereToBuyNote = "Pet beds, bowls, toys and cat towers are at Dan's Hardware and Handy Hank's Hardware.";
        // Each spec is added to the catalog, and TryUse is hooked under that spec's id so looking
        // at a placed supply can produce a hint.
        foreach (var spec in Specs())
        {
            Catalog.Add(spec);
            Kit.Use[spec.Id] = TryUse;
        }
        Kit.DevGiveKey = KeyCode.P;
        // Set only after every spec is registered.
        Host.Ok = true;
    }

    public static void Update() => Host.Update();

    /// <summary>
    /// Building this list calls Spec once per item, and that call records the item's Kind; the
    /// model delegates are stored and run later, not here.
    /// </summary>
    private static List<ItemSpec> Specs() => new()
    {
        Spec("nps_dogbed", "Dog Bed", 120f, Kind.Bed, new UnityEngine.Color(0.55f, 0.15f, 0.15f), () => Bed("DogBed", 0.95f, new UnityEngine.Color(0.55f, 0.15f, 0.15f)),
            "A big round bolster bed for a dog. Give it to one of your pets in the Natasha's Pets app and that's where it sleeps."),
        Spec("nps_catbed", "Cat Bed", 80f, Kind.Bed, new UnityEngine.Color(0.55f, 0.35f, 0.6f), () => Bed("CatBed", 0.6f, new UnityEngine.Color(0.55f, 0.35f, 0.6f)),
            "A soft round bed for a cat (or a small dog). Give it to one of your pets in the Natasha's Pets app."),
        Spec("nps_bowls", "Food and Water Bowls", 40f, Kind.Bowls, new UnityEngine.Color(0.72f, 0.74f, 0.78f), Bowls,
            "Steel food and water bowls on a mat. Every pet nearby eats and drinks here."),
        Spec("nps_ball", "Tennis Ball", 10f, Kind.Toy, new UnityEngine.Color(0.8f, 0.9f, 0.15f), () => Ball("Ball", 0.075f, new UnityEngine.Color(0.8f, 0.9f, 0.15f)),
            "A fuzzy tennis ball. Any pet nearby can play with it."),
        Spec("nps_yarn", "Ball of Yarn", 10f, Kind.Toy, new UnityEngine.Color(0.95f, 0.45f, 0.65f), Yarn,
            "A pink ball of yarn with a loose end. Any pet nearby can play with it."),
        Spec("nps_bone", "Chew Bone", 15f, Kind.Toy, new UnityEngine.Color(0.93f, 0.9f, 0.82f), Bone,
            "A big white chew bone. Any pet nearby can play with it."),
        Spec("nps_rope", "Rope Toy", 15f, Kind.Toy, new UnityEngine.Color(0.2f, 0.4f, 0.8f), Rope,
            "A knotted tug rope in red, white and blue. Any pet nearby can play with it."),
        Spec("nps_mouse", "Toy Mouse", 8f, Kind.Toy, new UnityEngine.Color(0.55f, 0.55f, 0.58f), Mouse,
            "A little grey toy mouse with a long tail. Any pet nearby can play with it."),
        Spec("nps_scratch", "Scratching Post", 45f, Kind.Toy, new UnityEngine.Color(0.78f, 0.66f, 0.45f), ScratchPost,
            "A sisal scratching post with a dangling ball. Any pet nearby can play at it."),
        Spec("nps_cattower", "Cat Tower", 250f, Kind.Tower, new UnityEngine.Color(0.5f, 0.5f, 0.52f), CatTower,
            "A carpeted cat tower with a cubby, scratching posts and a lookout on top. Cats play on it, and a cat you give it to in the app naps up on the top."),
    };

    private static ItemSpec Spec(string id, string name, float price, Kind kind, UnityEngine.Color icon, Func<UnityEngine.GameObject> model, string desc)
    {
        Kinds[id] = kind;
        // Every supply sits on the ground, turns in 45° steps (eight facings) and stacks to 10.
        return new ItemSpec { Id = id, Name = name, Price = price, Kind = PlaceKind.Ground, RotateStep = 45f, IconColor = icon, BuildModel = model, Description = desc, StackLimit = 10 };
    }

    /// <summary>
    /// True only for a placed item with a spec and a live GameObject whose id was registered with
    /// exactly this Kind.
    /// </summary>
    internal static bool Is(Placed p, Kind k) => p?.Spec != null && p.Go != null && Kinds.TryGetValue(p.Spec.Id, out var kind) && kind == k;
    /// <summary>
    /// A cat tower counts as a bed here, so towers can be owned and are cleared by Assign like any
    /// bed.
    /// </summary>
    internal static bool IsBed(Placed p) => Is(p, Kind.Bed) || Is(p, Kind.Tower);

    /// <summary>
    /// Returns the first bed or tower whose Text equals the pet id, or null for a null or empty id
    /// or a pet without one.
    /// </summary>
    internal static Placed BedOf(string petId)
    {
        if (string.IsNullOrEmpty(petId)) return null;
        foreach (var p in Placement.All)
            if (IsBed(p) && p.Text == petId) return p;
        return null;
    }

    // The beds a pet can take: the supplies within reach of the given spot, closest first. Cats also
    // see cat towers.
    internal static List<Placed> BedsNear(Vector3 c, bool cat)
    {
        var list = new List<Placed>();
        // Dog and cat beds always qualify; towers only when cat is true; distance is measured from
        // each item's root position.
        foreach (var p in Placement.All)
            if ((Is(p, Kind.Bed) || (cat && Is(p, Kind.Tower))) && Vector3.Distance(p.Go.transform.position, c) <= Reach)
                list.Add(p);
        // Closest first, so callers taking the first match pick the nearest bed.
        list.Sort((a, b) => Vector3.Distance(a.Go.transform.position, c).CompareTo(Vector3.Distance(b.Go.transform.position, c)));
        return list;
    }

    // Nearest set of food and water bowls within reach, or null.

    internal static Placed NearestBowls(Vector3 c)
    {
        Placed best = null;
        // Starting bestD at Reach means only bowls strictly closer than Reach are found; with
        // none, best stays null.
        float bestD = Reach;
        foreach (var p in Placement.All)
            if (Is(p, Kind.Bowls))
            {
                float d = Vector3.Distance(p.Go.transform.position, c);
                if (d < bestD) { bestD = d; best = p; }
            }
        return best;
    }


    /// <summary>
    /// Unlike BedsNear the result is not sorted, so toys come back in the order Placement.All gives
    /// them.
    /// </summary>
    internal static List<Placed> ToysNear(Vector3 c, bool cat)
    {
        var list = new List<Placed>();
        foreach (var p in Placement.All)
            if ((Is(p, Kind.Toy) || (cat && Is(p, Kind.Tower))) && Vector3.Distance(p.Go.transform.position, c) <= Reach)
                list.Add(p);
        return list;
    }

    // Points the pet at supplies: a bed becomes exclusively some pet's spot, which leaves whatever
    // spot it was holding, so each spot serves one pet.
    internal static void Assign(Pet pet, Placed bed)
    {
        // Frees every bed or tower this pet holds, so the pet ends up owning at most one.
        foreach (var p in Placement.All)
            if (IsBed(p) && p.Text == pet.Data.Id) p.Text = null;
        // Overwriting Text takes the bed from any pet that held it; a null bed leaves the pet with
        // none.
        if (bed != null) bed.Text = pet.Data.Id;
        // A failing save is ignored, so the change stays in memory for this session either way.
        try { Placement.Save(); } catch { }
    }

    /// <summary>
    /// Numbers a bed by its rank among beds of the same id near home, closest first; a null bed is
    /// the starter bed.
    /// </summary>
    internal static string BedName(Placed bed, Vector3 home, bool cat)
    {
        if (bed == null) return "Starter bed";
        // Always passes true so towers are listed too; only same-id items are counted below.
        var near = BedsNear(home, true);
        int n = 0;
        foreach (var b in near)
        {
            // Example: three dog beds near home with the given one second closest gives n = 2 and
            // "Dog Bed 2"; the first of two gives "Dog Bed 1".
            if (b.Spec.Id != bed.Spec.Id) continue;
            n++;
            // If the bed is outside the list, n ends as the count of all same-id beds nearby.
            if (ReferenceEquals(b, bed)) break;
        }
        // Name only numbers its own kind, so a lone cat tower reads as itself and not "Cat Tower 3".
        if (n <= 1 && CountOf(near, bed.Spec.Id) <= 1) return bed.Spec.Name;
        return $"{bed.Spec.Name} {n}";
    }

    /// <summary>
    /// Counts entries in the list with this spec id.
    /// </summary>
    private static int CountOf(List<Placed> l, string id)
    {
        int c = 0;
        foreach (var p in l) if (p.Spec.Id == id) c++;
        return c;
    }

    internal static string OwnerName(Placed bed)
    {
        // An unowned bed, or an owner id that matches no current pet, yields null.
        if (bed == null || string.IsNullOrEmpty(bed.Text)) return null;
        foreach (var p in Pets.All) if (p.Data.Id == bed.Text) return p.Data.Name;
        return null;
    }

    /// <summary>
    /// Returns the named child spot, or the item's root when the model has no such child, so
    /// callers get a usable point unless the item itself is gone.
    /// </summary>
    internal static Transform Spot(Placed p, string name)
    {
        if (p?.Go == null) return null;
        var t = FindDeep(p.Go.transform, name);
        return t != null ? t : p.Go.transform;
    }

    /// <summary>
    /// Depth-first search that checks the node before its children and returns the first match,
    /// including the starting transform itself.
    /// </summary>
    private static Transform FindDeep(Transform t, string name)
    {
        if (t.name == name) return t;
        for (int i = 0; i < t.childCount; i++)
        {
            var f = FindDeep(t.GetChild(i), name);
            if (f != null) return f;
        }
        return null;
    }

    private static bool TryUse(Placed p, RaycastHit hit, out string hint)
    {
        hint = null;
        if (p?.Spec == null) return false;
        // Beds and towers always give a hint with the owner's name or a prompt to assign it; every
        // other supply returns false with no hint.
        if (IsBed(p))
        {
            var who = OwnerName(p);
            hint = who != null ? $"{p.Spec.Name}: {who}'s bed    [Hold Right Click] Pick up" : $"{p.Spec.Name}: give it to a pet in the Natasha's Pets app    [Hold Right Click] Pick up";
            return true;
        }
        return false;
    }

    // ---- models -----------------------------------------------------------------------------

    private static GameObject Root(string name)
    {
        // Every model root is parented under Models.Root without keeping world position.
        var root = new GameObject("NPS_" + name);
        root.transform.SetParent(Models.Root, false);
        return root;
    }

    /// <summary>
    /// Builds one visual primitive with local position, rotation and scale; its own collider is
    /// removed, so each model's only collision is the box added by Box.
    /// </summary>
    private static GameObject Part(Transform parent, PrimitiveType type, Material m, Vector3 pos, Vector3 scale, Vector3 euler = default)
    {
        var g = GameObject.CreatePrimitive(type);
        UnityEngine.Object.Destroy(g.GetComponent<Collider>());
        g.transform.SetParent(parent, false);
        g.transform.localPosition = pos;
        g.transform.localRotation = UnityEngine.Quaternion.Euler(euler);
        g.transform.localScale = scale;
        g.GetComponent<Renderer>().sharedMaterial = m;
        return g;
    }

    /// <summary>
    /// Adds a named, empty marker transform; the pet code reaches these by name through Spot.
    /// </summary>
    private static Transform Empty(Transform parent, string name, Vector3 pos)
    {
        var t = new GameObject(name).transform;
        t.SetParent(parent, false);
        t.localPosition = pos;
        return t;
    }

    /// <summary>
    /// Adds the single box collider that covers the whole model, in the root's local space.
    /// </summary>
    private static void Box(GameObject go, Vector3 c, Vector3 s)
    {
        var box = go.AddComponent<BoxCollider>();
        box.center = c;
        box.size = s;
    }

    /// <summary>
    /// Unity's cylinder is 1 wide and 2 tall, so a y scale of 0.09 makes the rim 0.18 tall,
    /// spanning 0 to 0.18 around its 0.09 centre.
    /// </summary>
    private static GameObject Bed(string name, float dia, UnityEngine.Color c)
    {
        var root = Root(name);
        var heavy = Mat("nps_bed_" + name, c, 0f, 0.08f);
        var cushion = Mat("nps_cushion", new UnityEngine.Color(0.88f, 0.83f, 0.74f), 0f, 0.05f);
        Part(root.transform, PrimitiveType.Cylinder, heavy, new Vector3(0, 0.09f, 0), new Vector3(dia, 0.09f, dia));            // bolster rim
        // The cushion is 76% of the rim's width and spans 0.035 to 0.185 in height, so it rises
        // just above the rim.
        Part(root.transform, PrimitiveType.Cylinder, cushion, new Vector3(0, 0.11f, 0), new Vector3(dia * 0.76f, 0.075f, dia * 0.76f)); // cushion
        Part(root.transform, PrimitiveType.Sphere, heavy, new Vector3(0, 0.16f, dia * 0.42f), new Vector3(dia * 0.7f, 0.12f, 0.14f)); // bolster end
        // At 0.19 this sits just above the cushion's top at 0.185.
        Empty(root.transform, "Sleep", new Vector3(0, 0.19f, 0)); // where the pet lies: on top of the cushion
        // The collider matches the rim, a diameter of dia and 0 to 0.18 high.
        Box(root, new Vector3(0, 0.09f, 0), new Vector3(dia, 0.18f, dia));
        return root;
    }

    private static GameObject Bowls()
    {
        var root = Root("Bowls");
        var steel = Mat("nps_steel", new UnityEngine.Color(0.72f, 0.74f, 0.78f), 0.8f, 0.6f);
        var food = Mat("nps_kibble", new UnityEngine.Color(0.45f, 0.27f, 0.12f), 0f, 0.1f);
        var water = Mat("nps_water", new UnityEngine.Color(0.35f, 0.6f, 0.85f), 0, 0.95f);
        var mat = Mat("nps_mat", new UnityEngine.Color(0.2f, 0.45f, 0.6f), 0f, 0.1f);
        // A flat mat, 0.62 by 0.32 and 0.01 thick, lying on the floor.
        Part(root.transform, PrimitiveType.Cube, mat, new Vector3(0, 0.005f, 0), new Vector3(0.62f, 0.01f, 0.32f));
        // Each bowl hangs under a marker named "Food" or "Water", 0.15 either side of centre, so
        // pets can be sent to either bowl.
        foreach (var (name, x, fill) in new[] { ("Food", -0.15f, food), ("Water", 0.15f, water) })
        {
            var t = Empty(root.transform, name, new Vector3(x, 0, 0));
            // A bowl 0.06 tall centred at 0.04 spans 0.01 to 0.07, resting on the mat.
            Part(t, PrimitiveType.Cylinder, steel, new Vector3(0, 0.04f, 0), new Vector3(0.22f, 0.03f, 0.22f)); // bowl
            // The 0.012-thick fill spans 0.06 to 0.072 and pokes just above the rim.
            Part(t, PrimitiveType.Cylinder, fill, new Vector3(0, 0.066f, 0), new Vector3(0.18f, 0.006f, 0.18f)); // the fill
        }
        Box(root, new Vector3(0, 0.04f, 0), new Vector3(0.62f, 0.08f, 0.32f));
        return root;
    }

    // The toys: each has a Toy spot the pets play at.
    private static GameObject Ball(string name, float d, UnityEngine.Color c)
    {
        var root = Root(name);
        // Lifting the sphere by half its diameter sets it on the floor; the tennis ball's 0.075
        // puts its centre at 0.0375.
        Part(Empty(root.transform, "Toy", Vector3.zero), PrimitiveType.Sphere, Mat("nps_" + name, c, 0, 0.15f), new Vector3(0, d / 2, 0), Vector3.one * d);
        // The collider is a fixed 0.2 by 0.16 by 0.2 box for any diameter.
        Box(root, new Vector3(0, 0.08f, 0), new Vector3(0.2f, 0.16f, 0.2f));
        return root;
    }

    private static GameObject Yarn()
    {
        // A 0.1 ball with its "Toy" marker, plus one loose strand added below.
        var root = Ball("Yarn", 0.1f, new UnityEngine.Color(0.95f, 0.45f, 0.65f));
        // Direct child lookup; Ball created the "Toy" marker at the root's first level.
        var toy = root.transform.Find("Toy");
        // A thin cylinder 0.12 long, tipped onto its side and turned 20°, lying at the ball's base
        // as the loose end.
        Part(toy, PrimitiveType.Cylinder, Mat("nps_Yarn", new UnityEngine.Color(0.95f, 0.45f, 0.65f), 0, 0.2f), new Vector3(0.09f, 0.006f, 0.02f), new Vector3(0.012f, 0.06f, 0.012f), new Vector3(0f, 20f, 90f));
        return root;
    }

    private static GameObject Bone()
    {
        var root = Root("Bone");
        var toy = Empty(root.transform, "Toy", Vector3.zero);
        var m = Mat("nps_bone", new UnityEngine.Color(0.93f, 0.9f, 0.82f), 0, 0.3f);
        // Turning 90° on z lays the shaft along x; a y scale of 0.1 makes it 0.2 long, from -0.1
        // to 0.1.
        Part(toy, PrimitiveType.Cylinder, m, new Vector3(0, 0.035f, 0), new Vector3(0.05f, 0.1f, 0.05f), new Vector3(0, 0, 90)); // shaft
        // Two knobs at each end, at x ±0.11 and z ±0.025, four in all.
        foreach (var x in new[] { -0.11f, 0.11f })                                                                              // knobs
            foreach (var z in new[] { -0.025f, 0.025f })
                Part(toy, PrimitiveType.Sphere, m, new Vector3(x, 0.035f, z), Vector3.one * 0.065f);
        Box(root, new Vector3(0, 0.04f, 0), new Vector3(0.3f, 0.08f, 0.12f));
        return root;
    }

    private static GameObject Rope()
    {
        var root = Root("Rope");
        var toy = Empty(root.transform, "Toy", Vector3.zero);
        var colors = new[] { new UnityEngine.Color(0.75f, 0.12f, 0.1f), new UnityEngine.Color(0.92f, 0.92f, 0.9f), new UnityEngine.Color(0.2f, 0.4f, 0.8f) };
        // Segment centres run from -0.125 to 0.125 in steps of 0.05, and the colour and material
        // key cycle every three segments.
        for (int i = 0; i < 6; i++) // a twisted rope laid along the floor
            Part(toy, PrimitiveType.Cylinder, Mat("nps_rope" + (i % 3), colors[i % 3], 0, 0.05f), new Vector3(-0.125f + i * 0.05f, 0.025f, 0), new Vector3(0.04f, 0.025f, 0.04f), new Vector3(0, 0, 90));
        // The end knots at x ±0.17 use the same white colour and material key as segments 1 and 4.
        foreach (var x in new[] { -0.17f, 0.17f })                                              // knots
            Part(toy, PrimitiveType.Sphere, Mat("nps_rope1", colors[1], 0, 0.05f), new Vector3(x, 0.03f, 0), Vector3.one * 0.065f);
        Box(root, new Vector3(0, 0.04f, 0), new Vector3(0.42f, 0.08f, 0.1f));
        return root;
    }

    private static GameObject Mouse()
    {
        var root = Root("Mouse");
        var toy = Empty(root.transform, "Toy", Vector3.zero);
        var body = Mat("nps_mouse", new UnityEngine.Color(0.55f, 0.55f, 0.58f), 0f, 0.1f);
        var pink = Mat("nps_mousepink", new UnityEngine.Color(0.95f, 0.6f, 0.7f), 0f, 0.2f);
        Part(toy, PrimitiveType.Sphere, body, new Vector3(0, 0.025f, 0), new Vector3(0.05f, 0.045f, 0.09f));   // body
        Part(toy, PrimitiveType.Sphere, pink, new Vector3(0.015f, 0.05f, 0.03f), Vector3.one * 0.02f);          // ears
        Part(toy, PrimitiveType.Sphere, pink, new Vector3(-0.015f, 0.05f, 0.03f), Vector3.one * 0.02f);
        // Turning 90° on x lays the tail along z, trailing behind the body toward -z.
        Part(toy, PrimitiveType.Cylinder, pink, new Vector3(0, 0.008f, -0.09f), new Vector3(0.006f, 0.05f, 0.006f), new Vector3(90, 0, 0)); // tail
        Box(root, new Vector3(0, 0.04f, 0), new Vector3(0.12f, 0.08f, 0.22f));
        return root;
    }

    /// <summary>
    /// Each access calls Mat with the same key and colour rather than holding a field.
    /// </summary>
    private static Material Carpet => Mat("nps_carpet", new UnityEngine.Color(0.5f, 0.5f, 0.52f), 0f, 0.02f);
    private static Material Sisal => Mat("nps_sisal", new UnityEngine.Color(0.78f, 0.66f, 0.45f), 0f, 0.05f);

    private static GameObject ScratchPost()
    {
        var root = Root("ScratchPost");
        Part(root.transform, PrimitiveType.Cube, Carpet, new Vector3(0, 0.025f, 0), new Vector3(0.42f, 0.05f, 0.42f));        // base
        // The post spans 0.05 to 0.67, from the top of the base to the bottom of the top pad.
        Part(root.transform, PrimitiveType.Cylinder, Sisal, new Vector3(0, 0.36f, 0), new Vector3(0.11f, 0.31f, 0.11f));       // post
        Part(root.transform, PrimitiveType.Cube, Carpet, new Vector3(0, 0.69f, 0), new Vector3(0.3f, 0.04f, 0.3f));            // top pad
        // The ball hangs at the marker's origin, with the string rising 0.22 above it toward the
        // pad.
        var toy = Empty(root.transform, "Toy", new Vector3(0.12f, 0.45f, 0f));                                                 // a ball on a piece of string
        Part(toy, PrimitiveType.Cylinder, Mat("nps_string", new UnityEngine.Color(0.9f, 0.9f, 0.88f), 0f, 0.2f), new Vector3(0, 0.11f, 0), new Vector3(0.004f, 0.11f, 0.004f));
        Part(toy, PrimitiveType.Sphere, Mat("nps_pomred", new UnityEngine.Color(0.85f, 0.15f, 0.2f), 0f, 0.1f), Vector3.zero, Vector3.one * 0.05f);
        Box(root, new Vector3(0, 0.36f, 0), new Vector3(0.42f, 0.72f, 0.42f));
        return root;
    }

    private static GameObject CatTower()
    {
        var root = Root("CatTower");
        var t = root.transform;
        var darkCarpet = Mat("nps_carpetdark", new UnityEngine.Color(0.32f, 0.32f, 0.34f), 0f, 0.02f);
        Part(t, PrimitiveType.Cube, Carpet, new Vector3(0, 0.03f, 0), new Vector3(0.7f, 0.06f, 0.6f));                        // base
        // The cubby is centred 0.15 left of the base's centre; its walls are placed relative to
        // gx.
        float gx = -0.15f;                                                                                                     // the cubby
        Part(t, PrimitiveType.Cube, Carpet, new Vector3(gx - 0.18f, 0.24f, 0), new Vector3(0.03f, 0.36f, 0.42f));             // left side
        Part(t, PrimitiveType.Cube, Carpet, new Vector3(gx + 0.18f, 0.24f, 0), new Vector3(0.03f, 0.36f, 0.42f));             // right side
        Part(t, PrimitiveType.Cube, Carpet, new Vector3(gx, 0.24f, 0.2f), new Vector3(0.39f, 0.36f, 0.03f));                  // back wall
        Part(t, PrimitiveType.Cube, Carpet, new Vector3(gx, 0.435f, 0), new Vector3(0.39f, 0.03f, 0.42f));                    // roof
        Part(t, PrimitiveType.Cube, darkCarpet, new Vector3(gx, 0.065f, -0.005f), new Vector3(0.33f, 0.01f, 0.38f));         // floor inside
        Part(t, PrimitiveType.Cylinder, Sisal, new Vector3(0.22f, 0.42f, 0.1f), new Vector3(0.1f, 0.36f, 0.1f));              // tall post
        Part(t, PrimitiveType.Cylinder, Sisal, new Vector3(-0.15f, 0.62f, 0f), new Vector3(0.09f, 0.18f, 0.09f));             // stub post on the cubby roof
        Part(t, PrimitiveType.Cube, Carpet, new Vector3(0.12f, 0.8f, 0.05f), new Vector3(0.42f, 0.04f, 0.4f));                // middle platform
        Part(t, PrimitiveType.Cylinder, Sisal, new Vector3(0, 1.0f, 0.05f), new Vector3(0.09f, 0.2f, 0.09f));                 // top post
        Part(t, PrimitiveType.Cylinder, Carpet, new Vector3(0, 1.2f, 0.05f), new Vector3(0.48f, 0.025f, 0.48f));              // the top perch
        Part(t, PrimitiveType.Cylinder, darkCarpet, new Vector3(0, 1.235f, 0.05f), new Vector3(0.38f, 0.012f, 0.38f));        // hole in the top perch
        // The perch top is at 1.225 and the dark disc reaches 1.247, so 1.25 rests just above
        // both.
        Empty(t, "Sleep", new Vector3(0, 1.25f, 0.05f));                                                                       // where a cat naps: inside the hole
        var toy = Empty(t, "Toy", new Vector3(0.3f, 0.55f, -0.12f));                                                           // a ball on a string, hung off the side
        Part(toy, PrimitiveType.Cylinder, Mat("nps_string", new UnityEngine.Color(0.9f, 0.9f, 0.88f), 0f, 0.2f), new Vector3(0, 0.11f, 0), new Vector3(0.004f, 0.11f, 0.004f));
        Part(toy, PrimitiveType.Sphere, Mat("nps_pomblue", new UnityEngine.Color(0.2f, 0.5f, 0.9f), 0f, 0.1f), Vector3.zero, Vector3.one * 0.055f);
        // One collider 1.26 tall from the floor up, covering the whole tower, the perch included.
        Box(root, new Vector3(0, 0.63f, 0), new Vector3(0.7f, 1.26f, 0.6f));
        return root;
    }

    // ---- dev: a fixed test layout (beds, bowls and toys laid out together), a repeatable way to look at them all at once

    public static string DevLayout() // all 10 supply types laid out in two rows in front of the player
    {
        // Returns early with a message when there is no local player.
        var player = Pets.Me;
        if (player == null) return "no player";
        // Flattening the facing keeps the layout level when the player looks up or down.
        var fwd = player.transform.forward; fwd.y = 0; fwd.Normalize();
        // In Unity, up crossed with forward gives the player's right.
        var right = Vector3.Cross(Vector3.up, fwd);
        var rot = Quaternion.LookRotation(fwd);
        // Ten ids in two rows of five; missing specs or templates are skipped, not placed.
        var ids = new[] { "nps_dogbed", "nps_catbed", "nps_cattower", "nps_bowls", "nps_ball", "nps_yarn", "nps_bone", "nps_rope", "nps_mouse", "nps_scratch" };
        int placed = 0;
        for (int i = 0; i < ids.Length; i++)
        {
            var spec = Catalog.Get(ids[i]);
            if (spec?.Template == null) continue;
            // Example: i = 7 gives row 1 and col 2, so 4.4 ahead of the player and centred
            // sideways.
            int row = i / 5, col = i % 5;
            // Rows sit 3 and 4.4 ahead; columns are 1.1 apart, centred on the player.
            var pos = player.transform.position + fwd * (3f + row * 1.4f) + right * ((col - 2) * 1.1f);
            // Casts from 2 above down to 6, skipping layer 2 and triggers, and snaps to the ground
            // hit; with no hit the player's height is kept.
            if (Physics.Raycast(pos + Vector3.up * 2, Vector3.down, out var hit, 6f, ~(1 << 2), QueryTriggerInteraction.Ignore)) pos.y = hit.point.y;
            // Only placements that return a result are counted.
            if (Placement.PlaceFree(spec, pos, rot) != null) placed++;
        }
        return placed + " supplies placed, " + Pets.All.Count + " pets";
    }

    public static string DevAssign() // claims a free bed near each pet
    {
        var sb = new StringBuilder();
        foreach (var p in Pets.All)
        {
            // Only beds within reach of the pet's current position, closest first; cats also see
            // towers.
            var beds = BedsNear(p.Root.position, p.Breed.Cat);
            // Prefer its own kind: a cat takes a cat tower, a dog a dog bed.
            Placed bed = null;
            // The first pass looks for a free bed of the pet's own kind; beds holding any id, the
            // pet's own included, are skipped.
            foreach (var b in beds) if (string.IsNullOrEmpty(b.Text) && (p.Breed.Cat ? b.Spec.Id == "nps_cattower" : b.Spec.Id == "nps_dogbed")) { bed = b; break; }
            // Falls back to any free bed, nearest first.
            if (bed == null) foreach (var b in beds) if (string.IsNullOrEmpty(b.Text)) { bed = b; break; }
            // Each assignment sets the bed's Text, so later pets in the loop no longer see it as
            // free.
            if (bed != null) Assign(p, bed);
            sb.Append(p.Data.Name).Append("->").Append(bed?.Spec.Name ?? "none").Append("; ");
        }
        return sb.ToString();
    }

    public static string DevState() // every pet's drive values and state, compact
    {
        var sb = new StringBuilder();
        foreach (var p in Pets.All) sb.Append(p.DevState()).Append(" || ");
        return sb.ToString();
    }

    /// <summary>
    /// Each command runs on every pet and reports how many were affected.
    /// </summary>
    public static string DevSleep() { foreach (var p in Pets.All) p.DevSleep(); return "sleeping " + Pets.All.Count; }
    public static string DevPlay() { foreach (var p in Pets.All) p.DevPlay(); return "playing " + Pets.All.Count; }
    public static string DevCall() { foreach (var p in Pets.All) p.ComeTo(); return "called " + Pets.All.Count; }

    /// <summary>Adopts a breed by its id.</summary>
    public static string DevAdopt(string breed)
    {
        // Breed ids must match exactly and case-sensitively; the first match is adopted and
        // Pets.Adopt's reply is returned.
        foreach (var b in Pets.Breeds) if (b.Id == breed) return Pets.Adopt(b);
        return "no breed " + breed;
    }

    public static string DevShot(string name, float x, float y, float z, float lx, float ly, float lz)
    {
        // A throwaway camera at the given point aims at the look target and renders one 1600 by
        // 900 frame.
        var go = new GameObject("NPS_DevCam");
        RenderTexture rt = null;
        Texture2D tex = null;
        try
        {
            var cam = go.AddComponent<Camera>();
            cam.fieldOfView = 60f;
            cam.nearClipPlane = 0.05f;
            go.transform.position = new Vector3(x, y, z);
            go.transform.LookAt(new Vector3(lx, ly, lz));
            rt = new RenderTexture(1600, 900, 24);
            cam.targetTexture = rt;
            cam.Render();
            // ReadPixels copies from the active render texture, so it must be set before reading.
            RenderTexture.active = rt;
            tex = new Texture2D(1600, 900, TextureFormat.RGB24, false);
            tex.ReadPixels(new Rect(0, 0, 1600, 900), 0, 0);
            tex.Apply();
            RenderTexture.active = null;
            cam.targetTexture = null;
            // PNG bytes go to a "Shots" folder under MelonLoader's user data, created if missing;
            // an existing shot of the same name is overwritten.
            var bytes = (byte[])ImageConversion.EncodeToPNG(tex);
            var dir = Path.Combine(MelonEnvironment.UserDataDirectory, "Shots");
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(Path.Combine(dir, name + ".png"), bytes);
            return "shot " + name;
        }
        catch (Exception ex) { return "shot failed: " + ex.Message; }
        finally
        {
            // Also after a failed shot, the render target is cleared and both textures go.
            if (rt != null && RenderTexture.active == rt) RenderTexture.active = null;
            // Unity's Destroy is deferred to the end of the frame, so the returned string is built
            // before cleanup takes effect.
            if (rt != null) UnityEngine.Object.Destroy(rt);
            if (tex != null) UnityEngine.Object.Destroy(tex);
            UnityEngine.Object.Destroy(go);
        }
    }

    public static string DevWhere()
    {
        var sb = new StringBuilder();
        // Lists each supply's id followed by its world position, space separated.
        foreach (var p in Placement.All) if (p?.Spec != null && p.Spec.Id.StartsWith("nps_")) sb.Append(p.Spec.Id).Append(p.Go.transform.position).Append(' ');
        return sb.ToString();
    }

    public static string DevCreator()
    {
        // Passing true lets the search find a creator that is currently inactive.
        var creator = UnityEngine.Object.FindObjectOfType<CharacterCreator>(true);
        if (creator == null) return "no creator";
        creator.Open();
        return "creator open";
    }

    public static string DevCreatorClose()
    {
        // Finds the creator the same way as DevCreator, inactive ones included, and closes it.
        var creator = UnityEngine.Object.FindObjectOfType<CharacterCreator>(true);
        if (creator == null) return "no creator";
        creator.Close();
        return "creator closed";
    }
}
