using FortifyApi;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Instancing;
using Il2CppScheduleOne.Map;
using UnityEngine;

namespace MiviLio.ElleFen
{
    /// <summary>
    /// Hides the trees inside cleared spots. The spots are child markers under one shared root.
    /// Instanced trees are positions in a texture (R = x, B = z, G = height). A readable copy of
    /// that texture is edited to drop the cleared trees far below the ground. Standalone trees
    /// nearby are switched off. One copy of this code leads and does the work.
    /// </summary>
    internal static class TreeCut
    {
        /// <summary>
        /// The root is looked up by this name, so every copy of this code in the process shares it.
        /// </summary>
        private const string RootName = "WS_TreeClearings";

        /// <summary>
        /// Every copy of this code names its edited textures so, which lets Restore tell another
        /// copy's edit from the game's own texture.
        /// </summary>
        private const string CutName = "WS_TreeCut";

        /// <summary>
        /// Identifies this copy of the code in the names of the markers it owns.
        /// </summary>
        private static readonly string Me =
            typeof(TreeCut).Assembly.GetName().Name + ":" + typeof(TreeCut).FullName;

        private static GameObject _root;
        private static float _checkAt;

        private static Transform Root()
        {
            if (_root == null)
            {
                _root = GameObject.Find(RootName);
                if (_root == null)
                {
                    _root = new GameObject(RootName);
                    // The root is kept across scene loads, so the markers and the leader survive
                    // them.
                    Object.DontDestroyOnLoad(_root);
                }
            }
            return _root.transform;
        }

        // The root's x position is a version counter. Bumping it tells the leader to apply again.
        private static void Bump()
        {
            var t = Root();
            var p = t.localPosition;
            // A new root sits at x 0 while _seenVersion starts at -1, so the first leader applies
            // at once. Each change adds 1.
            p.x += 1f;
            t.localPosition = p;
        }

        private static Transform Find(string name)
        {
            var t = Root();
            for (int i = 0; i < t.childCount; i++)
            {
                var child = t.GetChild(i);
                if (child != null && child.name == name) return child;
            }
            return null;
        }

        public static void Add(string key, Vector3 centre, float radius)
        {
            if (key == null) return;
            try
            {
                // Markers are named "c|", owner, "|", key, so each copy finds only its own. Adding
                // a known key moves that marker.
                var name = "c|" + Me + "|" + key;
                var existing = Find(name);
                if (existing == null)
                {
                    var g = new GameObject(name);
                    existing = g.transform;
                    existing.SetParent(Root(), false);
                }
                existing.localPosition = centre;
                // The radius is carried in the scale's x; y and z are set to 1.
                existing.localScale = new Vector3(radius, 1f, 1f);
                Bump();
            }
            catch (System.Exception e) { FortifyApi.FortifyApi.Log("Trees: " + e.Message); }
        }

        public static void Remove(string key)
        {
            if (key == null) return;
            try
            {
                var t = Find("c|" + Me + "|" + key);
                if (t != null)
                {
                    // Destroy takes effect later. Unparenting first keeps Find and the leader's
                    // scan from still seeing the marker.
                    t.SetParent(null);
                    Object.Destroy(t.gameObject);
                    Bump();
                }
            }
            catch { }
        }

        /// <summary>
        /// The first "L|" marker under the root names the leader. Its x holds the time the leader
        /// last checked in. A leader silent for 3 seconds is replaced. The leader applies the
        /// clearings again when the version changes, or when a check finds that an edited
        /// texture is no longer in use or that the trees had not loaded yet.
        /// </summary>
        public static void Update()
        {
            try
            {
                var root = Root();
                Transform leader = null;
                for (int i = 0; i < root.childCount; i++)
                {
                    var c = root.GetChild(i);
                    // The first "L|" child wins, and any later ones are ignored.
                    if (c != null && c.name.StartsWith("L|")) { leader = c; break; }
                }
                float now = Time.unscaledTime;
                if (leader == null)
                {
                    var g = new GameObject("L|" + Me);
                    leader = g.transform;
                    leader.SetParent(root, false);
                    // x holds the leader's last check-in time in unscaledTime, a clock all copies
                    // share.
                    leader.localPosition = new Vector3(now, 0f, 0f);
                }
                else if (leader.name != "L|" + Me && now - leader.localPosition.x > 3f)
                {
                    // The leader has not checked in for 3 seconds: take over.
                    leader.name = "L|" + Me;
                }
                bool wasLeader = _leader;
                _leader = leader.name == "L|" + Me;
                if (!_leader)
                {
                    // Forget puts back what this copy changed, so the next leader cuts from the
                    // originals, and bumps the version so that it applies again.
                    if (wasLeader) Forget();
                    return;
                }
                // The leader checks in on every update, so a takeover happens only after it stops
                // updating for 3 s.
                leader.localPosition = new Vector3(now, 0f, 0f);

                float ver = root.localPosition.x;
                bool changed = ver != _seenVersion;

                // Between version changes, check every 5 seconds that our edited textures
                // are still the ones in use.
                if (!changed && now >= _checkAt)
                {
                    _checkAt = now + 5f;
                    // If the position data is gone, is no longer our edited copy, or had not loaded
                    // at the last apply, the clearings are applied again.
                    if (Live.Count > 0 && _retry) changed = true;
                    else if (Live.Count > 0)
                        foreach (var s in Sets)
                            if (s.D == null || s.D.PositionData == null
                                || s.Mine != null && s.D.PositionData.GetInstanceID() != s.Mine.GetInstanceID())
                            { changed = true; break; }
                }
                if (!changed) return;
                _seenVersion = ver;
                _checkAt = now + 5f;

                // Markers from all copies count, not just this copy's.
                Live.Clear();
                for (int i = 0; i < root.childCount; i++)
                {
                    var c = root.GetChild(i);
                    if (c != null && c.name.StartsWith("c|"))
                        Live.Add((c.localPosition, c.localScale.x));
                }
                Apply();
            }
            catch { }
        }

        /// <summary>Is this spot inside one of the painted radii? Distance in plan view.</summary>
        private static bool Cleared(float x, float z, float pad)
        {
            foreach (var (c, r0) in Live)
            {
                // pad widens every radius, and squared distances avoid a square root. Example:
                // centre (10, 10), radius 5, pad 2.5: a tree at (16, 10) is 6 away, and 36 <
                // 56.25, so it is cleared.
                float dx = x - c.x, dz = z - c.z, r = r0 + pad;
                if (dx * dx + dz * dz < r * r) return true;
            }
            return false;
        }

        // ------------------------------------------------------------------

        private sealed class Set
        {
            public InstanceObjectData D;
            public Texture2D Orig;  // the graphics' own image, restored when we let go
            public Texture2D Mine;  // the copy we edited, which is ours to destroy
        }

        private static readonly List<Set> Sets = new List<Set>();
        private static readonly List<GameObject> Trunks = new List<GameObject>();

        /// <summary>Whether this copy was the leader at its last update.</summary>
        private static bool _leader;

        /// <summary>Every cleared spot, radius carried as the scale's x.</summary>
        private static readonly List<(Vector3 c, float r)> Live = new List<(Vector3, float)>();

        /// <summary>The version (the root's x) the clearings were last applied for.</summary>
        private static float _seenVersion = -1f;

        /// <summary>The last apply found no instancing manager or tree data to cut yet.</summary>
        private static bool _retry;

        /// <summary>
        /// Copies a texture through a temporary render texture into a new, readable float texture
        /// that this code owns.
        /// </summary>
        private static Texture2D Readable(Texture2D tex)
        {
            int w = tex.width, h = tex.height;
            // Float and linear, so the positions are copied without colour conversion or loss of
            // precision.
            var rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGBFloat,
                                                RenderTextureReadWrite.Linear);
            // The previously active render texture is read before the blit, which makes rt
            // active, and is put back afterwards, so whatever was bound is left as it was.
            var prev = RenderTexture.active;
            Graphics.Blit(tex, rt);
            RenderTexture.active = rt;
            var copy = new Texture2D(w, h, TextureFormat.RGBAFloat, false, true);
            // ReadPixels reads from the active render texture, which is why rt is made active
            // first.
            copy.ReadPixels(new Rect(0, 0, w, h), 0, 0);
            copy.Apply(false, false);
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            copy.filterMode = tex.filterMode;
            copy.wrapMode = tex.wrapMode;
            copy.name = CutName;
            return copy;
        }

        private static void Apply()
        {
            int trees = 0, trunks = 0;
            try
            {
                // Each apply starts from the original textures, so edits never stack. Instancing
                // is rebuilt here only when no clearings remain. Otherwise the rebuild below
                // takes care of it.
                bool restored = Restore(restart: Live.Count == 0);
                if (Live.Count == 0) return;

                InstancingManager m = null;
                try { m = Singleton<InstancingManager>.Instance; } catch { }
                if (m == null) m = Object.FindObjectOfType<InstancingManager>();
                // Before the manager or its tree data has loaded nothing can be cut, so the
                // check every 5 seconds applies again.
                _retry = m == null || m.BackedInstanceObjects == null;

                if (m != null && m.BackedInstanceObjects != null)
                {
                    var it = m.BackedInstanceObjects.GetEnumerator();
                    while (it.MoveNext())
                    {
                        var d = it.Current;
                        if (d == null) continue;
                        // Only instanced objects whose id contains "tree", in any case, are
                        // touched.
                        if ((d.Id ?? "").IndexOf("tree", System.StringComparison.OrdinalIgnoreCase) < 0) continue;
                        // A tree whose position data has not loaded yet is cut at a later check.
                        if (d.PositionData == null) { _retry = true; continue; }

                        var orig = d.PositionData;
                        var tex = Readable(orig);
                        Il2CppStructArray<Color> px = tex.GetPixels();
                        var off = d.PositionOffset;
                        // Pixels past the instance count hold no tree.
                        int n = System.Math.Min(d.InstanceCount, px.Length);
                        int cut = 0;
                        for (int i = 0; i < n; i++)
                        {
                            // Positions are stored relative to PositionOffset. Adding it gives the
                            // world x and z that the clearings use.
                            var c = px[i];
                            // Drop the tree far below the ground.
                            if (Cleared(c.r + off.x, c.b + off.z, 2.5f))
                            {
                                // The tree's world height becomes -5000. Example: an offset y of
                                // 12 gives g = -5012.
                                c.g = -5000f - off.y;
                                px[i] = c;
                                cut++;
                            }
                        }
                        // Where no tree falls in a clearing, the original data stays and the
                        // unused copy is destroyed.
                        if (cut == 0) { Object.Destroy(tex); continue; }
                        tex.SetPixels(px);
                        tex.Apply(false, false);
                        d.PositionData = tex;
                        // The original is kept so Restore can put it back.
                        Sets.Add(new Set { D = d, Orig = orig, Mine = tex });
                        trees += cut;
                    }

                    if (trees > 0 || restored)
                    {
                        // Rebuild the instancing so the edited or restored position data is used.
                        try
                        {
                            m.DisableInstancing();
                            m.EnableInstancing();
                        }
                        catch { }
                    }
                }

                // Standalone trees are separate objects, switched off when inside a clearing.
                foreach (var r in Object.FindObjectsOfType<FoliageRustleSound>())
                {
                    if (r == null || !r.name.StartsWith("Tree", System.StringComparison.OrdinalIgnoreCase)) continue;
                    var p = r.transform.position;
                    if (Cleared(p.x, p.z, 2.5f))
                    {
                        r.gameObject.SetActive(false);
                        // Kept in Trunks so Restore can switch them on again.
                        Trunks.Add(r.gameObject);
                        trunks++;
                    }
                }
            }
            catch (System.Exception e)
            {
                // After a failure, whatever was edited before the error stays in Sets and Trunks
                // for the next Restore.
                FortifyApi.FortifyApi.Log("Trees: couldn't clear the lot (" + e.Message + ").");
                return;
            }

            FortifyApi.FortifyApi.Log($"Trees: {trees} tree(s) cleared off the lot ({trunks} trunk(s)).");
        }

        /// <summary>
        /// We no longer lead: put back what we changed, so the new leader does not take our edited
        /// copies for the originals nor lose the trunks we switched off, and bump the version so
        /// that it applies again.
        /// </summary>
        private static void Forget()
        {
            Restore(restart: true);
            Bump();
            _seenVersion = -1f;
        }

        /// <summary>Returns whether an original was put back.</summary>
        private static bool Restore(bool restart)
        {
            bool any = false;
            foreach (var s in Sets)
            {
                try
                {
                    // The original goes back only if our copy, or a new leader's edit of it, is
                    // still the one in use. If something else replaced it, that is left alone.
                    if (s.D != null && s.Orig != null && s.Mine != null && s.D.PositionData != null
                        && (s.D.PositionData.GetInstanceID() == s.Mine.GetInstanceID() || s.D.PositionData.name == CutName))
                    { s.D.PositionData = s.Orig; any = true; }
                    // The copy belongs to this code, so it is destroyed either way.
                    if (s.Mine != null) Object.Destroy(s.Mine);
                }
                catch { }
            }
            Sets.Clear();

            foreach (var g in Trunks) if (g != null) g.SetActive(true);
            Trunks.Clear();

            // Instancing is rebuilt only when an original was actually put back.
            if (restart && any)
            {
                try
                {
                    var m = Singleton<InstancingManager>.Instance;
                    if (m != null) { m.DisableInstancing(); m.EnableInstancing(); }
                }
                catch { }
            }
            return any;
        }

        /// <summary>
        /// Removes this copy's own clearings, and nobody else's. If this copy leads, it applies
        /// the result at once.
        /// </summary>
        public static void Reset()
        {
            try
            {
                var t = Root();
                var prefix = "c|" + Me + "|";
                bool any = false;
                // The loop runs backwards because unparenting removes the child from the list.
                for (int i = t.childCount - 1; i >= 0; i--)
                {
                    var c = t.GetChild(i);
                    if (c != null && c.name.StartsWith(prefix)) { c.SetParent(null); Object.Destroy(c.gameObject); any = true; }
                }
                if (any) Bump();
                // A leader applies the change at once. Otherwise the leader sees the bumped
                // version on its own update.
                if (_leader) Update();
            }
            catch { }
        }
    }
}
