using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Instancing;
using Il2CppScheduleOne.Map;
using UnityEngine;

namespace EvsaLin.ElleFen
{
    /// <summary>Clears instanced trees and their rustle sounds inside registered circular clearings. The clearings are records under a shared root object in the scene, so every mod that carries this class sees the same set, and only one of them (the leader) applies the cut.</summary>
    internal static class TreeCut
    {
        private const string RootName = "WS_TreeClearings";
        // The name every copy gives its cut textures, so Restore can tell another copy's cut from the game's own texture.
        private const string CutName = "WS_TreeCut";
        private static GameObject _root;
        private static float _checkAt;
        // Only one loaded mod drives the clearings: the one named by the root's `L|` child. When that one stops refreshing it for three seconds, the next takes over.
        private static bool _leader;
        /// <summary>
        /// Tags this copy by assembly and type name, so each mod carrying the class has its own
        /// lead tag and record prefix.
        /// </summary>
        private static readonly string Me = typeof(TreeCut).Assembly.GetName().Name + ":" + typeof(TreeCut).FullName;
        // A pot whose position texture was swapped for a cut copy, with the original to put back.
        private sealed class Set { public InstanceObjectData D; public Texture2D Orig, Mine; }
        private static readonly List<Set> Sets = new List<Set>();
        private static readonly List<GameObject> Trunks = new List<GameObject>();
        private static readonly List<(Vector3 at, float radius)> Live = new List<(Vector3, float)>();
        /// <summary>
        /// The root's x starts at 0 and only grows by bumps, so -1 makes the first pass as leader
        /// rebuild; Forget resets it for the next takeover.
        /// </summary>
        private static float _seenVersion = -1f;
        // The last cut found no instancing manager or tree data yet, so the five-second check cuts again.
        private static bool _retry;

        private static Transform Root()
        {
            if (_root == null)
            {
                _root = GameObject.Find(RootName);
                // A root made by another mod is reused; a new one survives scene loads, keeping
                // records and lead tag.
                if (_root == null) { _root = new GameObject(RootName); UnityEngine.Object.DontDestroyOnLoad(_root); }
            }
            return _root.transform;
        }

        /// <summary>Moves the root's x by one so the leader sees that the clearings changed.</summary>
        private static void Bump()
        {
            Transform r = Root();
            Vector3 p = r.localPosition;
            p.x += 1f;
            r.localPosition = p;
        }

        /// <summary>Looks up a record among the root's children by name.</summary>
        private static Transform Find(string name)
        {
            Transform r = Root();
            for (int i = 0; i < r.childCount; i++)
            {
                Transform c = r.GetChild(i);
                if (c != null && c.name == name) return c;
            }
            return null;
        }

        public static void Add(string key, Vector3 centre, float radius)
        {
            if (key == null) return;
            try
            {
                // Keys are scoped per mod, so equal keys from two mods stay separate and Reset
                // removes only this mod's.
                string name = "c|" + Me + "|" + key;
                Transform t = Find(name);
                if (t == null)
                {
                    GameObject go = new GameObject(name);
                    t = go.transform;
                    t.SetParent(Root(), false);
                }
                // Centre in localPosition, radius in x scale; both are local, so bumping the
                // root's x doesn't move them. Re-adding a key overwrites it.
                t.localPosition = centre;
                t.localScale = new Vector3(radius, 1f, 1f);
                Bump();
            }
            catch (Exception e) { FortifyApi.Log("Trees: " + e.Message); }
        }

        public static void Remove(string key)
        {
            if (key == null) return;
            try
            {
                Transform t = Find("c|" + Me + "|" + key);
                if (t != null)
                {
                    // Destroy takes effect at the end of the frame; detaching first keeps the
                    // record out of child scans before then.
                    t.SetParent(null);
                    UnityEngine.Object.Destroy(t.gameObject);
                    Bump();
                }
            }
            catch { }
        }

        /// <summary>Called every frame: claims or refreshes the lead and, as leader, re-cuts the trees when the clearings changed or a cut texture was replaced.</summary>
        public static void Update()
        {
            try
            {
                Transform r = Root();
                // Take the lead when nobody holds it or the holder has gone stale.
                Transform lead = null;
                for (int i = 0; i < r.childCount; i++)
                {
                    Transform c = r.GetChild(i);
                    if (c != null && c.name.StartsWith("L|")) { lead = c; break; }
                }
                float now = Time.unscaledTime;
                if (lead == null)
                {
                    GameObject go = new GameObject("L|" + Me);
                    lead = go.transform;
                    lead.SetParent(r, false);
                    lead.localPosition = new Vector3(now, 0f, 0f);
                }
                else if (lead.name != "L|" + Me && now - lead.localPosition.x > 3f) lead.name = "L|" + Me;
                bool was = _leader;
                _leader = lead.name == "L|" + Me;
                if (!_leader)
                {
                    // Stepping down puts the pots and sounds back and bumps the version, so the
                    // new leader cuts again from the originals.
                    if (was) Forget();
                    return;
                }
                lead.localPosition = new Vector3(now, 0f, 0f);
                float v = r.localPosition.x;
                bool changed = v != _seenVersion;
                // Every five seconds, re-cut when a pot no longer shows this mod's texture, or when
                // the last cut came before the trees had loaded.
                if (!changed && now >= _checkAt)
                {
                    _checkAt = now + 5f;
                    if (Live.Count > 0 && _retry) changed = true;
                    else if (Live.Count > 0)
                        for (int i = 0; i < Sets.Count; i++)
                        {
                            Set s = Sets[i];
                            // A missing pot or texture, or one other than this mod's copy, means
                            // it was replaced and the cut is redone.
                            if (s.D == null || s.D.PositionData == null || (s.Mine != null && s.D.PositionData.GetInstanceID() != s.Mine.GetInstanceID()))
                            { changed = true; break; }
                        }
                }
                if (!changed) return;
                _seenVersion = v;
                _checkAt = now + 5f;
                Live.Clear();
                for (int i = 0; i < r.childCount; i++)
                {
                    Transform c = r.GetChild(i);
                    // Every mod's records count, with the radius read from the x scale.
                    if (c != null && c.name.StartsWith("c|")) Live.Add((c.localPosition, c.localScale.x));
                }
                Apply();
            }
            catch { }
        }

        private static bool Cleared(float x, float z, float pad)
        {
            for (int i = 0; i < Live.Count; i++)
            {
                // Ground-plane distance only. Radius 10 plus pad 2.5 gives 12.5; a point 9 off in
                // x and 8 in z gives 145 < 156.25, so it is cleared.
                float dx = x - Live[i].at.x, dz = z - Live[i].at.z, r = Live[i].radius + pad;
                if (dx * dx + dz * dz < r * r) return true;
            }
            return false;
        }

        /// <summary>A float copy of a texture, made through a render texture so its pixels can be read.</summary>
        private static Texture2D Readable(Texture2D tex)
        {
            int w = tex.width, h = tex.height;
            // The float render texture makes even a texture the CPU can't read copyable, and the
            // linear setting keeps positions free of colour conversion.
            RenderTexture rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGBFloat, RenderTextureReadWrite.Linear);
            // Read before the blit, which makes rt the active one.
            RenderTexture prev = RenderTexture.active;
            Graphics.Blit(tex, rt);
            RenderTexture.active = rt;
            Texture2D copy = new Texture2D(w, h, TextureFormat.RGBAFloat, false, true);
            copy.ReadPixels(new Rect(0, 0, w, h), 0, 0);
            copy.Apply(false, false);
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            copy.filterMode = tex.filterMode; copy.wrapMode = tex.wrapMode; copy.name = CutName;
            return copy;
        }

        /// <summary>Restores the pots, then, for every tree pot, drops each tree whose position lies inside a clearing far below the ground in a readable copy of the pot's position texture, swaps the copy in and restarts instancing. Tree rustle sounds inside a clearing are switched off.</summary>
        private static void Apply()
        {
            int length = 0, sounds = 0;
            try
            {
                // Cuts start from the original textures, never from an earlier copy. The restart
                // here happens only when no clearing is left; otherwise it follows the new cut.
                bool restored = Restore(Live.Count == 0);
                if (Live.Count == 0) return;
                InstancingManager mgr = null;
                try { mgr = Singleton<InstancingManager>.Instance; } catch { }
                if (mgr == null) mgr = UnityEngine.Object.FindObjectOfType<InstancingManager>();
                _retry = mgr == null || mgr.BackedInstanceObjects == null;
                if (mgr != null && mgr.BackedInstanceObjects != null)
                {
                    foreach (InstanceObjectData data in mgr.BackedInstanceObjects)
                    {
                        if (data == null) continue;
                        string id = data.Id ?? "";
                        if (id.IndexOf("tree", StringComparison.OrdinalIgnoreCase) < 0) continue;
                        // A tree pot whose texture hasn't loaded yet is cut at a later check.
                        if (data.PositionData == null) { _retry = true; continue; }
                        Texture2D orig = data.PositionData;
                        Texture2D tex = Readable(orig);
                        Il2CppStructArray<Color> px = tex.GetPixels();
                        // One pixel per instance, r, g, b holding x, y, z relative to
                        // PositionOffset; the walk stops at the smaller of instance and pixel
                        // count.
                        int count = Math.Min(data.InstanceCount, px.Length);
                        Vector3 offset = data.PositionOffset;
                        int marked = 0;
                        for (int i = 0; i < count; i++)
                        {
                            Color p = px[i];
                            if (!Cleared(p.r + offset.x, p.b + offset.z, 2.5f)) continue;
                            // Puts the tree at world height -5000: an offset y of 12 gives g =
                            // -5012.
                            p.g = -5000f - offset.y;
                            px[i] = p;
                            marked++;
                        }
                        // No tree hit: the copy is destroyed and the pot keeps its original,
                        // unrecorded.
                        if (marked == 0) { UnityEngine.Object.Destroy(tex); continue; }
                        tex.SetPixels(px);
                        tex.Apply(false, false);
                        data.PositionData = tex;
                        Sets.Add(new Set { D = data, Orig = orig, Mine = tex });
                        length += marked;
                    }
                    if (length > 0 || restored)
                    {
                        // Restart instancing so the new or restored textures are read.
                        try { mgr.DisableInstancing(); mgr.EnableInstancing(); } catch { }
                    }
                }
                // Tree rustle sounds inside a clearing are deactivated and remembered for the restore.
                var all = UnityEngine.Object.FindObjectsOfType<FoliageRustleSound>();
                for (int i = 0; i < all.Length; i++)
                {
                    FoliageRustleSound fs = all[i];
                    if (fs == null || !fs.name.StartsWith("Tree", StringComparison.OrdinalIgnoreCase)) continue;
                    Vector3 p = fs.transform.position;
                    if (!Cleared(p.x, p.z, 2.5f)) continue;
                    fs.gameObject.SetActive(false);
                    Trunks.Add(fs.gameObject);
                    sounds++;
                }
            }
            catch (Exception e) { FortifyApi.Log("Trees: couldn't clear the lot (" + e.Message + ")."); return; }
            FortifyApi.Log("Trees: " + length + " tree(s) cleared off the lot (" + sounds + " trunk(s)).");
        }

        /// <summary>No longer the leader: the pots and sounds are put back, so whoever took over neither cuts from this mod's copies nor loses the switched-off sounds, and the version is bumped so it cuts again.</summary>
        private static void Forget()
        {
            Restore(true);
            Bump();
            _seenVersion = -1f;
        }

        /// <summary>Puts every pot back onto its original texture while it still shows the one this mod put on, or a new leader's cut of it, destroys the cut copies and reactivates the switched-off sounds.</summary>
        /// <param name="restart">Whether instancing is restarted when a texture was put back.</param>
        /// <returns>Whether a texture was put back.</returns>
        private static bool Restore(bool restart)
        {
            bool changed = false;
            foreach (Set s in Sets)
            {
                try
                {
                    // The original goes back only while the pot still shows this mod's copy or a
                    // cut made from it, so someone else's texture is left alone; the copy is
                    // destroyed either way.
                    if (s.D != null && s.Orig != null && s.Mine != null && s.D.PositionData != null && (s.D.PositionData.GetInstanceID() == s.Mine.GetInstanceID() || s.D.PositionData.name == CutName))
                    { s.D.PositionData = s.Orig; changed = true; }
                    if (s.Mine != null) UnityEngine.Object.Destroy(s.Mine);
                }
                catch { }
            }
            Sets.Clear();
            foreach (GameObject g in Trunks)
                if (g != null) g.SetActive(true);
            Trunks.Clear();
            if (restart && changed)
            {
                try
                {
                    InstancingManager mgr = Singleton<InstancingManager>.Instance;
                    if (mgr != null) { mgr.DisableInstancing(); mgr.EnableInstancing(); }
                }
                catch { }
            }
            return changed;
        }

        /// <summary>Removes all of this mod's clearings and, as leader, applies the change at once.</summary>
        public static void Reset()
        {
            try
            {
                Transform r = Root();
                string prefix = "c|" + Me + "|";
                bool changed = false;
                for (int i = r.childCount - 1; i >= 0; i--)
                {
                    Transform t = r.GetChild(i);
                    if (t != null && t.name.StartsWith(prefix)) { t.SetParent(null); UnityEngine.Object.Destroy(t.gameObject); changed = true; }
                }
                if (changed) Bump();
                if (_leader) Update();
            }
            catch { }
        }
    }
}
