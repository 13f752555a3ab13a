/*
 * What the player does with the kit's items, run by Host.Update each frame of a loaded game.
 * Holding a kit item, a left click puts one down where the camera's ray meets the ground, facing
 * the player's yaw rounded to the item's RotateStep, and takes it from the hand. Looking at a
 * placed item shows the hint of its Use handler (or its name and the pick-up prompt when the
 * handler passes), and holding right click on it for HoldTime seconds puts it back in the
 * inventory. Nothing happens while the player can't look around (a menu is open). DevGiveKey
 * gives one of each catalog item.
 */
using System.Collections.Generic;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;
using Placed = EvsaLin.WoodKit.Placement.Placed;

namespace EvsaLin.WoodKit;

public static class Kit
{
    /// <summary>Says what looking at a placed item shows; false (or no hint) falls back to the item's name and the pick-up prompt.</summary>
    public delegate bool UseHandler(Placed p, RaycastHit hit, out string hint);

    /// <summary>Handlers by item id.</summary>
    public static readonly Dictionary<string, UseHandler> Use = new();
    /// <summary>In a game, this key gives the player one of each catalog item; None turns it off.</summary>
    public static KeyCode DevGiveKey = KeyCode.None;

    /// <summary>How far the camera's ray reaches for placing and looking.</summary>
    internal const float Reach = 5f;
    /// <summary>How long right click is held on an item to pick it up.</summary>
    internal const float HoldTime = 0.6f;
    /// <summary>The steepest ground an item stands on: the hit's normal must point at least this much up.</summary>
    private const float Flat = 0.7f;

    private static Placed _held;
    private static float _heldSince;

    internal static void Reset() { _held = null; Host.Hint = null; }

    internal static void Frame()
    {
        Host.Hint = null;
        var player = Player.Local;
        var inv = PlayerInventory.Instance;
        var cam = Camera.main;
        if (player == null || inv == null || cam == null) { _held = null; return; }

        if (DevGiveKey != KeyCode.None && Input.GetKeyDown(DevGiveKey)) DevGive(inv);

        var look = PlayerCamera.Instance;
        if (look != null && !look.CanLook) { _held = null; return; }

        var t = cam.transform;
        bool aimed = Physics.Raycast(t.position, t.forward, out var hit, Reach, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
        var at = aimed ? PlacedAt(hit) : null;
        if (at != null) { Looking(at, hit, inv); return; }
        _held = null;

        var slot = inv.equippedSlot;
        var spec = Catalog.Of(slot?.ItemInstance);
        if (spec == null || !aimed || hit.normal.y < Flat) return;
        Host.Hint = "[Left Click] Place " + spec.Name;
        if (!Input.GetMouseButtonDown(0)) return;
        float yaw = player.transform.eulerAngles.y;
        if (spec.RotateStep > 0f) yaw = Mathf.Round(yaw / spec.RotateStep) * spec.RotateStep;
        if (Placement.PlaceFree(spec, hit.point, Quaternion.Euler(0f, yaw, 0f)) != null) slot.ChangeQuantity(-1);
    }

    private static void Looking(Placed p, RaycastHit hit, PlayerInventory inv)
    {
        string hint = null;
        if (!Use.TryGetValue(p.Spec.Id, out var use) || !use(p, hit, out hint) || hint == null)
            hint = p.Spec.Name + "    [Hold Right Click] Pick up";
        Host.Hint = hint;

        if (!Input.GetMouseButton(1)) { _held = null; return; }
        if (_held != p) { _held = p; _heldSince = Time.unscaledTime; }
        if (Time.unscaledTime - _heldSince < HoldTime) return;
        _held = null;
        var item = new ItemInstance(Catalog.Def(p.Spec), 1);
        if (!inv.CanItemFitInInventory(item, 1)) { Host.Hint = "No room for the " + p.Spec.Name + " in your inventory"; return; }
        inv.AddItemToInventory(item);
        Placement.Remove(p);
    }

    /// <summary>The placed item the hit collider belongs to, itself or one of its parents.</summary>
    private static Placed PlacedAt(RaycastHit hit)
    {
        for (var t = hit.transform; t != null; t = t.parent)
            foreach (var p in Placement.All)
                if (p.Go != null && p.Go == t.gameObject) return p;
        return null;
    }

    private static void DevGive(PlayerInventory inv)
    {
        int n = 0;
        foreach (var spec in Catalog.Specs)
        {
            var item = new ItemInstance(Catalog.Def(spec), 1);
            if (!inv.CanItemFitInInventory(item, 1)) continue;
            inv.AddItemToInventory(item);
            n++;
        }
        Host.Log?.Msg($"{Host.Name}: gave {n} of {Catalog.Specs.Count} items (dev key).");
    }
}
