/*
 * Gives some nearby police officers on foot patrol a vested dog model that follows them, animates
 * it, and lets it sniff the local player's hotbar for illegal items, which starts a body search by
 * its handler. Update runs every frame: every two seconds Scan decides which officers get a dog by
 * hashing their ID against the configured share, then each Dog's Tick moves it and reports whether
 * to keep it, and dogs that report false are destroyed. A shared cooldown spaces sniffs across all
 * dogs. Init creates the preferences and patches Customer.ProcessHandover so a nearby pet whose
 * breed is flagged K9 earns a tip, and Lookout uses those pets to warn about nearby police.
 */
using HarmonyLib;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Police;
using MelonLoader;
using System.Reflection;
using UnityEngine;
using S1 = Il2CppScheduleOne;

namespace MiviLio
{
    /// <summary>
    /// Police dogs. Some police walk a K-9: a police-blue German Shepherd that runs beside an
    /// officer on foot patrol and can smell a player carrying something illegal, which gets
    /// the player searched.
    /// </summary>
    internal static class K9
    {
        /// <summary>
        /// Straight-line distance, in metres, within which a dog on foot can try to sniff the
        /// player.
        /// </summary>
        private const float SniffRange = 4f;

        /// <summary>
        /// Gates only new scans: with it off, dogs that already exist keep ticking until Tick drops
        /// them.
        /// </summary>
        private static MelonPreferences_Entry<bool> _on;
        private static MelonPreferences_Entry<float> _share;

        /// <summary>A dog walking beside one officer, keyed by the officer's native pointer.</summary>
        private sealed class Dog
        {
            /// <summary>
            /// The handler; Tick gives up and returns false once this is null or inactive.
            /// </summary>
            private S1.Police.PoliceOfficer _officer;
            /// <summary>
            /// Found by name in Make; any of them may be null, and every use checks first.
            /// </summary>
            private Transform _root, _model, _body, _head, _tail;
            private readonly Transform[] _legs = new Transform[4];
            /// <summary>
            /// Rest-pose local rotations captured in Make; Animate always composes its offsets onto
            /// these, so angles never build up from frame to frame.
            /// </summary>
            private readonly Quaternion[] _legRot = new Quaternion[4];
            private Quaternion _bodyRot, _headRot, _tailRot;
            /// <summary>
            /// _modelPos is the model's rest offset under the root; _last is the previous frame's
            /// root position, used to measure speed.
            /// </summary>
            private Vector3 _modelPos, _last;
            /// <summary>
            /// _phase drives the gait cycle, _speed is a smoothed ground speed in m/s, and
            /// _alertUntil and _sniffAt are Time.time deadlines.
            /// </summary>
            private float _phase, _speed, _alertUntil, _sniffAt;

            /// <summary>
            /// Builds the dog under the shared parent; on any failure it destroys the partly built
            /// object and returns null, which Scan skips.
            /// </summary>
            internal static Dog Make(S1.Police.PoliceOfficer o, Transform parent)
            {
                var d = new Dog { _officer = o };
                try
                {
                    // Name includes the officer's name, which makes dogs easy to tell apart in the
                    // hierarchy.
                    var root = new GameObject("K9_" + o.name);
                    root.transform.SetParent(parent, false);
                    d._root = root.transform;
                    // Start just off the officer's flank rather than on top of him.
                    d._root.position = o.transform.position - o.transform.forward * 0.8f
                                     + o.transform.right * 0.6f;

                    // The loader attaches the loaded model under the dog's root.
                    d._model = GltfLoader.LoadEmbedded("pet_dog_gsd.glb", d._root).transform;
                    // A node named "Cube", or with a dotted suffix as Find allows, is removed if
                    // present, and every collider in the model is destroyed.
                    var cube = Find(d._model, "Cube");
                    if (cube != null) Object.Destroy(cube.gameObject);
                    foreach (var c in d._model.GetComponentsInChildren<Collider>(true)) Object.Destroy(c);

                    d._body = Find(d._model, "Body");
                    d._head = Find(d._model, "Head");
                    d._tail = Find(d._model, "Tail");
                    var legNames = new[] { "LegFL", "LegFR", "LegBL", "LegBR" };
                    // Legs are in the order front-left, front-right, back-left, back-right, which
                    // the pitch table in Animate relies on; a missing leg stays null.
                    for (int i = 0; i < 4; i++)
                    {
                        d._legs[i] = Find(d._model, legNames[i]);
                        if (d._legs[i] != null) d._legRot[i] = d._legs[i].localRotation;
                    }
                    if (d._body != null) d._bodyRot = d._body.localRotation;
                    if (d._head != null) d._headRot = d._head.localRotation;
                    if (d._tail != null) d._tailRot = d._tail.localRotation;
                    d._modelPos = d._model.localPosition;

                    // Dark blue vest over the body, or over the whole model when no Body node is
                    // found.
                    Vest(d._root, d._body, d._model, new Color(0.06f, 0.09f, 0.20f));
                    // Seeds the speed sample, so the first Tick does not measure a jump from the
                    // origin.
                    d._last = d._root.position;
                    return d;
                }
                catch (System.Exception ex)
                {
                    PetsCore.Log.Warning($"Natasha's Pets: police dog didn't load ({ex.Message}).");
                    // Destroy tolerates the partly built root.
                    d.Destroy();
                    return null;
                }
            }

            /// <summary>
            /// Depth-first search that returns the first match in pre-order; a node matches on its
            /// exact name or the name plus a dot suffix, so "Body.001" matches "Body" but "BodyFur"
            /// does not.
            /// </summary>
            private static Transform Find(Transform t, string name)
            {
                if (t == null) return null;
                if (t.name == name || t.name.StartsWith(name + ".", System.StringComparison.Ordinal)) return t;
                for (int i = 0; i < t.childCount; i++)
                {
                    var f = Find(t.GetChild(i), name);
                    if (f != null) return f;
                }
                return null;
            }

            /// <summary>Returns false once the officer is gone, so the caller can forget her.</summary>
            internal bool Tick(Vector3 me)
            {
                try
                {
                    // A false return makes Update destroy this dog and forget the officer's entry.
                    if (_officer == null || _root == null || !_officer.gameObject.activeInHierarchy) return false;

                    // A handler who is body-searching counts as on foot, so the dog keeps walking
                    // beside him during a search.
                    bool onFoot = false;
                    try
                    {
                        onFoot = (_officer.FootPatrolBehaviour != null && _officer.FootPatrolBehaviour.Active)
                              || (_officer.BodySearchBehaviour != null && _officer.BodySearchBehaviour.Active);
                    }
                    catch { }
                    var oPos = _officer.transform.position;
                    // Scan only adds dogs within 90 m but drops them past 120 m, so a dog is not
                    // made and removed over and over at one edge; the officer is not put in NoDog,
                    // so he can get a dog again later.
                    if (Vector3.Distance(oPos, me) > 120f) return false; // off in the distance; leave him be

                    float dt = Time.deltaTime;
                    bool alert = Time.time < _alertUntil;

                    Vector3 next = _root.position;
                    bool inCar = false;
                    try { inCar = _officer.IsInVehicle; } catch { }

                    // The dog sits in place with no movement or ground check; once it is off
                    // screen or beyond 60 m it is removed.
                    if (!onFoot && inCar)
                    {
                        // The officer's in a car: sit while in view, otherwise let the dog go.
                        if (!Seen(next, me)) return false;
                        Animate(true);
                        return true;
                    }

                    // An alerted dog stays where it is and turns toward the player.
                    if (alert)
                    {
                        Face(me);
                    }
                    else
                    {
                        // Same flank offset as at spawn: 0.8 m behind and 0.6 m to the officer's
                        // right.
                        Vector3 want = oPos - _officer.transform.forward * 0.8f + _officer.transform.right * 0.6f;
                        Vector3 to = want - next; to.y = 0f;
                        float gap = to.magnitude;
                        // Snaps straight to its place when more than 12 m behind and out of view,
                        // so the jump is not seen.
                        if (gap > 12f && !Seen(next, me))
                        {
                            next = want; // an officer out of sight for a moment shouldn't lose his dog
                        }
                        else if (gap > 0.2f)
                        {
                            // Speed grows with the gap: 2 m gives 4.4 m/s, while 3 m would give
                            // 6.6 and is capped at 5.5 on foot; the Min with gap keeps it from
                            // overshooting.
                            float canStep = Mathf.Clamp(gap * 2.2f, 0f, onFoot ? 5.5f : 8f);
                            next += to.normalized * Mathf.Min(canStep * dt, gap);
                            // Looks along the direction of travel.
                            Face(next + to);
                        }
                        else
                        {
                            // Close enough: stands and faces where the officer faces.
                            Face(next + _officer.transform.forward);
                        }
                    }

                    // Stand on whatever ground is below; fall back to the officer's height.
                    if (Physics.Raycast(next + Vector3.up * 1.2f, Vector3.down, out var hit, 3f, ~(1 << 2), QueryTriggerInteraction.Ignore)
                        && !hit.collider.transform.IsChildOf(_root))
                        next.y = hit.point.y;
                    else
                        next.y = oPos.y;

                    // Height comes from the ground ray above when it hits something other than the
                    // dog itself, otherwise from the officer.
                    _root.position = next;

                    // Horizontal speed only, blended 20% toward each frame's sample so the gait
                    // does not flicker when the frame rate spikes.
                    Vector3 mv = next - _last; mv.y = 0f;
                    _speed = Mathf.Lerp(_speed, dt > 0f ? mv.magnitude / dt : 0f, 0.2f);
                    _last = next;

                    // Only a dog on foot and not already alerted sniffs, and only when the shared
                    // cooldown allows it and the player is inside SniffRange.
                    if (onFoot && !alert && Time.time >= _sniffAt && CanSniff && Vector3.Distance(next, me) < SniffRange)
                    {
                        // The per-dog 20 s wait applies after every attempt; the shared 25 s
                        // cooldown applies only after a hit.
                        _sniffAt = Time.time + 20f;
                        // Scent is used straight as a chance: 0.85 means an 85% chance of a hit.
                        float scent = K9.Scent();
                        if (scent > 0f && Random.value < scent)
                        {
                            Sniffed();
                            // For 8 s the dog stops following, faces the player and sits.
                            _alertUntil = Time.time + 8f;
                            Alert(_officer);
                        }
                    }

                    Animate(alert);
                    return true;
                }
                catch { return false; }
            }

            /// <summary>
            /// True when within 60 m and in front of the camera, inside the viewport padded by 10%
            /// on each side; with no main camera it reports seen.
            /// </summary>
            private static bool Seen(Vector3 p, Vector3 me)
            {
                try
                {
                    if (Vector3.Distance(p, me) > 60f) return false;
                    var cam = Camera.main;
                    if (cam == null) return true;
                    Vector3 v = cam.WorldToViewportPoint(p + Vector3.up * 0.4f);
                    return v.z > 0f && v.x > -0.1f && v.x < 1.1f && v.y > -0.1f && v.y < 1.1f;
                }
                catch { return true; /* can't tell; fail open so the dog still works for you */ }
            }

            /// <summary>
            /// Turns toward the point only in the horizontal plane; near-zero directions are
            /// ignored, so LookRotation never gets a zero vector. At 60 fps the slerp covers about
            /// 13% of the remaining turn each frame.
            /// </summary>
            private void Face(Vector3 p)
            {
                Vector3 d = p - _root.position; d.y = 0f;
                if (d.sqrMagnitude > 0.001f)
                    _root.rotation = Quaternion.Slerp(_root.rotation, Quaternion.LookRotation(d), Time.deltaTime * 8f);
            }

            /// <summary>Run, stand, sit. A sat dog and a running dog must not look alike.</summary>
            private void Animate(bool sit)
            {
                if (_model == null) return;
                float t = Time.time;
                // Below 0.2 m/s the dog counts as standing, so the legs stop and the phase
                // freezes.
                bool running = _speed > 0.2f && !sit;
                // Gait rate goes from 6 to 14 rad/s as speed goes from 0.5 to 5 m/s; at 2.75 m/s
                // it is 10.
                _phase += Time.deltaTime * (running ? Mathf.Lerp(6f, 14f, Mathf.InverseLerp(0.5f, 5f, _speed)) : 0f);
                float swing = running ? Mathf.Sin(_phase) * Mathf.Lerp(25f, 40f, Mathf.InverseLerp(0.5f, 5f, _speed)) : 0f;
                float sitAmt = sit ? 1f : 0f;
                // Front-left and back-right swing together against the other diagonal pair, a
                // trot; when sitting the back legs fold by a further 75 degrees.
                float[] pitch = { swing, -swing, -swing - 75f * sitAmt, swing - 75f * sitAmt };
                for (int i = 0; i < 4; i++)
                    if (_legs[i] != null) _legs[i].localRotation = _legRot[i] * Quaternion.Euler(pitch[i], 0f, 0f);

                float bob = running ? Mathf.Abs(Mathf.Sin(_phase)) * 0.02f : 0f;
                // Sitting lowers the model by 0.126; running adds a bounce of up to 0.02 twice per
                // stride.
                _model.localPosition = _modelPos + new Vector3(0f, -0.126f * sitAmt + bob, 0f);
                if (_body != null) _body.localRotation = _bodyRot * Quaternion.Euler(-22f * sitAmt, 0f, 0f);
                // Sitting gives a quick downward nod; otherwise the head pitches slightly, more
                // when running, and sways slowly left and right.
                if (_head != null)
                    _head.localRotation = _headRot * Quaternion.Euler(
                        sit ? -14f + Mathf.Abs(Mathf.Sin(t * 9f)) * -8f : (running ? 12f : 4f) + Mathf.Sin(t * 2.3f) * 6f,
                        sit ? 0f : Mathf.Sin(t * 0.9f) * 14f, 0f);
                // The tail is raised and wags faster and wider when sitting than when standing or
                // running.
                if (_tail != null)
                    _tail.localRotation = _tailRot * Quaternion.Euler(sit ? 20f : 0f, Mathf.Sin(t * (sit ? 16f : 6f)) * (sit ? 30f : 10f), 0f);
            }

            internal void Destroy()
            {
                // Clearing _root makes a later Tick return false and a second Destroy do nothing.
                try { if (_root != null) Object.Destroy(_root.gameObject); } catch { }
                _root = null;
            }
        }

        /// <summary>
        /// Keyed by the officer's native pointer rather than the managed wrapper object.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<System.IntPtr, Dog> Dogs = new();
        /// <summary>
        /// Officers who lost the share roll; only Reset clears this, so the roll is not repeated
        /// for them.
        /// </summary>
        private static System.Collections.Generic.HashSet<System.IntPtr> NoDog = new(); // officers we decided not to bring a dog

        internal static void Init(MelonMod mod)
        {
            // Reuses the category and entries when they exist and creates them otherwise; a new
            // share defaults to 0.3.
            var cat = MelonPreferences.GetCategory("MiviLio")
                      ?? MelonPreferences.CreateCategory("MiviLio", "Natasha's Pets");
            _on = cat.GetEntry<bool>("PoliceDogs") ?? cat.CreateEntry(
                "PoliceDogs", true, "Police dogs",
                "Some officers on foot patrol walk a police dog that can smell what you're carrying.");
            _share = cat.GetEntry<float>("PoliceDogShare") ?? cat.CreateEntry(
                "PoliceDogShare", 0.3f, "Police dog share",
                "How many officers on foot walk a dog (0 to 1).");

            try
            {
                // If patching fails, only the tips are lost; the dogs still work.
                mod.HarmonyInstance.Patch(
                    AccessTools.Method(typeof(Customer), nameof(Customer.ProcessHandover)),
                    prefix: new HarmonyMethod(typeof(K9), nameof(HandoverPrefix)));
            }
            catch (System.Exception ex) { PetsCore.Log.Warning($"Natasha's Pets: deal tips are off ({ex.Message})."); }
        }

        internal static void Reset()
        {
            foreach (var d in Dogs.Values) d.Destroy();
            Dogs.Clear();
            NoDog.Clear();
            // Also removes the shared parent object, which Scan makes again when needed.
            if (_root != null) Object.Destroy(_root);
            _root = null;
        }

        /// <summary>How likely a dog is to smell what you're carrying: 0..1.</summary>
        internal static float Scent()
        {
            // Result is the highest value over the hotbar slots only; legal items and empty slots
            // add nothing.
            float best = 0f;
            try
            {
                var inv = S1.DevUtilities.PlayerSingleton<PlayerInventory>.Instance;
                if (inv == null || inv.hotbarSlots == null) return 0f;

                foreach (var slot in inv.hotbarSlots)
                {
                    var item = slot?.ItemInstance;
                    var def = item?.Definition;
                    if (def == null || def.legalStatus == S1.Core.Items.Framework.ELegalStatus.Legal) continue;

                    // Base chance 0.85; packaging takes off 0.22 per stealth level, floored at
                    // 0.15: level 2 gives 0.41, level 4 gives 0.15.
                    float s = 0.85f;
                    var product = item.TryCast<S1.Product.ProductItemInstance>();
                    if (product != null && product.AppliedPackaging != null)
                        s = Mathf.Clamp(0.85f - 0.22f * (int)product.AppliedPackaging.StealthLevel, 0.15f, 0.85f);

                    if (s > best) best = s;
                }
            }
            catch { }
            return best;
        }

        internal static void Update()
        {
            var player = S1.PlayerScripts.Player.Local;
            if (player == null) return;
            var me = player.transform.position;

            // A scan runs at most every 2 s and only while police dogs are turned on.
            if (_on != null && _on.Value && Time.time >= _nextScan)
            {
                _nextScan = Time.time + 2f;
                Scan(me);
            }

            // Removals are collected first because the dictionary cannot change while it is being
            // enumerated.
            var gone = new System.Collections.Generic.List<System.IntPtr>();
            foreach (var kv in Dogs)
            {
                if (!kv.Value.Tick(me)) gone.Add(kv.Key);
            }
            foreach (var g in gone) { Dogs[g].Destroy(); Dogs.Remove(g); }

            // Called every frame; it limits itself with its own timer.
            Lookout(me);
        }

        private static float _nextScan;

        /// <summary>Give a share of the nearby officers on foot a dog.</summary>
        private static void Scan(Vector3 myPos)
        {
            try
            {
                // Skips officers already decided either way, those beyond 90 m, and those not on
                // foot patrol; a body search alone does not earn a dog here.
                var all = PoliceOfficer.Officers;
                if (all == null) return;
                for (int i = 0; i < all.Count; i++)
                {
                    var o = all[i];
                    if (o == null || !o.gameObject.activeInHierarchy) continue;
                    var ptr = o.Pointer;
                    if (Dogs.ContainsKey(ptr) || NoDog.Contains(ptr)) continue;
                    if (Vector3.Distance(o.transform.position, myPos) > 90f) continue;

                    bool onFoot = false;
                    try { onFoot = o.FootPatrolBehaviour != null && o.FootPatrolBehaviour.Active; }
                    catch { }
                    if (!onFoot) continue; // a dog walks with a walker; in a cruiser the dog isn't buckled in

                    string id = "";
                    try { id = o.ID ?? o.FirstName ?? ""; } catch { }
                    // Deterministic hash of the ID or first name, so the same officer always gets
                    // the same result. With share 0.3 the threshold is 30, so officers whose
                    // absolute hash mod 100 is 0 to 29 get a dog; an empty ID hashes to 17 and
                    // passes.
                    int h = 17; foreach (char ch in id) h = h * 31 + ch;
                    if (Mathf.Abs(h % 100) >= Mathf.RoundToInt(Mathf.Clamp01(_share.Value) * 100f))
                    {
                        NoDog.Add(ptr);
                        continue;
                    }

                    // The shared parent is made when the first dog needs it.
                    if (_root == null) _root = new GameObject("MiviLio_K9");
                    var dog = Dog.Make(o, _root.transform);
                    // A failed Make leaves the officer undecided, so the next scan tries again.
                    if (dog != null) Dogs[ptr] = dog;
                }
            }
            catch { }
        }

        /// <summary>The dog smelled something: his handler searches the player.</summary>
        internal static void Alert(PoliceOfficer o)
        {
            try
            {
                var player = S1.PlayerScripts.Player.Local;
                if (player == null || o == null) return;
                // The player is told first; then the officer is asked to start a networked body
                // search on the local player's code.
                ElleFen.FortifyApi.Notify("Police dog", "The police dog smelled something on you.");
                o.BeginBodySearch_Networked(player.PlayerCode);
            }
            catch (System.Exception ex) { PetsCore.Log.Warning($"Natasha's Pets: police dog search failed ({ex.Message})."); }
        }

        // One sniff at a time across all dogs.
        internal static bool CanSniff => Time.time >= _nextSniffAny;
        /// <summary>
        /// Shared 25 s gap after any successful sniff, across all dogs.
        /// </summary>
        internal static void Sniffed() => _nextSniffAny = Time.time + 25f;
        private static float _nextSniffAny;

        /// <summary>
        /// Parent for every dog, created on demand by Scan and destroyed by Reset.
        /// </summary>
        private static GameObject _root;
        private static float _nextGrowl;

        /// <summary>
        /// Returns the first pet in list order whose breed is flagged K9 within range, not the
        /// nearest one.
        /// </summary>
        private static Pet HelperNear(Vector3 myPos, float range)
        {
            foreach (var p in Pets.All)
                if (p?.Root != null && p.Breed.K9 && Vector3.Distance(p.Root.position, myPos) <= range) return p;
            return null;
        }

        /// <summary>
        /// A helper dog near you growls a warning when an officer is within 30 m while you're
        /// carrying something it can smell.
        /// </summary>
        private static void Lookout(Vector3 myPos)
        {
            // Checks again after 3 s when no helper is near and after 2 s otherwise; after a growl
            // it waits 60 s.
            if (Time.time < _nextGrowl) return;
            var dog = HelperNear(myPos, 15f);
            if (dog == null) { _nextGrowl = Time.time + 3f; return; }

            _nextGrowl = Time.time + 2f;
            if (Scent() <= 0f) return; // he only warns about what he can actually smell

            try
            {
                var all = PoliceOfficer.Officers;
                if (all == null) return;
                for (int i = 0; i < all.Count; i++)
                {
                    // Warns about the first listed officer within 30 m, not necessarily the
                    // closest.
                    var o = all[i];
                    if (o == null || !o.gameObject.activeInHierarchy) continue;
                    float d = Vector3.Distance(o.transform.position, myPos);
                    if (d > 30f) continue;

                    ElleFen.FortifyApi.Notify(dog.Data.Name, $"{dog.Data.Name} is growling: police {Mathf.RoundToInt(d)} m away, and you're carrying.");
                    dog.Greet();
                    _nextGrowl = Time.time + 60f;
                    return;
                }
            }
            catch { }
        }

        /// <summary>A customer who buys from you with a helper dog nearby tips 10% of the deal.</summary>
        private static void HandoverPrefix(Customer __instance, S1.Quests.Contract contract, Il2CppSystem.Collections.Generic.List<ItemInstance> items, bool handoverByPlayer)
        {
            // A prefix returning void, so the original handover always runs after it.
            try
            {
                // Only handovers made by the player with a contract are tipped, and only with a
                // helper within 12 m.
                if (!handoverByPlayer || contract == null) return;
                var player = S1.PlayerScripts.Player.Local;
                if (player == null) return;

                var helper = HelperNear(player.transform.position, 12f);
                if (helper == null) return;

                // 10% rounded: a payment of 250 tips 25, while a payment of 4 rounds to 0 and pays
                // no tip.
                float tip = Mathf.Round(contract.Payment * 0.1f);
                if (tip < 1f) return;

                S1API.Money.Money.ChangeCashBalance(tip, true, true);
                helper.Greet();
                ElleFen.FortifyApi.Notify(helper.Data.Name, $"The customer loved {helper.Data.Name}: +${tip:N0} tip.");
            }
            catch { /* never break a deal over a tip */ }
        }

        /// <summary>Blue police vest over the dog. Local transforms only.</summary>
        internal static void Vest(Transform root, Transform body, Transform model, Color c)
        {
            try
            {
                // A plain cube with its collider removed, sized and placed in world space and then
                // kept under the parent.
                var vest = GameObject.CreatePrimitive(PrimitiveType.Cube);
                Object.Destroy(vest.GetComponent<Collider>());
                vest.name = "K9Vest";
                var parent = body != null ? body : model;
                var r = parent.GetComponentInChildren<Renderer>();
                // Centred on the first renderer's bounds under the parent, or 0.55 above the root
                // when there is none.
                Vector3 at = r != null ? r.bounds.center : root.position + Vector3.up * 0.55f;
                // Size the vest in world units, whatever the parent's scale.
                vest.transform.SetParent(parent, true);
                // Raised 0.09 along the dog's up axis so it sits on top of the back.
                vest.transform.position = at + root.up * 0.09f;
                vest.transform.rotation = root.rotation;
                // Dividing by the parent's world scale gives a vest of 0.24 by 0.10 by 0.34 in
                // world units; the 0.001 floor avoids dividing by zero.
                var ls = parent.lossyScale;
                vest.transform.localScale = new Vector3(
                    0.24f / Mathf.Max(0.001f, Mathf.Abs(ls.x)),
                    0.10f / Mathf.Max(0.001f, Mathf.Abs(ls.y)),
                    0.34f / Mathf.Max(0.001f, Mathf.Abs(ls.z)));
                // Material is looked up by a key built from the colour's hash.
                vest.GetComponent<Renderer>().sharedMaterial = Models.Mat("k9vest_" + c.GetHashCode(), c);
            }
            catch { }
        }

        /// <summary>One-line state for debugging: what the dog system thinks it sees.</summary>
        public static string DevState()
        {
            // Counts dogs, active officers and officers on foot patrol, plus the current scent and
            // the number of K9-flagged pets.
            int dogs = Dogs.Count, off = 0, foot = 0;
            try
            {
                var all = PoliceOfficer.Officers;
                for (int i = 0; all != null && i < all.Count; i++)
                {
                    var o = all[i];
                    if (o == null || !o.gameObject.activeInHierarchy) continue;
                    off++;
                    try { if (o.FootPatrolBehaviour != null && o.FootPatrolBehaviour.Active) foot++; } catch { }
                }
            }
            catch { }
            return $"dogs {dogs}, officers {off}, on foot {foot}, scent {K9.Scent():0.00}, helper pets {Pets.All.FindAll(p => p.Breed.K9).Count}";
        }
    }
}
