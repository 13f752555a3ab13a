/*
 * Gives police dogs to some of the officers on foot patrol near the player, keeps each dog beside
 * its officer every frame, and can start a body search when the player carries illegal items.
 * Update drives the whole cycle. Every two seconds Scan picks officers, then every Dog is ticked,
 * and any dog whose Tick returns false is destroyed; after that Lookout lets the player's own K9
 * pet growl. Scent is the single measure of carried contraband, used by the dogs, by Lookout and
 * by DevState. Init must run before Update, because Scan reads the preference entries that Init
 * creates.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppFishNet.Object;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Quests;
using MelonLoader;
using S1API.Money;
using UnityEngine;
using Color = UnityEngine.Color;
using Object = UnityEngine.Object;
using Player = Il2CppScheduleOne.PlayerScripts.Player;
using Quaternion = UnityEngine.Quaternion;
using Random = UnityEngine.Random;
using Vector3 = UnityEngine.Vector3;

namespace MiviLio;

internal static class K9
{
    /// <summary>
    /// One spawned dog tied to one officer. Rest rotations of the model parts are captured at load,
    /// so every animation frame applies its offsets on top of the rest pose rather than piling them
    /// up.
    /// </summary>
    private sealed class Dog
    {
        /// <summary>
        /// Leg order is front-left, front-right, back-left, back-right; Animate relies on this
        /// order for its diagonal gait and for the hind-leg scaling.
        /// </summary>
        private readonly Transform[] _legs = new Transform[4];
        private readonly Quaternion[] _legRot = new Quaternion[4];
        private PoliceOfficer _officer;
        private Transform _root, _model, _body, _head, _tail;
        private Quaternion _bodyRot, _headRot, _tailRot;
        private Vector3 _modelPos;
        private Vector3 _last;
        /// <summary>
        /// While Time.time is below _alertUntil the dog faces the player and sits. _sniffAt is this
        /// dog's own sniff cooldown.
        /// </summary>
        private float _phase, _speed, _alertUntil, _sniffAt;

        /// <summary>
        /// Measured once in Make; _sitAmt blends from 0 (standing) to 1 (fully seated).
        /// </summary>
        internal PetSit.Pose _sitPose;
        private float _sitAmt;

        /// <summary>
        /// Places the dog at the same heel offset Tick uses (0.8 m behind, 0.6 m right), so it
        /// doesn't slide in on its first frame. It removes the "Cube" part and every collider, so
        /// the model has no physics presence. On any exception it logs, tears down the partial
        /// object and returns null; Scan then stores nothing, so that officer is tried again on a
        /// later scan.
        /// </summary>
        internal static Dog Make(PoliceOfficer o, Transform parent)
        {
            var d = new Dog { _officer = o };
            try
            {
                var go = new GameObject("K9_" + o.name);
                go.transform.SetParent(parent, false);
                d._root = go.transform;
                d._root.position = o.transform.position - o.transform.forward * 0.8f +
                                   o.transform.right * 0.6f;
                d._model = GltfLoader.LoadEmbedded("pet_dog_gsd.glb", d._root).transform;
                var cube = Find(d._model, "Cube");
                if (cube != null) Object.Destroy(cube.gameObject);
                foreach (var col in d._model.GetComponentsInChildren<Collider>(true))
                    Object.Destroy(col);
                d._body = Find(d._model, "Body");
                d._head = Find(d._model, "Head");
                d._tail = Find(d._model, "Tail");
                string[] legNames = { "LegFL", "LegFR", "LegBL", "LegBR" };
                for (var i = 0; i < 4; i++)
                {
                    d._legs[i] = Find(d._model, legNames[i]);
                    if (d._legs[i] != null) d._legRot[i] = d._legs[i].localRotation;
                }

                if (d._body != null) d._bodyRot = d._body.localRotation;
                if (d._head != null) d._headRot = d._head.localRotation;
                if (d._tail != null) d._tailRot = d._tail.localRotation;
                d._modelPos = d._model.localPosition;
                Vest(d._root, d._body, d._model, new Color(0.06f, 0.09f, 0.20f));
                d._sitPose = PetSit.Measure(d._body, d._legs, 31f);
                // Seeded here so the first speed sample in Tick is near zero instead of a jump
                // from the origin.
                d._last = d._root.position;
                return d;
            }
            catch (Exception e)
            {
                PetsCore.Log.Warning("Natasha's Pets: police dog didn't load (" + e.Message + ").");
                d.Destroy();
                return null;
            }
        }

        /// <summary>
        /// Depth-first pre-order search that returns the first node named exactly name, or name
        /// followed by a dot suffix. For example, "Head.001" matches "Head", but "Header" does not.
        /// </summary>
        private static Transform Find(Transform t, string name)
        {
            if (t == null) return null;
            if (t.name == name || t.name.StartsWith(name + ".", StringComparison.Ordinal)) return t;
            for (var i = 0; i < t.childCount; i++)
            {
                var r = Find(t.GetChild(i), name);
                if (r != null) return r;
            }

            return null;
        }

        /// <summary>
        /// Returns false to ask Update to destroy this dog. That happens when the officer is gone
        /// or inactive, is more than 120 m from the player, or when anything throws. Counting an
        /// active body search as patrol keeps the dog heeling and allowed to sniff during a search.
        /// </summary>
        internal bool Tick(Vector3 me)
        {
            try
            {
                if (_officer == null || _root == null || !_officer.gameObject.activeInHierarchy) return false;
                var patrol = false;
                try
                {
                    patrol = (_officer.FootPatrolBehaviour != null && _officer.FootPatrolBehaviour.Active) ||
                             (_officer.BodySearchBehaviour != null && _officer.BodySearchBehaviour.Active);
                }
                catch
                {
                }

                var op = _officer.transform.position;
                // Scan only adds dogs within 90 m, so this 120 m cut-off leaves a margin that
                // stops dogs being made and dropped at one boundary.
                if (Vector3.Distance(op, me) > 120f) return false;
                var dt = Time.deltaTime;
                var alert = Time.time < _alertUntil;
                var p = _root.position;
                var inVehicle = false;
                try
                {
                    inVehicle = _officer.IsInVehicle;
                }
                catch
                {
                }

                // An officer in a vehicle who isn't patrolling leaves the dog sitting where it is.
                // The dog is removed only once it is out of view, so it never vanishes on screen.
                if (!patrol && inVehicle)
                {
                    if (!Seen(p, me)) return false;
                    Animate(true);
                    return true;
                }

                if (alert)
                {
                    Face(me);
                }
                else
                {
                    // Heel behind the officer on his right side, so she walks with him and turns when he does.
                    var target = op - _officer.transform.forward * 0.8f + _officer.transform.right * 0.6f;
                    // Height is ignored so the distance and step are horizontal; the ground
                    // raycast below sets y.
                    var diff = target - p;
                    diff.y = 0f;
                    var dist = diff.magnitude;
                    // Speed is 2.2 times the gap, capped at 5.5 m/s on patrol or 8 m/s otherwise.
                    // For example, a 2 m gap gives 4.4 m/s, and a 5 m gap gives 11, which is
                    // clamped to 5.5. Min(sp*dt, dist) keeps the step from overshooting the heel
                    // point.
                    if (dist > 12f && !Seen(p, me)) p = target; // off screen: jump to heel
                    else if (dist > 0.2f)
                    {
                        var sp = Mathf.Clamp(dist * 2.2f, 0f, patrol ? 5.5f : 8f);
                        p += diff.normalized * Mathf.Min(sp * dt, dist);
                        Face(p + diff);
                    }
                    else
                    {
                        Face(p + _officer.transform.forward);
                    }
                }

                // Casts 3 m down from 1.2 m above the dog. The mask skips Unity's layer 2 (Ignore
                // Raycast), and trigger colliders are ignored. A hit on the dog's own hierarchy is
                // rejected; with no usable ground the officer's height is used.
                if (Physics.Raycast(p + Vector3.up * 1.2f, Vector3.down, out var hit, 3f, ~(1 << 2),
                        QueryTriggerInteraction.Ignore) && !hit.collider.transform.IsChildOf(_root))
                    p.y = hit.point.y;
                else p.y = op.y;
                _root.position = p;
                var v = p - _last;
                v.y = 0f;
                // Measured speed is smoothed by 20% per frame, with a guard against zero dt. A
                // snap to heel makes a spike that then decays, and Animate reads this value to
                // pick the gait.
                _speed = Mathf.Lerp(_speed, dt > 0f ? v.magnitude / dt : 0f, 0.2f);
                _last = p;

                // Two cooldowns must both allow a sniff: this dog's twenty seconds and the shared
                // one from Sniffed. The dog's own cooldown restarts even when the roll fails.
                if (patrol && !alert && Time.time >= _sniffAt && CanSniff &&
                    Vector3.Distance(p, me) < SniffRange)
                {
                    _sniffAt = Time.time + 20f; // each dog sniffs at most every twenty seconds
                    var s = Scent();
                    // Scent is used as a probability: a value of 0.85 means an 85% chance this
                    // sniff triggers a search.
                    if (s > 0f && Random.value < s)
                    {
                        Sniffed(); // and the shared cooldown holds for all dogs
                        _alertUntil = Time.time + 8f;
                        Alert(_officer);
                    }
                }

                Animate(alert);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// True when the point is within 60 m, in front of the camera, and inside the viewport with
        /// a 10% margin. With no camera, or on an exception, it reports seen, so the dog is neither
        /// teleported nor removed.
        /// </summary>
        private static bool Seen(Vector3 p, Vector3 me)
        {
            try
            {
                if (Vector3.Distance(p, me) > 60f) return false;
                var cam = Camera.main;
                if (cam == null) return true;
                var v = cam.WorldToViewportPoint(p + Vector3.up * 0.4f);
                return v.z > 0f && v.x > -0.1f && v.x < 1.1f && v.y > -0.1f && v.y < 1.1f;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Turns only around the vertical axis at a rate of 8 times deltaTime. Tiny direction
        /// vectors are skipped so LookRotation never receives a zero vector.
        /// </summary>
        private void Face(Vector3 p)
        {
            var d = p - _root.position;
            d.y = 0f;
            if (d.sqrMagnitude > 0.001f)
                _root.rotation = Quaternion.Slerp(_root.rotation, Quaternion.LookRotation(d),
                    Time.deltaTime * 8f);
        }

        /// <summary>
        /// As speed rises from 0.5 to 5 m/s, gait rate goes from 6 to 14 radians per second and leg
        /// swing from 25 to 40 degrees. At 2.75 m/s both are halfway: rate 10, swing 32.5. The
        /// +,-,-,+ signs move diagonal legs together.
        /// </summary>
        private void Animate(bool sit)
        {
            if (_model == null) return;
            var t = Time.time;
            var walking = _speed > 0.2f && !sit;
            _phase += Time.deltaTime * (walking ? Mathf.Lerp(6f, 14f, Mathf.InverseLerp(0.5f, 5f, _speed)) : 0f);
            var amp = walking ? Mathf.Lerp(25f, 40f, Mathf.InverseLerp(0.5f, 5f, _speed)) : 0f;
            var af = walking ? Mathf.Sin(_phase) * amp : 0f;

            // Blend into the measured sit pose: legs swing by the pose's front and back angles,
            // the hind legs shorten, the body drops and pitches.
            _sitAmt = Mathf.MoveTowards(_sitAmt, sit ? 1f : 0f, Time.deltaTime * 2.5f);
            // At 2.5 per second a full sit takes 0.4 s, eased by SmoothStep. If the pose
            // measurement failed, legs and body stay standing, but the head and tail still switch
            // to their sitting motion.
            var sitBlend = _sitPose.Ok ? Mathf.SmoothStep(0f, 1f, _sitAmt) : 0f;
            float[] angles = { af + _sitPose.Front * sitBlend, -af + _sitPose.Front * sitBlend, -af + _sitPose.Back * sitBlend, af + _sitPose.Back * sitBlend };
            for (var i = 0; i < 4; i++)
                if (_legs[i] != null)
                {
                    _legs[i].localRotation = _legRot[i] * Quaternion.Euler(angles[i], 0f, 0f);
                    // Only the hind legs (indices 2 and 3) shrink toward BackScale while sitting.
                    _legs[i].localScale = new Vector3(1f, i >= 2 ? Mathf.Lerp(1f, _sitPose.BackScale, sitBlend) : 1f, 1f);
                }

            // The absolute sine bounces the body up to 2 cm, twice per gait cycle.
            var bounce = walking ? Mathf.Abs(Mathf.Sin(_phase)) * 0.02f : 0f;
            _model.localPosition = _modelPos + new Vector3(0f, -_sitPose.Drop * sitBlend + bounce, 0f);
            if (_body != null) _body.localRotation = _bodyRot * Quaternion.Euler(-_sitPose.Pitch * sitBlend, 0f, 0f);
            // Sitting tilts the head with the body pitch and adds a quick downward bob. Standing
            // nods gently, with a higher head while walking, and sways from side to side.
            if (_head != null)
                _head.localRotation = _headRot * Quaternion.Euler(
                    sit ? _sitPose.Pitch * 0.8f * sitBlend - 14f + Mathf.Abs(Mathf.Sin(t * 9f)) * -8f :
                    (walking ? 12f : 4f) + Mathf.Sin(t * 2.3f) * 6f,
                    sit ? 0f : Mathf.Sin(t * 0.9f) * 14f, 0f);
            if (_tail != null)
                _tail.localRotation = _tailRot *
                                      Quaternion.Euler(sit ? 20f : 0f,
                                          Mathf.Sin(t * (sit ? 16f : 6f)) * (sit ? 30f : 10f), 0f);
        }

        /// <summary>
        /// Clearing _root makes any later Tick return false, so a destroyed dog is dropped rather
        /// than moved.
        /// </summary>
        internal void Destroy()
        {
            try
            {
                if (_root != null) Object.Destroy(_root.gameObject);
            }
            catch
            {
            }

            _root = null;
        }
    }

    private const float SniffRange = 4f;
    private static MelonPreferences_Entry<bool> _on;
    private static MelonPreferences_Entry<float> _share;

    /// <summary>
    /// Keyed by each officer's native pointer. NoDog holds officers that lost the share roll, so
    /// they are skipped until Reset clears both sets.
    /// </summary>
    private static readonly Dictionary<IntPtr, Dog> Dogs =
        new Dictionary<IntPtr, Dog>();

    private static readonly HashSet<IntPtr> NoDog = new HashSet<IntPtr>();
    /// <summary>
    /// Time stamps for the next scan, the next allowed sniff by any dog, and the next Lookout
    /// check.
    /// </summary>
    private static float _nextScan, _nextSniffAny, _nextGrowl;
    private static GameObject _root;

    // One cooldown shared by all police dogs, whatever the pack size.
    internal static bool CanSniff => Time.time >= _nextSniffAny;

    /// <summary>
    /// Reuses existing preference entries if present. If the Harmony patch fails, only deal tips
    /// are lost; dogs still work.
    /// </summary>
    internal static void Init(MelonMod mod)
    {
        var cat = MelonPreferences.GetCategory("MiviLio") ??
                  MelonPreferences.CreateCategory("MiviLio", "Natasha's Pets");
        _on = cat.GetEntry<bool>("PoliceDogs") ??
              cat.CreateEntry("PoliceDogs", true, "Police dogs",
                  "Some officers on foot patrol walk a police dog that can smell what you're carrying.");
        _share = cat.GetEntry<float>("PoliceDogShare") ??
                 cat.CreateEntry("PoliceDogShare", 0.3f, "Police dog share",
                     "How many officers on foot walk a dog (0 to 1).");
        try
        {
            mod.HarmonyInstance.Patch(AccessTools.Method(typeof(Customer), "ProcessHandover"),
                prefix: new HarmonyMethod(typeof(K9), nameof(HandoverPrefix)));
        }
        catch (Exception e)
        {
            PetsCore.Log.Warning("Natasha's Pets: deal tips are off (" + e.Message + ").");
        }
    }

    /// <summary>
    /// Destroys every dog, then their shared parent, and forgets the NoDog rolls so officers are
    /// judged again with the current share.
    /// </summary>
    internal static void Reset()
    {
        foreach (var d in Dogs.Values) d.Destroy();
        Dogs.Clear();
        NoDog.Clear();
        if (_root != null) Object.Destroy(_root);
        _root = null;
    }

    // How strongly the illegal items on the hotbar smell, 0 to 1; stealthier packaging masks them.
    internal static float Scent()
    {
        float s = 0f;
        try
        {
            var inv = PlayerSingleton<PlayerInventory>.Instance;
            if (ReferenceEquals(inv, null) || inv.hotbarSlots == null) return 0f;
            foreach (var slot in inv.hotbarSlots)
            {
                var it = slot?.ItemInstance;
                var d = it?.Definition;
                if (ReferenceEquals(d, null) || d.legalStatus == ELegalStatus.Legal) continue;
                float v = 0.85f;
                var pi = it.TryCast<ProductItemInstance>();
                if (!ReferenceEquals(pi, null) && !ReferenceEquals(pi.AppliedPackaging, null))
                    v = Mathf.Clamp(0.85f - 0.22f * (int)pi.AppliedPackaging.StealthLevel, 0.15f, 0.85f);
                if (v > s) s = v;
            }
        }
        catch
        {
        }

        return s;
    }

    /// <summary>
    /// The toggle only stops new dogs from being made; dogs already spawned keep ticking.
    /// </summary>
    internal static void Update()
    {
        var p = Player.Local;
        if (ReferenceEquals(p, null)) return;
        var me = p.transform.position;
        if (_on != null && _on.Value && Time.time >= _nextScan)
        {
            _nextScan = Time.time + 2f;
            Scan(me);
        }

        // Failed dogs are gathered first, because removing from a Dictionary while enumerating it
        // throws.
        var dead = new List<IntPtr>();
        foreach (var kv in Dogs)
            if (!kv.Value.Tick(me))
                dead.Add(kv.Key);
        foreach (var k in dead)
        {
            Dogs[k].Destroy();
            Dogs.Remove(k);
        }

        Lookout(me);
    }

    // Gives a dog to a steady share of nearby officers on foot patrol, picked by a hash of their ID.
    private static void Scan(Vector3 myPos)
    {
        try
        {
            var all = PoliceOfficer.Officers;
            if (all == null) return;
            for (var i = 0; i < all.Count; i++)
            {
                var o = all[i];
                if (ReferenceEquals(o, null) || !o.gameObject.activeInHierarchy) continue;
                var ptr = o.Pointer;
                if (Dogs.ContainsKey(ptr) || NoDog.Contains(ptr)) continue;
                if (Vector3.Distance(o.transform.position, myPos) > 90f) continue;
                var on = false;
                try
                {
                    on = o.FootPatrolBehaviour != null && o.FootPatrolBehaviour.Active;
                }
                catch
                {
                }

                if (!on) continue;
                var id = "";
                try
                {
                    id = o.ID ?? o.FirstName ?? "";
                }
                catch
                {
                }

                // The hash starts at 17 and, for each character, multiplies by 31 and adds it,
                // wrapping on overflow. Its last two digits, 0 to 99, must fall below share times
                // 100. With share 0.3 and ID "A", h is 17*31+65 = 592, giving 92, which is not
                // below 30, so no dog. The same ID always gets the same answer.
                var h = 17;
                foreach (var c in id) h = h * 31 + c;
                if (Mathf.Abs(h % 100) >= Mathf.RoundToInt(Mathf.Clamp01(_share.Value) * 100f))
                {
                    NoDog.Add(ptr);
                    continue;
                }

                // The shared parent is created lazily, the first time an officer wins a dog.
                if (_root == null) _root = new GameObject("MiviLio_K9");
                var d = Dog.Make(o, _root.transform);
                if (d != null) Dogs[ptr] = d;
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Notifies the player and starts the officer's networked body search on the local player's
    /// code; failures are only logged.
    /// </summary>
    internal static void Alert(PoliceOfficer o)
    {
        try
        {
            var p = Player.Local;
            if (ReferenceEquals(p, null) || ReferenceEquals(o, null)) return;
            ElleFen.FortifyApi.Notify("Police dog", "The police dog smelled something on you.");
            o.BeginBodySearch_Networked(p.PlayerCode);
        }
        catch (Exception e)
        {
            PetsCore.Log.Warning("Natasha's Pets: police dog search failed (" + e.Message + ").");
        }
    }

    /// <summary>
    /// A single cooldown for all dogs: no dog can trigger another search for 25 seconds after one
    /// triggers.
    /// </summary>
    internal static void Sniffed()
    {
        _nextSniffAny = Time.time + 25f;
    }

    /// <summary>
    /// Returns the first K9-breed pet in Pets.All within range, so list order decides when several
    /// qualify.
    /// </summary>
    private static Pet HelperNear(Vector3 myPos, float range)
    {
        foreach (var p in Pets.All)
            if (p?.Root != null && p.Breed.K9 && Vector3.Distance(p.Root.position, myPos) <= range)
                return p;
        return null;
    }

    // A nearby helper K9 growls when police are within 30 m while you're carrying; once a minute at most.
    private static void Lookout(Vector3 myPos)
    {
        if (Time.time < _nextGrowl) return;
        var helper = HelperNear(myPos, 15f);
        if (helper == null)
        {
            _nextGrowl = Time.time + 3f;
            return;
        }

        _nextGrowl = Time.time + 2f;
        if (Scent() <= 0f) return;
        try
        {
            var all = PoliceOfficer.Officers;
            if (all == null) return;
            for (var i = 0; i < all.Count; i++)
            {
                var o = all[i];
                if (ReferenceEquals(o, null) || !o.gameObject.activeInHierarchy) continue;
                var d = Vector3.Distance(o.transform.position, myPos);
                if (d > 30f) continue;
                ElleFen.FortifyApi.Notify(helper.Data.Name,
                    $"{helper.Data.Name} is growling: police {Mathf.RoundToInt(d)} m away, and you're carrying.");
                helper.Greet();
                _nextGrowl = Time.time + 60f;
                break;
            }
        }
        catch
        {
        }
    }

    // A helper K9 near the player at a handover earns a tip of a tenth of the payment.
    private static void HandoverPrefix(Customer __instance, Contract contract,
        Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.ItemFramework.ItemInstance> items,
        bool handoverByPlayer)
    {
        try
        {
            if (!handoverByPlayer || ReferenceEquals(contract, null)) return;
            var p = Player.Local;
            if (ReferenceEquals(p, null)) return;
            var helper = HelperNear(p.transform.position, 12f);
            if (helper == null) return;
            var tip = Mathf.Round(contract.Payment * 0.1f);
            if (tip < 1f) return;
            Money.ChangeCashBalance(tip, true, true);
            helper.Greet();
            ElleFen.FortifyApi.Notify(helper.Data.Name, $"The customer loved {helper.Data.Name}: +${tip:N0} tip.");
        }
        catch
        {
        }
    }

    // A dog's vest: a flat box on the body's chest, coloured c. Decoration only.
    internal static void Vest(Transform root, Transform body, Transform model, Color c)
    {
        try
        {
            var v = GameObject.CreatePrimitive(PrimitiveType.Cube);
            Object.Destroy(v.GetComponent<Collider>());
            v.name = "K9Vest";
            var anchor = body != null ? body : model;
            var r = anchor.GetComponentInChildren<Renderer>();
            var chest = r != null ? r.bounds.center : root.position + Vector3.up * 0.55f;
            v.transform.SetParent(anchor, true); // keep world placement; the scale below undoes the parent's lossy scale
            v.transform.position = chest + root.up * 0.09f;
            v.transform.rotation = root.rotation;
            var ls = anchor.lossyScale;
            v.transform.localScale = new Vector3(0.24f / Mathf.Max(0.001f, Mathf.Abs(ls.x)),
                0.1f / Mathf.Max(0.001f, Mathf.Abs(ls.y)), 0.34f / Mathf.Max(0.001f, Mathf.Abs(ls.z)));
            // The material is requested under a key built from the colour's hash.
            v.GetComponent<Renderer>().sharedMaterial = Models.Mat("k9vest_" + c.GetHashCode(), c);
        }
        catch
        {
        }
    }

    /// <summary>
    /// One-line debug summary: dog count, active officers, officers on foot patrol, current scent,
    /// and the number of K9 helper pets.
    /// </summary>
    public static string DevState()
    {
        var active = 0;
        var onFoot = 0;
        try
        {
            var all = PoliceOfficer.Officers;
            for (var i = 0; all != null && i < all.Count; i++)
            {
                var o = all[i];
                if (ReferenceEquals(o, null) || !o.gameObject.activeInHierarchy) continue;
                active++;
                try
                {
                    if (o.FootPatrolBehaviour != null && o.FootPatrolBehaviour.Active) onFoot++;
                }
                catch
                {
                }
            }
        }
        catch
        {
        }

        return
            $"dogs {Dogs.Count}, officers {active}, on foot {onFoot}, scent {Scent():0.00}, helper pets {Pets.All.FindAll(p => p.Breed.K9).Count}";
    }
}
