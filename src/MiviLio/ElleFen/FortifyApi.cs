/*
 * The mod's own bridge to the game: Init hooks the game's load, save and exit-to-menu events, at
 * once and after each scene load (the managers come with the game's scenes), each manager once,
 * and raises AfterLoad, BeforeSave and Unloaded from them. GetData and SetData keep a store of
 * strings for the loaded save, read from UserData/<id>/Saves/<save>.json before AfterLoad and
 * written there after BeforeSave, as {"Data":{"<key>":"<value>"}}. The Ui* members are the IMGUI
 * helpers of EvsaLin.ElleFen.Ui under the names the mod calls; Hint draws the prompt and
 * OpenMenu/CloseMenu free the cursor and hold the player's look while a menu is open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI;
using MelonLoader;
using UnityEngine;
using Ui = EvsaLin.ElleFen.Ui;

namespace MiviLio.ElleFen;

internal static class FortifyApi
{
    private sealed class SaveFile { public Dictionary<string, string> Data { get; set; } }

    internal static event Action AfterLoad;
    internal static event Action BeforeSave;
    internal static event Action Unloaded;

    internal static bool InGame { get; private set; }
    internal static KeyCode UseKey => KeyCode.E;

    private static string _id, _icon, _save;
    /// <summary>The managers whose events are hooked, so each is hooked once.</summary>
    private static LoadManager _hooked;
    private static SaveManager _hookedSave;
    private static Dictionary<string, string> _data = new Dictionary<string, string>();
    private static readonly HashSet<string> _menus = new HashSet<string>();

    /// <summary>The name and the fourth argument are taken and not used.</summary>
    internal static void Init(MelonMod mod, string id, string name, string[] extras)
    {
        _id = id;
        MelonEvents.OnSceneWasLoaded.Subscribe((index, scene) => Hook());
        Hook();
    }

    /// <summary>Hooks the game's managers that exist, again whenever they are new ones.</summary>
    private static void Hook()
    {
        var load = LoadManager.Instance;
        if (load != null && load != _hooked)
        {
            load.onLoadComplete.AddListener(Load);
            load.onPreSceneChange.AddListener(Exit);
            _hooked = load;
        }
        var save = SaveManager.Instance;
        if (save != null && save != _hookedSave)
        {
            save.onSaveStart.AddListener(Save);
            _hookedSave = save;
        }
    }

    internal static void SetNotifyIcon(string icon) => _icon = icon;

    internal static string GetData(string key) => _data.TryGetValue(key, out var v) ? v : null;
    internal static void SetData(string key, string value) => _data[key] = value;

    private static string FileFor(string save) =>
        Path.Combine(MelonLoader.Utils.MelonEnvironment.UserDataDirectory, _id, "Saves", save + ".json");

    private static void Load()
    {
        _save = LoadManager.Instance.ActiveSaveName;
        _data = new Dictionary<string, string>();
        string file = FileFor(_save);
        if (File.Exists(file))
            _data = System.Text.Json.JsonSerializer.Deserialize<SaveFile>(File.ReadAllText(file))?.Data ?? _data;
        InGame = true;
        AfterLoad?.Invoke();
    }

    private static void Save()
    {
        if (!InGame) return;
        BeforeSave?.Invoke();
        string file = FileFor(_save);
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.WriteAllText(file, System.Text.Json.JsonSerializer.Serialize(new SaveFile { Data = _data }));
    }

    private static void Exit()
    {
        if (!InGame) return;
        InGame = false;
        foreach (var m in new List<string>(_menus)) CloseMenu(m);
        Unloaded?.Invoke();
        _data = new Dictionary<string, string>();
    }

    /// <summary>The per-frame work in a game: the mouse for the mod's own screens.</summary>
    internal static void Frame() => Ui.Capture();

    internal static void Notify(string title, string text)
    {
        Sprite icon = null;
        foreach (var s in Resources.FindObjectsOfTypeAll<Sprite>()) if (s.name == _icon) { icon = s; break; }
        Singleton<NotificationsManager>.Instance.SendNotification(title, text, icon, 5f, true);
    }

    internal static void UiFill(Rect r, Color c) => Ui.Fill(r, c);
    internal static void UiFrame(Rect r, Color c, float t = 2f) => Ui.Frame(r, c, t);
    internal static void UiText(Rect r, string s, int size, Color c, TextAnchor a = TextAnchor.MiddleCenter, bool bold = true) => Ui.Text(r, s, size, c, a, bold);
    internal static bool UiButton(Rect r, string label, bool enabled = true, bool pressed = false, int size = 17) => Ui.Button(r, label, enabled, pressed, size);

    internal static bool KeyDown(KeyCode key) => Input.GetKeyDown(key);

    /// <summary>The prompt, at the bottom centre of the screen.</summary>
    internal static void Hint(string text) =>
        Ui.Text(new Rect(Screen.width * 0.5f - 300f, Screen.height - 140f, 600f, 40f), text, 20, Color.white);

    internal static void OpenMenu(string id)
    {
        _menus.Add(id);
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        var cam = PlayerSingleton<PlayerCamera>.Instance;
        if (cam != null) cam.SetCanLook(false);
    }

    internal static void CloseMenu(string id)
    {
        if (!_menus.Remove(id) || _menus.Count > 0) return;
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
        var cam = PlayerSingleton<PlayerCamera>.Instance;
        if (cam != null) cam.SetCanLook(true);
    }
}
