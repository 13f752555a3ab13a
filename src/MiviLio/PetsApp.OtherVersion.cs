/*
 * Builds a phone app listing adopted pets and breeds to adopt, and a mod entry point that wires
 * saving, loading and per-frame updates. The mod's OnUpdate calls PetsApp.Tick every frame once in
 * game. Tick throttles to twice a second and, while the app is open, calls Fill, which rebuilds
 * the rows only when a fingerprint of the shown state changes. Button handlers set _message and
 * clear _shown so the next Tick redraws. Silent patches the game's notification call to drop its
 * sound while its setting is on.
 */
using MiviLio.ElleFen;
using EvsaLin.WoodKit;
using HarmonyLib;
using MelonLoader;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using S1API.PhoneApp;
using S1API.UI;
using S1API.Utils;

namespace MiviLio;

// Natasha's Pets has its own app on the phone: the breeds up for adoption, your adopted pets with their mode and bed,
// and a button to call them all to you.

public sealed class PetsApp : PhoneApp
{
    /// <summary>
    /// Set in OnCreated and read by the static Tick; while it is null, Tick does nothing.
    /// </summary>
    private static PetsApp _instance;

    protected override string AppName => "MiviLio";
    protected override string AppTitle => "Natasha's Pets";
    protected override string IconLabel => "Pets";
    protected override string IconFileName => AppName + ".png";

    private static Sprite _icon;
    /// <summary>
    /// Built once and cached; Unity's overloaded null check also rebuilds it if the sprite was
    /// destroyed.
    /// </summary>
    protected override Sprite IconSprite => _icon != null ? _icon : (_icon = MakeIcon());

    protected override void OnCreated()
    {
        base.OnCreated();
        _instance = this;
    }

    protected override void OnCreatedUI(GameObject container)
    {
        // A failure here only logs a warning, so the app's icon still appears with an empty
        // screen.
        try { Build(container); } catch (System.Exception e) { PetsCore.Log.Warning("Natasha's Pets app: couldn't build its screen (" + e.Message + ")."); }
    }

    private RectTransform _list;
    private Text _head;
    /// <summary>
    /// The last action's result; when null the header shows the greeting instead. Tick clears it
    /// when the app closes.
    /// </summary>
    private string _message;

    private void Build(GameObject container)
    {
        var panel = UIFactory.Panel("PetsPanel", container.transform, new Color(0.10f, 0.07f, 0.10f));

        Place(UIFactory.Text("Title", "NATASHA'S PETS", panel.transform, 26, TextAnchor.UpperCenter, FontStyle.Bold).rectTransform, -8, 40, 20);

        _head = UIFactory.Text("Head", "", panel.transform, 15, TextAnchor.UpperCenter, FontStyle.Normal);
        _head.color = new Color(0.95f, 0.78f, 0.86f);
        _head.horizontalOverflow = HorizontalWrapMode.Wrap;
        _head.supportRichText = true;
        Place(_head.rectTransform, -44, 50, 30);

        // The list is stretched over the panel below the title and header: 10 in from the sides
        // and bottom, 100 down from the top. The header ends at 94 down.
        _list = UIFactory.ScrollableVerticalList("PetsList", panel.transform, out var scroll);
        _list.sizeDelta = new Vector2(0, _list.sizeDelta.y);
        var listRT = scroll.GetComponent<RectTransform>();
        if (listRT != null)
        {
            listRT.anchorMin = new Vector2(0, 0);
            listRT.anchorMax = new Vector2(1, 1);
            listRT.offsetMin = new Vector2(10, 10);
            listRT.offsetMax = new Vector2(-10, -100);
        }
        if (scroll != null) scroll.scrollSensitivity = Mathf.Max(scroll.scrollSensitivity, 40f);

        // A null fingerprint never equals the built string, so this Fill always draws.
        _shown = null;
        Fill();
    }

    private static void Place(RectTransform rt, float y, float h, float margin)
    {
        // Anchors the rect along the top edge. A negative sizeDelta width of margin narrows it by
        // margin/2 on each side; y is measured down from the top.
        rt.anchorMin = new Vector2(0, 1);
        rt.anchorMax = new Vector2(1, 1);
        rt.pivot = new Vector2(0.5f, 1);
        rt.sizeDelta = new Vector2(-margin, h);
        rt.anchoredPosition = new Vector2(0, y);
    }

    /// <summary>looks at your pets a couple of times a second, but rebuilds only when something's different</summary>
    public static void Tick()
    {
        // Uses unscaled time so the 0.5 s throttle keeps running when the game's time scale is
        // paused or slowed.
        if (_instance == null || Time.unscaledTime < _nextFill) return;
        _nextFill = Time.unscaledTime + 0.5f;
        bool open = false;
        try { open = _instance.IsOpen(); } catch { }
        // Clearing both on close means reopening always redraws and shows the greeting rather than
        // an old message.
        if (!open) { _instance._shown = null; _instance._message = null; return; }
        try { _instance.Fill(); } catch { }
    }
    private static float _nextFill;
    /// <summary>
    /// The fingerprint of the last draw. Fill skips the rebuild when the new one is equal.
    /// </summary>
    private string _shown = "";

    private void Fill()
    {
        if (_list == null || _head == null) return;

        var sb = new System.Text.StringBuilder();
        // A null _message appends nothing. The money total is included so a purchase that changes
        // it triggers a redraw.
        sb.Append(_message).Append('|').Append(Pets.Bank + Pets.Cash);
        // Each pet adds its id, mode, home and its bed's hash, or 0 with no bed, so changing any
        // of these redraws its rows.
        foreach (var p in Pets.All) sb.Append(p.Data.Id).Append(p.Data.Mode).Append(p.Data.Home).Append(Supplies.BedOf(p.Data.Id)?.GetHashCode() ?? 0);
        try
        { // the pet beds and cat towers you've placed, so the bed rows below get redrawn when one appears
            foreach (var f in Placement.All) if (Supplies.IsBed(f)) sb.Append('b').Append(f.GetHashCode());
        }
        catch { }
        if (sb.ToString() == _shown) return;
        _shown = sb.ToString();

        _head.text = _message ?? "Hi, I'm Natasha. Every pet comes with bowls, a bed and a toy. Buy more beds, bowls, toys and cat towers at the hardware stores.";

        // Every old row is destroyed before the sections are rebuilt from scratch; the rows hold
        // no state of their own.
        for (int i = _list.childCount - 1; i >= 0; i--) Object.Destroy(_list.GetChild(i).gameObject);

        if (Pets.All.Count > 0)
        {
            Header("YOUR PETS");
            Button(Row(56), "Call my pets to me", new Color(0.30f, 0.45f, 0.35f), 290, () =>
            {
                int n = 0;
                foreach (var p in Pets.All) { try { p.ComeTo(); n++; } catch { } }
                // n counts only pets whose ComeTo did not throw, so with none succeeding the
                // message reads "0 pets are coming to you."
                _message = n == 1 ? "Your pet is coming to you." : n + " pets are coming to you.";
                // Forces the next Tick to redraw, because the message alone may not change the
                // fingerprint.
                _shown = null;
            });

            foreach (var p in Pets.All)
            {
                // Copied into a local so each button's lambda keeps its own pet.
                var pet = p;
                var r1 = Row(78);
                Label(r1, "<b>" + pet.Data.Name + "</b>  <size=14>" + pet.Breed.Label + "</size>\n<size=15>" + Pets.ModeNames[pet.Data.Mode] + " at " + Pets.PropName(pet.Data.Home) + "</size>", 150);
                Button(r1, "Next mode", new Color(0.45f, 0.25f, 0.45f), 136, () =>
                {
                    // Cycles through the modes and wraps. With three names, mode 2 becomes (2+1)%3
                    // = 0.
                    Pets.SetMode(pet, (pet.Data.Mode + 1) % Pets.ModeNames.Length);
                    _message = pet.Data.Name + ": " + Pets.ModeNames[pet.Data.Mode] + ".";
                    _shown = null;
                });

                var r2 = Row(54);
                // Bed names and nearby beds are measured from the pet's root, or from Pets.MePos
                // when it has none.
                var from = pet.Root != null ? pet.Root.position : Pets.MePos;
                var b = Supplies.BedOf(pet.Data.Id);
                Label(r2, "<size=16>Bed: " + Supplies.BedName(b, from, pet.Breed.Cat) + "</size>", 150);
                Button(r2, "Next bed", new Color(0.30f, 0.35f, 0.50f), 136, () =>
                {
                    _message = NextBed(pet);
                    _shown = null;
                });
            }
        }

        Header("ADOPT");
        foreach (var b in Pets.Breeds)
        {
            var breed = b;
            var r = Row(66);
            Label(r, "<b>" + breed.Label + "</b>\n<size=15>$" + breed.Price.ToString("N0") + "</size>", 150);
            Button(r, "Adopt", new Color(0.62f, 0.30f, 0.45f), 136, () =>
            {
                _message = Pets.Adopt(breed);
                _shown = null;
            });
        }
    }

    /// <summary>moves <paramref name="pet"/> to the next free bed near it, wrapping back to its starter one, and returns
    /// the message to show.</summary>
    private static string NextBed(Pet pet)
    {
        var from = pet.Root != null ? pet.Root.position : Pets.MePos;
        // Options are the starter bed (null) first, then each nearby bed that is unlabelled,
        // already this pet's, or has no owner name.
        var near = Supplies.BedsNear(from, pet.Breed.Cat);
        var current = Supplies.BedOf(pet.Data.Id);
        var options = new System.Collections.Generic.List<Placement.Placed> { null }; // starter first
        foreach (var b in near)
            if (string.IsNullOrEmpty(b.Text) || b.Text == pet.Data.Id || Supplies.OwnerName(b) == null) options.Add(b);
        if (options.Count == 1)
        {
            return near.Count == 0
                ? "There's no bought bed near " + pet.Data.Name + ". Pet beds and cat towers are at the hardware stores."
                : "Every bed near " + pet.Data.Name + " already belongs to another pet.";
        }
        // Steps to the option after the current one. With options [null, A, B]: current A (index
        // 1) gives B, and current B (index 2) gives (2+1)%3 = 0, the starter. A current bed not in
        // the list gives index -1, so the starter.
        var i = options.IndexOf(current);
        var next = options[(i + 1) % options.Count];
        Supplies.Assign(pet, next);
        return next == null ? pet.Data.Name + " is back on its starter bed." : pet.Data.Name + " sleeps in the " + Supplies.BedName(next, from, pet.Breed.Cat) + " now.";
    }

    private void Header(string text)
    {
        var row = Row(34);
        var t = UIFactory.Text("H", text, row.transform, 17, TextAnchor.MiddleLeft, FontStyle.Bold);
        t.color = new Color(0.95f, 0.70f, 0.82f);
        var r = t.rectTransform;
        r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one;
        r.offsetMin = new Vector2(10, 0); r.offsetMax = new Vector2(-10, 0);
        // A header reuses Row's layout but hides its background.
        row.GetComponent<Image>().color = new Color(0, 0, 0, 0);
    }

    private GameObject Row(float h)
    {
        var row = new GameObject("Row");
        row.transform.SetParent(_list, false);
        row.AddComponent<RectTransform>();
        // Setting both preferred and min height fixes the row's height inside the scroll list's
        // layout.
        var le = row.AddComponent<LayoutElement>();
        le.preferredHeight = h;
        le.minHeight = h;
        var img = row.AddComponent<Image>();
        img.color = new Color(0.17f, 0.13f, 0.17f);
        return row;
    }

    private static void Label(GameObject row, string text, float right)
    {
        var t = UIFactory.Text("Text", text, row.transform, 19, TextAnchor.MiddleLeft, FontStyle.Normal);
        t.horizontalOverflow = HorizontalWrapMode.Wrap;
        t.supportRichText = true;
        var r = t.rectTransform;
        r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one;
        r.offsetMin = new Vector2(12, 3);
        // right reserves room on the right for the row's button: 136 wide plus 10 from the edge
        // fits in 150.
        r.offsetMax = new Vector2(-right, -3);
    }

    private static void Button(GameObject row, string label, Color c, float w, System.Action click)
    {
        var (b, _, txt) = UIFactory.ButtonWithLabel("B", label, row.transform, c, w, 42);
        var rt = b.GetComponent<RectTransform>();
        // Anchors and pivots the button on the row's right-middle, 10 in from the right edge.
        rt.anchorMin = new Vector2(1, 0.5f);
        rt.anchorMax = new Vector2(1, 0.5f);
        rt.pivot = new Vector2(1, 0.5f);
        rt.anchoredPosition = new Vector2(-10, 0);
        txt.fontSize = 17;
        // Exceptions in a click handler are logged as warnings instead of leaving the listener.
        EventHelper.AddListener(() => { try { click.Invoke(); } catch (System.Exception e) { PetsCore.Log.Warning("Natasha's Pets app: " + e.Message); } }, b.onClick);
    }

    private static Sprite MakeIcon()
    {
        const int S = 128;
        var pixels = new Color32[S * S];
        var dark = new Color(0.86f, 0.42f, 0.62f);
        var pale = new Color(0.99f, 0.96f, 0.97f);
        for (int y = 0; y < S; y++)
        {
            for (int x = 0; x < S; x++)
            {
                var c = dark;
                // a paw: a pad
                float dx = x - 64, dy = y - 50;
                // The pad is an ellipse centred at (64, 50), about 30 pixels wide and 25 tall each
                // way from the centre. Texture rows count up from the bottom, so the toes at y
                // 84–98 sit above it.
                if (dx * dx / 900f + dy * dy / 650f < 1f) c = pale;
                // and four toes
                foreach (var t in new[] { (34f, 84f), (54f, 98f), (74f, 98f), (94f, 84f) })
                {
                    float tx = x - t.Item1, ty = y - t.Item2;
                    // Each toe is a circle of radius about 11 (squared distance under 120).
                    if (tx * tx + ty * ty < 120f) c = pale;
                }
                pixels[y * S + x] = c;
            }
        }
        var tex = new Texture2D(S, S, TextureFormat.RGBA32, false);
        // The managed array is wrapped in an Il2Cpp array so the game's runtime can take it.
        tex.SetPixels32(new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Color32>(pixels));
        tex.Apply();
        // Both texture and sprite are kept from Unity's unused-asset unloading, because only the
        // static _icon refers to them.
        tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
        var s = Sprite.Create(tex, new Rect(0, 0, S, S), new Vector2(0.5f, 0.5f));
        s.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return s;
    }
}

public sealed class PetsCore : MelonMod
{
    internal static MelonLogger.Instance Log;
    /// <summary>
    /// True only when the whole setup block finished without throwing. It gates the in-game update
    /// and GUI.
    /// </summary>
    private static bool _ok;

    public override void OnInitializeMelon()
    {
        Log = LoggerInstance;
        try
        {
            FortifyApi.Init(this, "MiviLio", "Natasha's Pets");
            FortifyApi.SetNotifyIcon("cash");
            FortifyApi.AfterLoad += Pets.Loaded;
            FortifyApi.BeforeSave += Pets.Saving;
            FortifyApi.Unloaded += Pets.Reset;
            // Separate tries below let one failing part be logged without stopping the rest of
            // setup.
            FortifyApi.Unloaded += K9.Reset;
            Silent.Init(this);
            try { Drawn.Init(); } catch { }
            try { K9.Init(this); } catch (System.Exception e) { Log.Warning("Police dogs couldn't start: " + e.Message); }
            try { Supplies.Init(this); } catch (System.Exception e) { Log.Warning("Pet supplies couldn't start: " + e.Message); }
            _ok = true;
            Log.Msg("Natasha's Pets loaded. Open Natasha's Pets on your phone to adopt a dog or a cat.");
        }
        catch (System.Exception e)
        {
            Log.Error("Natasha's Pets couldn't start: " + e.Message + ". It needs MelonLoader 0.7 and S1API (Bars fork) 3.2.3 or newer.");
        }
    }

    // the little dog on the main menu
    public override void OnSceneWasLoaded(int buildIndex, string sceneName)
    {
        try { MenuDog.Scene(sceneName); } catch { }
    }

    public override void OnUpdate()
    {
        // These two run on every frame, even outside a game, before the in-game check.
        try { MenuDog.Tick(); } catch { }
        try { Supplies.Update(); } catch { }
        if (!_ok || !FortifyApi.InGame) return;
        try
        {
            FortifyApi.Frame();
            Pets.Update();
            // Its own try keeps a failure there from skipping Drawn.Update and the app's Tick.
            try { K9.Update(); } catch { }
            Drawn.Update();
            PetsApp.Tick();
        }
        catch (System.Exception e)
        {
            // At most one warning per 30 s. Starting _warnedAt at -100 makes the first error log
            // at once.
            if (UnityEngine.Time.unscaledTime - _warnedAt > 30f) { _warnedAt = UnityEngine.Time.unscaledTime; Log.Warning("Natasha's Pets: " + e); }
        }
    }
    private static float _warnedAt = -100f;

    public override void OnGUI()
    {
        if (!_ok || !FortifyApi.InGame) return;
        try { Pets.Gui(); } catch { }
    }
}

/// <summary>
/// A "Silent notifications" setting: while it's on, the sound the game plays with a notification is switched off by
/// clearing the playSound argument of the manager's SendNotification.
/// </summary>
internal static class Silent
{
    private static MelonPreferences_Entry<bool> _on;

    internal static void Init(MelonMod mod)
    {
        try
        {
            var cat = MelonPreferences.GetCategory("MiviLio") ?? MelonPreferences.CreateCategory("MiviLio", "Natasha's Pets");
            // Looks up an existing category and entry before creating them; the setting defaults
            // to on.
            _on = cat.GetEntry<bool>("SilentNotifications") ?? cat.CreateEntry("SilentNotifications", true,
                "Silent notifications", "Notifications pop up without the buzz sound.");
            mod.HarmonyInstance.Patch(
                AccessTools.Method(typeof(Il2CppScheduleOne.UI.NotificationsManager), nameof(Il2CppScheduleOne.UI.NotificationsManager.SendNotification)),
                prefix: new HarmonyMethod(typeof(Silent), nameof(Prefix)));
        }
        catch (System.Exception e) { PetsCore.Log.Warning("Natasha's Pets: silent notifications not applied (" + e.Message + ")."); }
    }

    /// <summary>
    /// Harmony fills the parameter by name, so it must stay playSound. Setting it to false before
    /// the original runs stops the sound. A null entry also counts as on.
    /// </summary>
    private static void Prefix(ref bool playSound)
    {
        try { if (_on == null || _on.Value) playSound = false; } catch { }
    }
}
