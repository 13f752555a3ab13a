/*
 * Runs the kit inside the game. Init names the host (its id names the save folder, its prefix
 * starts every item id) and starts the kit afresh; the owner then adds its items and sets Ok.
 * Update, called every frame (menus too), follows the game: a loaded game (LoadManager's
 * IsGameLoaded and ActiveSaveName) places that save's items again, leaving it clears them, and
 * the game's save (SaveManager.onSaveStart) writes them. The load and scene-change events are
 * hooked too, so leaving and loading within one frame is still seen. In a game it stocks both
 * hardware stores with every catalog item, shows WhereToBuyNote once as a phone notification and
 * runs the player's placing and picking up (Kit). Hint is the prompt for the item looked at or
 * held; Update shows it on the kit's own screen text at the bottom centre, empty with no hint or
 * no game.
 */
using System;
using System.Collections.Generic;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Shop;
using MelonLoader;
using S1API.UI;
using UnityEngine;
using UnityEngine.UI;

namespace EvsaLin.WoodKit;

public static class Host
{
    /// <summary>Set by the owner once its items are in; until then Update does nothing.</summary>
    public static bool Ok;
    /// <summary>Shown to the player once per loaded game.</summary>
    public static string WhereToBuyNote;
    /// <summary>This frame's prompt (bottom centre of the screen), or null.</summary>
    public static string Hint { get; internal set; }

    internal static string Id { get; private set; }
    internal static string Name { get; private set; }
    internal static MelonLogger.Instance Log { get; private set; }

    private static LoadManager _load;
    private static SaveManager _save;
    // Set when the scene changes away from a game, until the game is seen unloaded or a load completes.
    private static bool _leaving;
    private static bool _noted;
    private static readonly HashSet<ShopInterface> _stocked = new();
    private static float _stockAt, _warnedAt = -100f;
    private static Text _hintText;

    public static void Init(MelonMod mod, string id, string name, string prefix)
    {
        Log = mod?.LoggerInstance;
        Id = id;
        Name = name;
        Ok = false;
        WhereToBuyNote = null;
        Catalog.Clear();
        Kit.Use.Clear();
        Kit.DevGiveKey = KeyCode.None;
        Unload();
        _leaving = false;
        try { Hook(); } catch { }
    }

    public static void Update()
    {
        if (!Ok) return;
        try
        {
            Hook();
            Sync();
            if (Placement.SaveName == null) { Show(null); return; }
            Placement.Prune();
            Stock();
            Note();
            Kit.Frame();
            Show(Hint);
        }
        catch (Exception ex)
        {
            // At most one report every 30 seconds, so a broken frame doesn't flood the log.
            if (Time.unscaledTime - _warnedAt > 30f) { _warnedAt = Time.unscaledTime; Log?.Warning(Name + ": " + ex); }
        }
    }

    /// <summary>Puts the hint on the kit's own text, bottom centre, on an overlay canvas made again if it is gone.</summary>
    private static void Show(string hint)
    {
        if (_hintText == null)
        {
            var canvas = new GameObject("WoodKit Hint").AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            _hintText = UIFactory.Text("Hint", "", canvas.transform, 20, TextAnchor.MiddleCenter);
            var rt = _hintText.rectTransform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0f);
            rt.sizeDelta = new Vector2(800f, 40f);
            rt.anchoredPosition = new Vector2(0f, 120f);
        }
        _hintText.text = hint ?? "";
    }

    /// <summary>Hooks the game's managers, again whenever they are new ones.</summary>
    private static void Hook()
    {
        var load = LoadManager.Instance;
        if (load != null && load != _load)
        {
            _load = load;
            load.onLoadComplete.AddListener(Loaded);
            load.onPreSceneChange.AddListener(Leaving);
        }
        var save = SaveManager.Instance;
        if (save != null && save != _save)
        {
            _save = save;
            save.onSaveStart.AddListener(Saving);
        }
    }

    /// <summary>Follows the game: places the loaded save's items, or clears them once it's gone.</summary>
    private static void Sync()
    {
        var load = LoadManager.Instance;
        bool inGame = load != null && load.IsGameLoaded;
        if (!inGame) _leaving = false;
        string save = inGame ? load.ActiveSaveName ?? "" : null;
        if (Placement.SaveName != null && Placement.SaveName != save) Unload();
        if (Placement.SaveName != null || save == null || _leaving) return;
        try
        {
            int n = Placement.Load(save);
            if (n > 0) Log?.Msg($"{Name}: {n} placed item(s) back.");
        }
        catch (Exception ex) { Log?.Warning($"{Name}: couldn't read the placed items ({ex.Message})."); }
    }

    private static void Unload()
    {
        Placement.Clear();
        Kit.Reset();
        _stocked.Clear();
        _stockAt = 0f;
        _noted = false;
    }

    private static void Loaded()
    {
        _leaving = false;
        if (Ok) Sync();
    }

    private static void Leaving()
    {
        if (Placement.SaveName == null) return;
        Unload();
        _leaving = true;
    }

    private static void Saving()
    {
        if (!Ok) return;
        try { Placement.Save(); }
        catch (Exception ex) { Log?.Warning($"{Name}: couldn't save the placed items ({ex.Message})."); }
    }

    /// <summary>Lists every catalog item in each hardware store not yet stocked; looked at once a second.</summary>
    private static void Stock()
    {
        if (Time.unscaledTime < _stockAt) return;
        _stockAt = Time.unscaledTime + 1f;
        var shops = ShopInterface.AllShops;
        for (int i = 0; i < shops.Count; i++)
        {
            var shop = shops[i];
            if (shop == null || _stocked.Contains(shop) || shop.ShopName == null) continue;
            if (shop.ShopName.IndexOf("Hardware", StringComparison.OrdinalIgnoreCase) < 0) continue;
            foreach (var spec in Catalog.Specs)
                if (!Lists(shop, spec.Id))
                    shop.Listings.Add(new ShopListing { name = spec.Name, Item = Catalog.Def(spec), Price = spec.Price });
            _stocked.Add(shop);
        }
    }

    private static bool Lists(ShopInterface shop, string id)
    {
        foreach (var l in shop.Listings) if (l?.Item != null && l.Item.ID == id) return true;
        return false;
    }

    private static void Note()
    {
        if (_noted || string.IsNullOrEmpty(WhereToBuyNote)) return;
        var n = NotificationsManager.Instance;
        if (n == null) return;
        n.SendNotification(Name, WhereToBuyNote, null, 5f, true);
        _noted = true;
    }
}
