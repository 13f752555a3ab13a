/*
 * The kit's items. An ItemSpec says what an item is called, costs and looks like; Catalog.Add
 * registers it and builds its Template once from BuildModel, kept inactive so it is never drawn
 * and only copied when the item is placed. Def makes the game's ItemDefinition for an item the
 * first time a store lists it (or the player gets one), with the spec's name, description, stack
 * limit and a plain square icon in the spec's colour.
 */
using System;
using System.Collections.Generic;
using Il2CppScheduleOne.ItemFramework;
using UnityEngine;

namespace EvsaLin.WoodKit;

/// <summary>Where an item can go. Ground: on a floor or the ground, upright.</summary>
public enum PlaceKind { Ground }

/// <summary>One item the kit sells and places.</summary>
public sealed class ItemSpec
{
    /// <summary>Also the game's item id; it starts with the host's prefix.</summary>
    public string Id;
    public string Name;
    public float Price;
    public PlaceKind Kind;
    /// <summary>Placed items face the player's yaw rounded to this many degrees; 0 or less keeps the exact yaw.</summary>
    public float RotateStep;
    public Color IconColor;
    /// <summary>Builds the item's model once, for the Template.</summary>
    public Func<GameObject> BuildModel;
    public string Description;
    /// <summary>How many of it one inventory slot holds.</summary>
    public int StackLimit = 10;
    /// <summary>The inactive model every placed copy is made from; set by Catalog.Add.</summary>
    public GameObject Template { get; internal set; }
}

public static class Catalog
{
    private static readonly List<ItemSpec> _specs = new();
    private static readonly Dictionary<string, ItemDefinition> _defs = new(StringComparer.Ordinal);

    /// <summary>Every registered item, in the order they were added.</summary>
    internal static IReadOnlyList<ItemSpec> Specs => _specs;

    /// <summary>Registers the item, replacing one with the same id, and builds its Template.</summary>
    public static void Add(ItemSpec spec)
    {
        _specs.RemoveAll(s => s.Id == spec.Id);
        _specs.Add(spec);
        Build(spec);
    }

    public static ItemSpec Get(string id)
    {
        foreach (var s in _specs) if (s.Id == id) return s;
        return null;
    }

    internal static void Clear() { _specs.Clear(); _defs.Clear(); }

    /// <summary>The Template, built again only if the engine has destroyed it.</summary>
    internal static GameObject Build(ItemSpec spec)
    {
        if (spec.Template != null) return spec.Template;
        var go = spec.BuildModel();
        go.SetActive(false);
        return spec.Template = go;
    }

    /// <summary>The game's definition of the item, made on first use.</summary>
    internal static ItemDefinition Def(ItemSpec spec)
    {
        if (_defs.TryGetValue(spec.Id, out var d) && d != null) return d;
        d = ScriptableObject.CreateInstance<ItemDefinition>();
        d.name = spec.Id;
        d.ID = spec.Id;
        d.Name = spec.Name;
        d.Description = spec.Description;
        d.StackLimit = Math.Max(1, spec.StackLimit);
        d.Icon = Icon(spec.IconColor);
        d.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return _defs[spec.Id] = d;
    }

    /// <summary>The spec of an item instance, when it is one of the kit's.</summary>
    internal static ItemSpec Of(ItemInstance item)
    {
        var def = item?.Definition;
        return def != null ? Get(def.ID) : null;
    }

    private static Sprite Icon(Color c)
    {
        const int s = 32;
        var px = new Color32[s * s];
        for (int i = 0; i < px.Length; i++) px[i] = c;
        var tex = new Texture2D(s, s, TextureFormat.RGBA32, false);
        tex.SetPixels32(px);
        tex.Apply();
        tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
        var sprite = Sprite.Create(tex, new Rect(0, 0, s, s), new Vector2(0.5f, 0.5f));
        sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return sprite;
    }
}
