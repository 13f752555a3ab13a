/*
 * Shows a pet model sitting beside the main-menu avatar while the scene named "Menu" is active.
 * Scene must be called on each scene change: it clears any pet and arms a half-second delay. After
 * that, Tick (called every frame) tries Spawn about once per second until an on-screen avatar
 * turns up. Spawn takes the breed from the newest save, loads its model under a new root and
 * records the bones' rest rotations. Tick then re-places the root every half second and poses the
 * model every frame. All state is static, and losing the avatar clears it so spawning starts over.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MelonLoader;
using UnityEngine;

namespace MiviLio
{
    internal static class MenuDog
    {
        /// <summary>
        /// Gates Tick completely; it is also set false when the model fails to load, so nothing
        /// retries until the next Scene call.
        /// </summary>
        private static bool _inMenu;
        private static GameObject _root;
        private static Transform _model, _body, _head, _tail;
        private static readonly Transform[] _legs = new Transform[4];
        /// <summary>
        /// Rest rotations in the same FL, FR, BL, BR order as _legs; Animate composes onto these
        /// each frame instead of accumulating onto the current pose.
        /// </summary>
        private static readonly Quaternion[] _legRot = new Quaternion[4];
        private static Quaternion _bodyRot, _headRot, _tailRot;
        private static Vector3 _modelPos;
        /// <summary>
        /// Both are in unscaled seconds: _nextTry throttles spawn attempts and _nextFollow
        /// throttles Place.
        /// </summary>
        private static float _nextTry, _nextFollow;
        private static Breed _breed;
        private static Transform _av;
        private static string _name;

        internal static void Scene(string name)
        {
            // Clearing first means a pet from the previous scene never carries over, even when the
            // new scene is also the menu.
            Clear();
            _inMenu = name == "Menu";
            if (_inMenu) _nextTry = Time.unscaledTime + 0.5f;
        }

        private static void Clear()
        {
            if (_root != null) UnityEngine.Object.Destroy(_root);
            _root = null; _tail = _head = _body = _model = _av = null;
        }

        internal static void Tick()
        {
            if (!_inMenu) return;
            if (_root == null)
            {
                // Example: Scene at t=10 sets 10.5; a failed attempt at 10.5 pushes the next one
                // to 11.5.
                if (Time.unscaledTime < _nextTry) return;
                _nextTry = Time.unscaledTime + 1f;
                Spawn();
                return;
            }
            // If the avatar is destroyed or hidden, the pet is torn down and a fresh avatar is
            // searched for a second later.
            if (_av == null || !_av.gameObject.activeInHierarchy) { Clear(); _nextTry = Time.unscaledTime + 1f; return; }
            if (Time.unscaledTime >= _nextFollow) { _nextFollow = Time.unscaledTime + 0.5f; Place(); }
            Animate();
        }

        private static Transform Find(Transform t, string name)
        {
            if (t == null) return null;
            // Matches the exact name or the name plus a dot suffix, so "Head.001" matches "Head"
            // but "Headband" does not; the search is depth-first and returns the first hit in
            // child order.
            if (t.name == name || t.name.StartsWith(name + ".", StringComparison.Ordinal)) return t;
            for (int i = 0; i < t.childCount; i++)
            {
                var f = Find(t.GetChild(i), name);
                if (f != null) return f;
            }
            return null;
        }

        // The camera the main menu is drawing with - the main one if it's live, otherwise the active
        // on-screen camera (no render texture) with the highest depth.
        private static Camera MenuCam()
        {
            var m = Camera.main;
            if (m != null && m.isActiveAndEnabled) return m;
            Camera best = null;
            try
            {
                foreach (var c in Camera.allCameras)
                {
                    // Cameras drawing into render textures are skipped; on equal depth the earlier
                    // camera is kept.
                    if (c == null || !c.isActiveAndEnabled || c.targetTexture != null) continue;
                    if (best == null || c.depth > best.depth) best = c;
                }
            }
            catch { }
            return best;
        }

        // The nearest main-menu avatar visible on screen for the dog to sit beside. Null if there isn't one.
        private static Transform MenuAvatar(Camera cam)
        {
            Transform best = null; float bestDepth = float.MaxValue;
            try
            {
                foreach (var av in UnityEngine.Object.FindObjectsByType<Il2CppScheduleOne.AvatarFramework.Avatar>(FindObjectsSortMode.None))
                {
                    if (av == null || !av.gameObject.activeInHierarchy) continue;
                    if (av.transform.root.name.StartsWith("S1API_")) continue;
                    // The point tested is one unit above the avatar's origin. Viewport margins of
                    // 0.1 horizontally and 0.2 vertically let a partly off-screen avatar count,
                    // and z <= 0 rejects anything behind the camera.
                    var v = cam.WorldToViewportPoint(av.transform.position + Vector3.up);
                    if (v.z <= 0f || v.x < -0.1f || v.x > 1.1f || v.y < -0.2f || v.y > 1.2f) continue;
                    // z is the distance along the camera's forward axis, so the smallest one is
                    // the nearest avatar.
                    if (v.z < bestDepth) { bestDepth = v.z; best = av.transform; }
                }
            }
            catch { }
            return best;
        }

        private static void Place()
        {
            var cam = MenuCam();
            if (cam == null || _av == null || _root == null) return;
            var cr = cam.transform.right; cr.y = 0; cr.Normalize();                 // toward the camera's right (screen right)
            var fwd = cam.transform.position - _av.position; fwd.y = 0; fwd.Normalize();   // avatar -> camera
            // Example: 0.85 units along the flattened camera right plus 0.25 toward the camera,
            // with the height corrected below.
            var pos = _av.position + cr * 0.85f + fwd * 0.25f;                      // a step out to the side, a touch toward it
            // If no hit qualifies, the dog stays at the avatar's own height.
            float gy = _av.position.y;
            bool ground = false;
            try
            {
                // The ray starts 1.5 units above the spot and is 4 long, so it reaches 2.5 units
                // below it.
                foreach (var h in Physics.RaycastAll(pos + Vector3.up * 1.5f, Vector3.down, 4f))
                {
                    if (h.collider == null || h.collider.isTrigger) continue;
                    // Skip anything belonging to the avatar or our own dog, and hits too far from the avatar's
                    // feet; the hits come in no set order, so the highest remaining one is the ground.
                    if (h.collider.transform.IsChildOf(_av) || h.collider.transform.IsChildOf(_root.transform)) continue;
                    // Only surfaces within 0.6 units above or below the avatar's feet count, which
                    // keeps out ceilings and lower floors.
                    if (Mathf.Abs(h.point.y - _av.position.y) >= 0.6f) continue;
                    if (!ground || h.point.y > gy) { gy = h.point.y; ground = true; }
                }
            }
            catch { }
            pos.y = gy;
            _root.transform.position = pos;
            // Blends 30% from the camera direction toward -cr, which points back toward the
            // avatar, so the dog mostly faces the viewer but is angled toward its owner.
            var face = Vector3.Slerp(fwd, -cr, 0.3f).normalized;                    // face the camera a bit, not dead-on
            _root.transform.rotation = Quaternion.LookRotation(face, Vector3.up);
        }

        // The first pet in the newest save under UserData/MiviLio/Saves, else a random breed.
        private static Breed YourPet(out string name)
        {
            name = null;
            try
            {
                string dir = Path.Combine(MelonLoader.Utils.MelonEnvironment.UserDataDirectory, "MiviLio", "Saves");
                if (Directory.Exists(dir))
                {
                    var files = new List<FileInfo>(new DirectoryInfo(dir).GetFiles("*.json"));
                    // Newest first by last write time, so the most recently written save wins.
                    files.Sort((a, b) => b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc));
                    foreach (var f in files)
                    {
                        try
                        {
                            using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(f.FullName));
                            // A file that can't be read or parsed, or lacks these keys, only skips
                            // to the next file because of the per-file catch.
                            if (!doc.RootElement.TryGetProperty("Data", out var data)) continue;
                            // The "MiviLio" cell holds a JSON string containing a serialized
                            // list, so it is parsed a second time.
                            if (!data.TryGetProperty("MiviLio", out var cell) || cell.ValueKind != System.Text.Json.JsonValueKind.String) continue;
                            var pets = System.Text.Json.JsonSerializer.Deserialize<List<PetData>>(cell.GetString());
                            if (pets == null || pets.Count == 0) continue;
                            // The name may be null or empty; Spawn's log line then falls back to
                            // "a <breed>".
                            name = pets[0].Name;
                            return Pets.BreedOf(pets[0].Breed);
                        }
                        catch { }
                    }
                }
            }
            catch { }
            // The int overload of Random.Range excludes its maximum, so this picks index 0, 1 or
            // 2.
            return Pets.Breeds[UnityEngine.Random.Range(0, 3)];
        }

        private static void Spawn()
        {
            var cam = MenuCam();
            if (cam == null) return;
            _av = MenuAvatar(cam);
            if (_av == null) return;                // no one on the main menu right now - wait for it to show up
            _breed = YourPet(out _name);
            _root = new GameObject("MiviLio_MenuPet");
            // Placed right away so the model appears beside the avatar instead of at the origin
            // for a frame.
            Place();
            try
            {
                _model = GltfLoader.LoadEmbedded(_breed.Model, _root.transform).transform;
                var cube = Find(_model, "Cube"); if (cube != null) UnityEngine.Object.Destroy(cube.gameObject);
                foreach (var c in _model.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.Destroy(c);
                foreach (var rend in _model.GetComponentsInChildren<Renderer>(true)) rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                _body = Find(_model, "Body"); _head = Find(_model, "Head"); _tail = Find(_model, "Tail");
                string[] legs = { "LegFL", "LegFR", "LegBL", "LegBR" };
                // A missing bone stays null and Animate skips it; only found bones get a rest
                // rotation recorded.
                for (int i = 0; i < 4; i++) { _legs[i] = Find(_model, legs[i]); if (_legs[i] != null) _legRot[i] = _legs[i].localRotation; }
                if (_body != null) _bodyRot = _body.localRotation;
                if (_head != null) _headRot = _head.localRotation;
                if (_tail != null) _tailRot = _tail.localRotation;
                // The rest position is recorded so the crouch and bob are offsets from it rather
                // than drifting.
                _modelPos = _model.localPosition;
                PetsCore.Log.Msg("Natasha's Pets: " + (string.IsNullOrEmpty(_name) ? "a " + _breed.Label : _name + " the " + _breed.Label) + " is keeping you company on the main menu.");
            }
            catch (Exception e)
            {
                PetsCore.Log.Warning("Natasha's Pets: the menu pet didn't load (" + e.Message + ").");
                // Setting _inMenu false stops Tick from retrying a load that failed.
                Clear(); _inMenu = false;
            }
        }

        // Sitting pose with idle head, bob and tail motion - on the model only (the root is positioned by Place()).
        private static void Animate()
        {
            if (_model == null) return;
            float t = Time.unscaledTime;
            // The model is lowered by 30% of this to sit: 0.06 units for a cat, 0.126 for a dog.
            float height = _breed.Cat ? 0.20f : 0.42f;
            for (int i = 0; i < 4; i++)
            {
                if (_legs[i] == null) continue;
                // Indices 2 and 3 are the back legs, BL and BR.
                float swing = i >= 2 ? -75f : 0f;                                   // back legs folded under
                _legs[i].localRotation = _legRot[i] * Quaternion.Euler(swing, 0, 0);
            }
            // An amplitude of 0.005 units with a period of 2π/1.6, about 3.9 seconds.
            float bob = Mathf.Sin(t * 1.6f) * 0.005f;
            _model.localPosition = _modelPos + new Vector3(0, -height * 0.3f + bob, 0);
            if (_body != null) _body.localRotation = _bodyRot * Quaternion.Euler(-22f, 0, 0);
            // Pitch swings -8±3 degrees, yaw ±18 and roll ±4, each at its own frequency so the
            // head motion doesn't repeat in lockstep.
            if (_head != null) _head.localRotation = _headRot * Quaternion.Euler(-8 + Mathf.Sin(t * 0.5f) * 3f, Mathf.Sin(t * 0.35f) * 18f, Mathf.Sin(t * 0.8f) * 4f);
            if (_tail != null)
            {
                float wig = _breed.Cat ? Mathf.Sin(t * 2.2f) * 20f : Mathf.Sin(t * 12f) * 30f;  // cat: slow swish · dog: fast wag
                // A cat's tail is also pitched 10 degrees on top of the swish.
                _tail.localRotation = _tailRot * Quaternion.Euler(_breed.Cat ? 10f : 0f, wig, 0);
            }
        }
    }
}
