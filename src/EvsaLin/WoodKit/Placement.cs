/*
 * The kit's items standing in the world. PlaceFree puts a copy of an item's Template at a spot
 * without taking anything from the player; Remove takes one away. Each loaded save has its own
 * file, <UserData>/<host id>/<save>.json, a list of {Id, Pos, Rot, Text}: Save writes it (the host
 * calls it when the game saves), Load places the items again with their Text, and Clear takes them
 * all down when the game is left. Entries whose id is no longer in the catalog are kept as they
 * are and written back, so nothing is lost while an item is missing.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using MelonLoader.Utils;
using UnityEngine;

namespace EvsaLin.WoodKit;

public static class Placement
{
    /// <summary>One placed item. Text is the owner's to use (Supplies keeps a bed's pet id there) and is saved with it.</summary>
    public sealed class Placed
    {
        public ItemSpec Spec;
        public GameObject Go;
        public string Text;
    }

    private sealed class Entry
    {
        public string Id { get; set; }
        public float[] Pos { get; set; }
        public float[] Rot { get; set; }
        public string Text { get; set; }
    }

    private static readonly List<Placed> _all = new();
    private static readonly List<Entry> _kept = new();

    public static IReadOnlyList<Placed> All => _all;
    /// <summary>The loaded save the items belong to; null out of a game.</summary>
    internal static string SaveName { get; private set; }

    /// <summary>A copy of the item at the spot, or null when it has no model.</summary>
    public static Placed PlaceFree(ItemSpec spec, Vector3 position, Quaternion rotation)
    {
        if (spec == null) return null;
        var go = UnityEngine.Object.Instantiate(Catalog.Build(spec), position, rotation);
        go.name = spec.Id;
        go.SetActive(true);
        var p = new Placed { Spec = spec, Go = go };
        _all.Add(p);
        return p;
    }

    internal static void Remove(Placed p)
    {
        _all.Remove(p);
        if (p.Go != null) UnityEngine.Object.Destroy(p.Go);
        p.Go = null;
    }

    /// <summary>Writes the placed items of the loaded save; does nothing out of a game.</summary>
    public static void Save()
    {
        if (SaveName == null) return;
        var list = new List<Entry>();
        foreach (var p in _all)
        {
            if (p.Spec == null || p.Go == null) continue;
            var t = p.Go.transform;
            Vector3 v = t.position; Quaternion q = t.rotation;
            list.Add(new Entry { Id = p.Spec.Id, Pos = new[] { v.x, v.y, v.z }, Rot = new[] { q.x, q.y, q.z, q.w }, Text = p.Text });
        }
        list.AddRange(_kept);
        var file = FileFor(SaveName);
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        // Written aside first, so a failed write never leaves half a file.
        File.WriteAllText(file + ".tmp", JsonSerializer.Serialize(list));
        File.Move(file + ".tmp", file, true);
    }

    /// <summary>Places the items saved for this save; returns how many.</summary>
    internal static int Load(string save)
    {
        Clear();
        SaveName = save;
        var file = FileFor(save);
        if (!File.Exists(file)) return 0;
        var list = JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(file)) ?? new List<Entry>();
        foreach (var e in list)
        {
            if (e?.Pos == null || e.Pos.Length < 3 || e.Rot == null || e.Rot.Length < 4) continue;
            var p = PlaceFree(Catalog.Get(e.Id), new Vector3(e.Pos[0], e.Pos[1], e.Pos[2]), new Quaternion(e.Rot[0], e.Rot[1], e.Rot[2], e.Rot[3]));
            if (p != null) p.Text = e.Text;
            else _kept.Add(e);
        }
        return _all.Count;
    }

    /// <summary>Out of the game: every placed item goes, and nothing is saved until the next load.</summary>
    internal static void Clear()
    {
        foreach (var p in _all) if (p.Go != null) UnityEngine.Object.Destroy(p.Go);
        _all.Clear();
        _kept.Clear();
        SaveName = null;
    }

    /// <summary>Drops items whose object the engine destroyed behind the kit's back.</summary>
    internal static void Prune() => _all.RemoveAll(p => p.Go == null);

    private static string FileFor(string save)
    {
        // A save name is used as a file name, so characters a file name can't hold become _.
        var name = string.IsNullOrEmpty(save) ? "_" : save;
        foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        return Path.Combine(MelonEnvironment.UserDataDirectory, Host.Id ?? "WoodKit", name + ".json");
    }
}
