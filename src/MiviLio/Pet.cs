/*
 * Runs one pet as a loaded model under a given parent. The model moves with a NavMeshAgent where
 * the navmesh reaches, and with raycast ground-following where it does not. Tick is the per-frame
 * entry: it runs FollowTick when Data.Mode is Pets.Follow and Think otherwise, then settles the pet on real
 * surfaces through KeepOnTop, FollowSurface and NotFloating, and finally Animate poses the bones.
 * Activities form a small state machine: Go starts a walk and stores the follow-up Act in _then,
 * Arrived reports the end of the walk, and StartActivity turns _then into a timed Do. A station of
 * bowls, bed and toy is built at the saved spot, and UseSupplies swaps placed items from Supplies
 * in for those starter pieces. Per-frame steps taken outside the agent are checked with
 * WallBetween first.
 */
using System;
using UnityEngine;
using UnityEngine.AI;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace MiviLio
{
    /// The live dog or cat: a bundled model that walks around on Natasha's navmesh. She
    /// picks where it is from the menu (following, at home, or roaming while she builds),
    /// and it fills its own days in between — food, water, a nap, the toy, sniffing round.
    internal sealed class Pet
    {
        /// <summary>
        /// Saved record for this pet: X/Y/Z and Yaw are the station spot, and Mode picks follow
        /// (Pets.Follow), roaming (Pets.Roam) or home (any other value, as Think reads it).
        /// </summary>
        internal readonly PetData Data;
        internal readonly Breed Breed;
        internal Transform Root;
        /// <summary>
        /// Agent height, 0.42 for a cat and 0.85 for a dog.
        /// </summary>
        internal float Height;

        /// <summary>
        /// Root of the loaded model; it stays null if loading threw, and then Animate does nothing.
        /// </summary>
        private Transform _model;
        private Transform _body;
        private Transform _head;
        private Transform _tail;
        private readonly Transform[] _legs = new Transform[4];
        /// <summary>
        /// Rest rotations captured at load; Animate multiplies its offsets onto these each frame,
        /// so poses never accumulate.
        /// </summary>
        private Quaternion _bodyRot, _headRot, _tailRot;
        private readonly Quaternion[] _legRot = new Quaternion[4];
        /// <summary>
        /// Rest local position of the model, which Animate lowers for lying and sitting and raises
        /// for the walking bob.
        /// </summary>
        private Vector3 _modelPos;
        private NavMeshAgent _agent;
        /// <summary>
        /// Set by PlaceAgent only when the spawn point found the navmesh within 6 units.
        /// </summary>
        private bool _onNav;

        /// <summary>
        /// Parent of the starter pieces; it is a sibling of Root, so each must be destroyed on its
        /// own.
        /// </summary>
        private GameObject _station;
        /// <summary>
        /// Current targets for eating, drinking, sleeping and play; UseSupplies may point them at
        /// placed items' spots instead of the starter pieces.
        /// </summary>
        private Transform _food, _water, _bed, _toy;
        /// <summary>
        /// World position where the current toy started; PlayTick keeps nudges within 2.5 units of
        /// it.
        /// </summary>
        private Vector3 _toyHome;
        // The pet's own starter bowls, bed and toy. If a placed bowl, bed or
        // toy is nearby, those stand in for the plastic ones.
        private Transform _starterFood, _starterWater, _starterBed, _starterToy;
        /// <summary>
        /// True when the bed is a placed one, so StartActivity perches her onto its spot.
        /// </summary>
        private bool _perchBed;
        /// <summary>
        /// Set for the scratch and cat-tower toys, which PlayTick swings in place instead of
        /// pushing.
        /// </summary>
        private bool _toyHangs;
        /// <summary>
        /// Falls back to the saved coordinates when the station object is gone.
        /// </summary>
        private Vector3 StationPos => _station != null ? _station.transform.position : new Vector3(Data.X, Data.Y, Data.Z);
        /// <summary>
        /// Set by Perch; while true, KeepOnTop will not hand her back to the navmesh. Go,
        /// ModeChanged and ComeTo clear it.
        /// </summary>
        private bool _perched;
        /// <summary>
        /// Earliest time UseSupplies will rescan without a new-toy request.
        /// </summary>
        private float _suppliesAt;

        private enum Act { Idle, Walk, Eat, Drink, Sleep, Potty, Play, Sniff, Sit, Greet }
        private Act _act = Act.Idle;
        /// <summary>
        /// Activity that StartActivity begins once the current walk ends.
        /// </summary>
        private Act _then = Act.Idle;
        /// <summary>
        /// End time of the current timed activity; zero makes Think choose again at once.
        /// </summary>
        private float _actUntil;
        private Vector3 _target;
        private bool _walking;
        /// <summary>
        /// Time after which a roaming pet may walk over and sit beside the player.
        /// </summary>
        private float _nextVisit;
        private bool _visiting;
        /// <summary>
        /// Throttles re-targeting in follow mode to at most every 0.5 s.
        /// </summary>
        private float _repath;
        /// <summary>
        /// Gait phase in radians, advanced by Animate; it starts random so several pets don't step
        /// in sync.
        /// </summary>
        private float _phase;
        /// <summary>
        /// Lying-down amount, from 0 (standing) to 1 (fully down).
        /// </summary>
        private float _lying;
        private float _wagUntil;
        /// <summary>
        /// Stuck detection: the time she last moved 0.2 units, and the position she moved from.
        /// </summary>
        private float _stuckSince;
        private Vector3 _lastPos;
        /// <summary>
        /// Next time KeepOnTop runs; it is spaced 0.15 s apart.
        /// </summary>
        private float _groundAt;
        /// <summary>
        /// True while the agent is disabled and raycasts alone keep her feet on surfaces.
        /// </summary>
        private bool _offMesh;
        /// <summary>
        /// Sit geometry measured from the model, plus the eased 0..1 amount she has sat down.
        /// </summary>
        private PetSit.Pose _sitPose;
        private float _sitAmt;

        /// <summary>
        /// The model loads first, then the station, then the agent, and ModeChanged resets the
        /// activity state last. A failed model load is only logged, so the pet still gets a station
        /// and an agent but no animation.
        /// </summary>
        public Pet(PetData d, Transform parent)
        {
            Data = d;
            Breed = Pets.BreedOf(d.Breed);
            Height = Breed.Cat ? 0.42f : 0.85f;

            var obj = new GameObject("Pet_" + d.Name);
            obj.transform.SetParent(parent, false);
            Root = obj.transform;
            var spawn = new Vector3(d.X, d.Y, d.Z);
            Root.position = spawn;

            try
            {
                // Any exception in this block, whether from loading or from finding parts, is
                // caught below and leaves the remaining parts unset.
                _model = GltfLoader.LoadEmbedded(Breed.Model, Root).transform;

                // The model ships with a unit cube it was built around.
                var cube = Find(_model, "Cube");
                if (cube != null) Object.Destroy(cube.gameObject);

                // With its colliders gone, the model blocks nothing; Mine also skips her own parts
                // in the ground raycasts.
                foreach (var c in _model.GetComponentsInChildren<Collider>(true))
                    Object.Destroy(c);
                foreach (var r in _model.GetComponentsInChildren<Renderer>(true))
                    r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;

                _body = Find(_model, "Body");
                _head = Find(_model, "Head");
                _tail = Find(_model, "Tail");
                // The order matters: Animate treats indices 0–1 as front and 2–3 as back, and it
                // pairs 0 with 3 and 1 with 2 as diagonals.
                string[] legNames = { "LegFL", "LegFR", "LegBL", "LegBR" };
                for (int i = 0; i < 4; i++)
                {
                    _legs[i] = Find(_model, legNames[i]);
                    if (_legs[i] != null) _legRot[i] = _legs[i].localRotation;
                }
                if (_body != null) _bodyRot = _body.localRotation;
                if (_head != null) _headRot = _head.localRotation;
                if (_tail != null) _tailRot = _tail.localRotation;
                _modelPos = _model.localPosition;
                if (Breed.K9) K9.Vest(Root, _body, _model, new Color(0.06f, 0.09f, 0.2f));

                // Animate reads Ok, LegLen, Front, Back, BackScale, Drop and Pitch from this
                // measured pose; the last argument differs by breed.
                _sitPose = PetSit.Measure(_body, _legs, Breed.Cat ? 30f : 31f);
            }
            catch (Exception e)
            {
                PetsCore.Log.Warning("Natasha's Pets: " + d.Name + "'s model didn't load (" + e.Message + ").");
            }

            // The station is built before the agent is placed, so the station pieces exist before
            // the first Tick.
            BuildStation();
            PlaceAgent(spawn);

            _phase = Random.value * 10f;
            // The first roaming visit to the player comes 40–90 s after creation.
            _nextVisit = Time.time + Random.Range(40f, 90f);
            // Clears the walk and activity state; if the pet is following, it also starts a 3 s
            // wag.
            ModeChanged();
        }

        /// <summary>
        /// Depth-first search by exact name, testing t itself first and returning the first match.
        /// </summary>
        private static Transform Find(Transform t, string name)
        {
            if (t == null) return null;
            if (t.name == name) return t;
            for (int i = 0; i < t.childCount; i++)
            {
                var f = Find(t.GetChild(i), name);
                if (f != null) return f;
            }
            return null;
        }

        // ---------- Walking ----------

        private void PlaceAgent(Vector3 at)
        {
            // If no navmesh lies within 6 units, she stays at the raw spot with _onNav false, is
            // not warped, and starts off the mesh, following the surfaces under her.
            if (NavMesh.SamplePosition(at, out NavMeshHit hit, 6f, NavMesh.AllAreas))
            {
                at = hit.position;
                _onNav = true;
            }
            _offMesh = !_onNav;
            Root.position = at;

            try
            {
                // If adding or configuring the agent throws, _agent becomes null, and Arrived then
                // walks her by hand.
                _agent = Root.gameObject.AddComponent<NavMeshAgent>();
                _agent.radius = Breed.Cat ? 0.15f : 0.25f;
                _agent.height = Height;
                _agent.baseOffset = 0f;
                _agent.speed = Breed.Cat ? 1.3f : 1.6f;
                _agent.angularSpeed = 360f;
                _agent.acceleration = 8f;
                _agent.stoppingDistance = 0.25f;
                _agent.autoBraking = true;
                // Without avoidance and at priority 99, the lowest importance, other agents don't
                // have to give way to her.
                _agent.obstacleAvoidanceType = ObstacleAvoidanceType.NoObstacleAvoidance;
                _agent.avoidancePriority = 99;
                // Warp only when the spot was sampled onto the navmesh; otherwise the agent isn't
                // placed on it.
                if (_onNav) _agent.Warp(at);
            }
            catch (Exception e)
            {
                PetsCore.Log.Warning("Natasha's Pets: " + Data.Name + " can't walk here (" + e.Message + ").");
                _agent = null;
            }
        }

        // ---------- The little station beside Natasha: food, water, a bed, a toy ----------

        private void BuildStation()
        {
            // Rebuilding destroys the old station together with all of its starter pieces.
            if (_station != null) Object.Destroy(_station);
            _station = new GameObject("PetStation_" + Data.Name);
            // Parented beside Root, not under it, so the bowls don't move when she does.
            _station.transform.SetParent(Root.parent, false);
            var at = new Vector3(Data.X, Data.Y, Data.Z);
            _station.transform.SetPositionAndRotation(at, Quaternion.Euler(0f, Data.Yaw, 0f));

            var bowl = Models.Mat("bowl", new Color(0.72f, 0.74f, 0.78f), metallic: 0.8f, smooth: 0.6f);
            var kibble = Models.Mat("kibble", new Color(0.45f, 0.27f, 0.12f), metallic: 0f, smooth: 0.1f);
            var water = Models.Mat("water", new Color(0.35f, 0.60f, 0.85f), metallic: 0f, smooth: 0.95f);
            var bedMat = Breed.Cat
                ? Models.Mat("catbed", new Color(0.55f, 0.35f, 0.6f), metallic: 0f, smooth: 0.1f)
                : Models.Mat("dogbed", new Color(0.55f, 0.15f, 0.15f), metallic: 0f, smooth: 0.1f);
            var cushion = Models.Mat("cushion", new Color(0.85f, 0.80f, 0.70f), metallic: 0f, smooth: 0.05f);
            var toyMat = Breed.Cat
                ? Models.Mat("yarn", new Color(0.95f, 0.45f, 0.65f), metallic: 0f, smooth: 0.1f)
                : Models.Mat("ball", new Color(0.85f, 0.85f, 0.10f), metallic: 0f, smooth: 0.4f);

            // bowlSize is the bowl width. The water bowl sits one width plus 0.08 to the right of the
            // food bowl; for a dog that is 0.55 + 0.24 + 0.08 = 0.87.
            float bowlSize = Breed.Cat ? 0.16f : 0.24f;
            _food = Bowl("Food", new Vector3(0.55f, 0f, 0.2f), bowlSize, bowl, kibble);
            _water = Bowl("Water", new Vector3(0.55f + bowlSize + 0.08f, 0f, 0.2f), bowlSize, bowl, water);

            // In station space the bed sits 0.9 to the left and the toy 1.1 ahead; the station's
            // Yaw turns the whole layout.
            float bedSize = Breed.Cat ? 0.55f : 0.95f;
            _bed = new GameObject("Bed").transform;
            _bed.SetParent(_station.transform, false);
            _bed.localPosition = new Vector3(-0.9f, 0f, 0f);
            // A Unity cylinder is 2 units tall, so a y scale of 0.05 at a height of 0.05 gives a
            // base exactly on the ground.
            Prim(PrimitiveType.Cylinder, _bed, new Vector3(0f, 0.05f, 0f), new Vector3(bedSize, 0.05f, bedSize), bedMat);
            Prim(PrimitiveType.Cylinder, _bed, new Vector3(0f, 0.09f, 0f), new Vector3(bedSize * 0.8f, 0.03f, bedSize * 0.8f), cushion);

            // A loose placed toy she was pushing goes back to its origin, as in UseSupplies, and
            // the new starter toy rolls.
            if (_toy != null && _toy != _starterToy && !_toyHangs)
            {
                try { _toy.localPosition = Vector3.zero; } catch { }
            }
            _toyHangs = false;
            _toy = new GameObject("Toy").transform;
            _toy.SetParent(_station.transform, false);
            _toy.localPosition = new Vector3(0f, 0f, 1.1f);
            float toySize = Breed.Cat ? 0.08f : 0.11f;
            Prim(PrimitiveType.Sphere, _toy, new Vector3(0f, toySize * 0.5f, 0f), Vector3.one * toySize, toyMat);

            // The pieces are grounded before _toyHome is recorded, so the toy's home includes the
            // real floor height.
            SnapToGround(_station.transform);
            _toyHome = _toy.position;

            // The starter pieces are kept so UseSupplies can fall back to them and hide or show
            // them.
            _starterFood = _food;
            _starterWater = _water;
            _starterBed = _bed;
            _starterToy = _toy;
            // Zero forces the next UseSupplies call to rescan at once.
            _suppliesAt = 0f;
        }

        // Natasha's bowls, bed and toys stand in for the plastic ones when she's put
        // any down. Without her placed items the pet gets its own back.
        private void UseSupplies(bool newToy)
        {
            // Before BuildStation has run there are no starter pieces to fall back on.
            if (_starterFood == null) return;
            if (!newToy && Time.time < _suppliesAt) return;
            _suppliesAt = Time.time + 2f;
            bool cat = Breed.Cat;

            var bed = Supplies.BedOf(Data.Id);
            _bed = bed != null ? Supplies.Spot(bed, "Sleep") : _starterBed;
            _perchBed = bed != null;
            _starterBed.gameObject.SetActive(bed == null);

            var pair = Supplies.NearestBowls(StationPos);
            _food = pair != null ? Supplies.Spot(pair, "Food") : _starterFood;
            _water = pair != null ? Supplies.Spot(pair, "Water") : _starterWater;
            _starterFood.gameObject.SetActive(pair == null);
            _starterWater.gameObject.SetActive(pair == null);

            var toys = Supplies.ToysNear(StationPos, cat);
            _starterToy.gameObject.SetActive(toys.Count == 0);
            if (toys.Count == 0)
            {
                // Back to the starter toy: reset its home and mark it as a toy that rolls.
                if (_toy != _starterToy) { _toy = _starterToy; _toyHome = _toy.position; _toyHangs = false; }
                return;
            }

            bool kept = false;
            // kept means the current toy is still one of the nearby placed toys.
            foreach (var p in toys) if (_toy != null && Supplies.Spot(p, "Toy") == _toy) kept = true;
            if (!newToy && kept) return;

            // The integer Random.Range excludes its max, so any index in the list can be picked.
            var pick = toys[Random.Range(0, toys.Count)];
            var next = Supplies.Spot(pick, "Toy");
            if (next == _toy) return;

            // A loose placed toy pushed around by PlayTick goes back to its parent's origin before
            // the pet moves on; errors, such as a destroyed toy, are ignored.
            if (_toy != null && _toy != _starterToy && !_toyHangs)
            {
                try { _toy.localPosition = Vector3.zero; } catch { }
            }

            _toy = next;
            // Only these two spec ids count as hanging toys.
            _toyHangs = pick.Spec.Id == "nps_scratch" || pick.Spec.Id == "nps_cattower";
            _toyHome = _toy.position;
        }

        /// <summary>
        /// A steel cylinder 0.06 tall with its base on the ground, plus a thin fill disc at 80% of
        /// its width set just below the rim.
        /// </summary>
        private Transform Bowl(string name, Vector3 local, float size, Material steel, Material fill)
        {
            var t = new GameObject(name).transform;
            t.SetParent(_station.transform, false);
            t.localPosition = local;
            Prim(PrimitiveType.Cylinder, t, new Vector3(0f, 0.03f, 0f), new Vector3(size, 0.03f, size), steel);
            Prim(PrimitiveType.Cylinder, t, new Vector3(0f, 0.055f, 0f), new Vector3(size * 0.8f, 0.006f, size * 0.8f), fill);
            return t;
        }

        /// <summary>
        /// DestroyImmediate is used because a plain Destroy waits until the end of the frame. The
        /// later SnapToGround call in BuildStation would otherwise hit the station's own pieces.
        /// </summary>
        private static void Prim(PrimitiveType type, Transform parent, Vector3 pos, Vector3 scale, Material m)
        {
            var g = GameObject.CreatePrimitive(type);
            var col = g.GetComponent<Collider>();
            if (col != null) Object.DestroyImmediate(col);
            g.transform.SetParent(parent, false);
            g.transform.localPosition = pos;
            g.transform.localScale = scale;
            g.GetComponent<Renderer>().sharedMaterial = m;
        }

        // Sets each piece of the station down on whatever is under it.
        private static void SnapToGround(Transform station)
        {
            // Casting from 0.8 above each piece over 2.5 units finds surfaces from 0.8 above to
            // 1.7 below it; the piece lands 5 mm over the hit.
            for (int i = 0; i < station.childCount; i++)
            {
                var piece = station.GetChild(i);
                if (Physics.Raycast(piece.position + Vector3.up * 0.8f, Vector3.down, out RaycastHit hit, 2.5f, -1, QueryTriggerInteraction.Ignore))
                    piece.position = new Vector3(piece.position.x, hit.point.y + 0.005f, piece.position.z);
            }
        }

        /// <summary>
        /// Moves the station 1.2 units in front of the player along the camera's flat forward,
        /// snapped to the navmesh within 3. The yaw faces the station back toward the player. The
        /// station is then rebuilt, and she walks over to eat.
        /// </summary>
        internal void MoveStationToPlayer()
        {
            var me = Pets.MePos;
            // With no main camera, world forward is used instead.
            var f = Camera.main != null ? Vector3.ProjectOnPlane(Camera.main.transform.forward, Vector3.up).normalized : Vector3.forward;
            var at = me + f * 1.2f;
            if (NavMesh.SamplePosition(at, out NavMeshHit hit, 3f, NavMesh.AllAreas)) at = hit.position;
            Data.X = at.x; Data.Y = at.y; Data.Z = at.z;
            Data.Yaw = Quaternion.LookRotation(-f).eulerAngles.y;

            // Leaving her at one of her own places makes that the pet's home.
            var prop = Pets.NearestOwned(out float far);
            // Home changes only when an owned property lies within 60 units.
            if (prop != null && far < 60f) Data.Home = prop.PropertyCode;

            BuildStation();
            Go(_food.position, Act.Eat);
        }

        /// <summary>
        /// With _actUntil zeroed, the next Think or FollowTick picks a fresh activity at once.
        /// </summary>
        internal void ModeChanged()
        {
            _perched = false;
            _visiting = false;
            _actUntil = 0f;
            _act = Act.Idle;
            _walking = false;
            // Back to her own pace, after running to catch up in follow mode.
            if (_agent != null) _agent.speed = Breed.Cat ? 1.3f : 1.6f;
            // Follow mode hides her while the player is in a vehicle; a new mode shows her, and
            // FollowTick hides her again if need be.
            if (!Root.gameObject.activeSelf) Root.gameObject.SetActive(true);
            // Switching into follow mode starts a 3 s wag.
            if (Data.Mode == Pets.Follow) Wag(3f);
        }

        internal void Greet()
        {
            Face(Pets.MePos);
            Wag(4f);
        }

        /// <summary>
        /// Greet counts as sitting in Animate and nods her head, and Think treats it as a 5 s timed
        /// activity.
        /// </summary>
        internal void BePetted()
        {
            Stop();
            Face(Pets.MePos);
            _act = Act.Greet;
            _actUntil = Time.time + 5f;
            Wag(5f);
        }

        /// <summary>
        /// Only ever extends the wag and never cuts a longer one short.
        /// </summary>
        private void Wag(float s) { _wagUntil = Mathf.Max(_wagUntil, Time.time + s); }

        // ---------- Does anything solid stand between us? ----------
        // Game walls aren't on the navmesh, so the agent happily walks straight through them.
        // Raycast for colliders our agent can't know about: static, and not a player or NPC.

        internal static bool WallBetween(Vector3 a, Vector3 b, Transform self)
        {
            var from = a + Vector3.up * 0.35f;
            var to = b + Vector3.up * 0.35f;
            var dir = to - from;
            float len = dir.magnitude;
            // Points this close together cannot have a wall between them.
            if (len < 0.01f) return false;

            try
            {
                foreach (var hit in Physics.RaycastAll(from, dir / len, len + 0.25f,
                                                       -1, QueryTriggerInteraction.Ignore))
                {
                    var c = hit.collider;
                    if (c == null) continue;
                    var t = c.transform;
                    if (self != null && t.IsChildOf(self)) continue;
                    if (c.attachedRigidbody != null && !c.attachedRigidbody.isKinematic) continue;
                    var n = t.root.name ?? "";
                    if (n.StartsWith("Player") || n == "NPCs") continue;
                    if (hit.normal.y > 0.6f) continue;   // standing on something is not a wall
                    return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Starts a walk toward where and records then. On the navmesh, the target is snapped
        /// within 2 units and handed to the agent. Otherwise the raw target is kept, and Arrived
        /// steps toward it in a straight line.
        /// </summary>
        private void Go(Vector3 where, Act then)
        {
            _perched = false;
            _then = then;
            _target = where;
            _walking = true;
            _act = Act.Walk;
            // Walking starts the stuck timer fresh.
            _stuckSince = Time.time;
            _lastPos = Root.position;

            if (_agent != null && _agent.isOnNavMesh)
            {
                if (NavMesh.SamplePosition(where, out NavMeshHit hit, 2f, NavMesh.AllAreas))
                    _target = hit.position;
                _agent.isStopped = false;
                _agent.SetDestination(_target);
            }
        }

        private void Stop()
        {
            _walking = false;
            if (_agent != null && _agent.isOnNavMesh) { _agent.isStopped = true; _agent.ResetPath(); }
        }

        /// <summary>
        /// Any walk in progress ends before the timed activity starts.
        /// </summary>
        private void Do(Act a, float secs)
        {
            Stop();
            _act = a;
            _actUntil = Time.time + secs;
        }

        /// <summary>
        /// Turns her yaw only, and ignores points within 0.1 units, where LookRotation would have
        /// no direction.
        /// </summary>
        private void Face(Vector3 p)
        {
            var d = p - Root.position; d.y = 0f;
            if (d.sqrMagnitude > 0.01f) Root.rotation = Quaternion.LookRotation(d);
        }

        // ---------- Does the ground still hold her up? ----------
        // Houses are off the navmesh, so we raycast instead.

        // Her own parts must never count as a surface she's standing on.
        private bool Mine(Collider c)
        {
            // A null collider is treated as her own, so callers skip it.
            if (c == null) return true;
            return c.transform.IsChildOf(Root);
        }

        // Is her body buried inside a solid object?
        private bool InsideSolid(out Collider solid)
        {
            solid = null;
            var centre = Root.position + Vector3.up * 0.25f;
            foreach (var c in Physics.OverlapSphere(centre, 0.08f, -1, QueryTriggerInteraction.Ignore))
            {
                if (Mine(c)) continue;
                if (c.GetComponentInParent<Rigidbody>() != null
                    && !c.GetComponentInParent<Rigidbody>().isKinematic) continue;
                // Only bulky things count — not a bowl or a thin rail.
                var bds = c.bounds;
                if (bds.size.x < 3f || bds.size.z < 3f) continue;
                if (bds.max.y - Root.position.y > 8f) continue; // far above would mean inside the building
                solid = c;
                return true;
            }
            return false;
        }

        // Highest thing below `from`, if any.
        private bool SurfaceBelow(Vector3 from, float dist, out float y)
        {
            y = 0f;
            float best = float.NegativeInfinity;
            // RaycastAll returns hits in no set order, so the highest one is tracked by hand.
            foreach (var hit in Physics.RaycastAll(from, Vector3.down, dist, -1, QueryTriggerInteraction.Ignore))
            {
                if (Mine(hit.collider)) continue;
                if (hit.point.y <= best) continue;
                best = hit.point.y;
            }
            if (float.IsNegativeInfinity(best)) return false;
            y = best;
            return true;
        }

        // Lowest surface at or just below p's height, looking down from fromY.
        // Nothing found, or too high to climb, means no.
        private bool SurfaceAbove(Vector3 p, float fromY, out float y)
        {
            y = 0f;
            float best = float.PositiveInfinity;
            foreach (var hit in Physics.RaycastAll(new Vector3(p.x, fromY, p.z), Vector3.down,
                                                   fromY - p.y + 0.6f, -1, QueryTriggerInteraction.Ignore))
            {
                if (Mine(hit.collider)) continue;
                if (hit.point.y < p.y - 0.05f || hit.point.y >= best) continue;
                best = hit.point.y;
            }
            if (float.IsPositiveInfinity(best) || best - p.y > 2.5f) return false; // too high to climb
            y = best;
            return true;
        }

        // Lifts her off the navmesh; from then on she stands on whatever is under her.
        internal void DevLift(float up)
        {
            if (_agent != null)
            {
                try { if (_agent.isOnNavMesh) _agent.ResetPath(); } catch { }
                _agent.enabled = false;
            }
            _offMesh = true;
            Root.position += Vector3.up * up;
        }

        // Come here: straight to Natasha's side, facing her.
        internal void ComeTo()
        {
            _perched = false;
            var me = Pets.Me;
            var mp = Pets.MePos;
            var facing = me != null ? me.transform : null;
            Vector3 at = mp + (facing != null ? -facing.forward * 1.2f + facing.right * 0.6f : Vector3.back * 1.2f);

            // If that spot is across a wall, refuse it and pick a side that isn't.
            if (facing != null && WallBetween(mp, at, Root))
            {
                Vector3 f = facing.forward, r = facing.right;
                // The offsets are tried in order, and the first one clear of walls wins; if all
                // are blocked, the first aim is kept.
                foreach (var offset in new[] {
                             -f * 1.2f, r * 1.2f, -r * 1.2f,
                             f * 1.2f + r * 0.5f, -f * 0.8f - r * 0.6f, f * 0.9f })
                {
                    if (!WallBetween(mp, mp + offset, Root)) { at = mp + offset; break; }
                }
            }

            // Find the floor under the spot we chose, so she lands at Natasha's height.
            if (SurfaceBelow(at + Vector3.up * 1f, 2.6f, out float surface)) at.y = surface;
            else at.y = mp.y;

            _walking = false;
            if (_agent != null)
            {
                // The navmesh is trusted only within 0.5 horizontally and 0.3 vertically, so it
                // can't land her on a floor above or below.
                bool onMesh = NavMesh.SamplePosition(at, out var nh, 0.5f, NavMesh.AllAreas)
                              && Mathf.Abs(nh.position.y - at.y) < 0.3f;

                try
                {
                    if (onMesh)
                    {
                        _agent.enabled = true;
                        _agent.Warp(nh.position);
                        _offMesh = false;
                    }
                    else
                    {
                        // Indoors, or up on a shelf: a navmesh snap would drop her on
                        // the floor, possibly outside the building. Put her where we
                        // looked, on top of whatever is under there.
                        if (_agent.isOnNavMesh) _agent.ResetPath();
                        _agent.enabled = false;
                        _offMesh = true;
                        // If a wall lies between, she stays where she is, but the agent is still
                        // disabled and she is left off the mesh.
                        if (!WallBetween(mp, at, Root)) Root.position = new Vector3(at.x, at.y + 0.005f, at.z);
                    }
                }
                catch { Root.position = at; _offMesh = true; }
            }
            else Root.position = at;

            // Follow mode hides her while the player is in a vehicle, so she is shown again here.
            if (!Root.gameObject.activeSelf) Root.gameObject.SetActive(true);
            Face(mp);
            Do(Act.Sit, 2f);
            _wagUntil = Time.time + 3f;
        }

        private float _floatCheck;

        // Off the navmesh nothing holds her up: if there's no floor right under her
        // feet, drop her onto whatever is further below.
        private void NotFloating()
        {
            if (Time.time < _floatCheck) return;
            _floatCheck = Time.time + 0.5f;
            try
            {
                if (_agent == null || !_agent.enabled || !_agent.isOnNavMesh)
                {
                    var p = Root.position;
                    if (!SurfaceBelow(p + Vector3.up * 0.3f, 0.7f, out _)
                        && SurfaceBelow(p + Vector3.up * 0.3f, 40f, out float y))
                        Root.position = new Vector3(p.x, y + 0.005f, p.z);
                }
            }
            catch { }
        }

        // It's both ways: onto a surface whose mesh doesn't stretch this far, and off
        // anything she's been buried inside.
        private void KeepOnTop()
        {
            try
            {
                // Buried in something? Stand on it. Only ever upward.
                if (InsideSolid(out Collider solid))
                {
                    float top = solid.bounds.max.y;
                    var pos = Root.position;
                    // A top 12 or more above her is not lifted to.
                    if (top - pos.y >= 12f) return;
                    if (!SurfaceAbove(pos, top + 0.5f, out float lift)) return;
                    // Only moves her upward: a surface no higher than her feet is left alone.
                    if (lift <= pos.y + 0.05f) return;
                    if (_agent != null) { try { if (_agent.isOnNavMesh) _agent.ResetPath(); } catch { } _agent.enabled = false; }
                    _offMesh = true;
                    Root.position = new Vector3(pos.x, lift + 0.005f, pos.z);
                    // Moving her resets the stuck timer, so the lift isn't counted as standing
                    // still.
                    if (_walking) _stuckSince = Time.time;
                    return;
                }

                if (!_offMesh) return;

                FollowSurface();

                // Only hand her back to the navmesh when the mesh underfoot is this floor.
                if (!_perched && _agent != null
                    && NavMesh.SamplePosition(Root.position, out NavMeshHit hit, 0.6f, NavMesh.AllAreas)
                    && Mathf.Abs(hit.position.y - Root.position.y) < 0.3f)
                {
                    _agent.enabled = true;
                    _agent.Warp(hit.position);
                    _offMesh = false;
                    // Resumes any walk in progress, now with the agent's pathing.
                    if (_walking) Go(_target, _then);
                }
            }
            catch { }
        }

        // Off the navmesh, so nothing else decides where her feet go: find the surface
        // below and settle on it.
        private void FollowSurface()
        {
            var pos = Root.position;
            if (SurfaceBelow(pos + Vector3.up * 0.6f, 1.6f, out float y))
                Root.position = new Vector3(pos.x, y + 0.005f, pos.z);
        }

        // ---------- The day ----------

        internal void Tick()
        {
            if (Root == null) return;
            var me = Pets.MePos;
            float toMe = Vector3.Distance(Root.position, me);

            // A pet that isn't following and is more than 90 units away runs nothing, not even
            // animation.
            if (Data.Mode != Pets.Follow && toMe > 90f) return; // don't simulate what Natasha can't see

            if (Data.Mode == Pets.Follow) FollowTick(me, toMe); else Think(me, toMe);

            // Keep her feet on whatever is actually under her.
            if (Time.time > _groundAt)
            {
                _groundAt = Time.time + 0.15f;
                KeepOnTop();
            }
            else if (_offMesh) FollowSurface();
            NotFloating();

            Animate();
        }

        /// <summary>
        /// Done when she isn't walking or is within 0.45 horizontally of the target. Off the mesh,
        /// each call moves her one step by hand. On the mesh, she is done when the path is within
        /// stopping distance plus 0.1. On or off it, she is done after 6 s without moving 0.2 units.
        /// </summary>
        private bool Arrived()
        {
            if (!_walking) return true;
            var d = Root.position - _target; d.y = 0f;
            if (d.magnitude < 0.45f) return true;

            // Walk on her own where the navmesh isn't.
            if (_agent == null || !_agent.isOnNavMesh)
            {
                var step = _target - Root.position; step.y = 0f;
                // The breed speeds match the agent's 1.3 for a cat and 1.6 for a dog.
                float speed = (Breed.Cat ? 1.3f : 1.6f) * Time.deltaTime;
                if (step.magnitude > 0.01f)
                {
                    Root.rotation = Quaternion.Slerp(Root.rotation, Quaternion.LookRotation(step), Time.deltaTime * 6f);
                    // Check a little beyond the step, and take the whole step or none of it.
                    var goal = Root.position + step.normalized * (Mathf.Min(speed, step.magnitude) + 0.3f);
                    if (!WallBetween(Root.position, goal, Root))
                        Root.position += step.normalized * Mathf.Min(speed, step.magnitude);
                }
            }
            else if (!_agent.pathPending && _agent.remainingDistance <= _agent.stoppingDistance + 0.1f) return true;

            // Give up if she hasn't moved for a while, as when a wall blocks her off the mesh.
            bool moved = (Root.position - _lastPos).sqrMagnitude > 0.04f;
            if (moved) { _lastPos = Root.position; _stuckSince = Time.time; }
            return Time.time - _stuckSince > 6f;
        }

        /// <summary>
        /// Ends a walk by starting _then, runs any timed activity until it ends, then chooses the
        /// next walk: roaming behaviour in Pets.Roam, or the station routine otherwise.
        /// </summary>
        private void Think(Vector3 me, float toMe)
        {
            // Mid-walk: check we arrived.
            if (_act == Act.Walk)
            {
                if (Arrived())
                {
                    _walking = false;
                    Stop();
                    StartActivity(_then, me);
                }
                return;
            }

            // Mid-activity.
            if (Time.time < _actUntil)
            {
                if (_act == Act.Play) PlayTick();
                // When the player is within 0.9, she edges away unless she is asleep.
                if (toMe < 0.9f && _act != Act.Sleep) StepAside(me);
                return;
            }

            // Activity finished: pick the next thing.
            if (_visiting)
            {
                _visiting = false;
                // After a visit to the player, the next one comes in 60–120 s.
                _nextVisit = Time.time + Random.Range(60f, 120f);
            }

            if (Data.Mode == Pets.Roam)
            {
                // "Roaming": she's building, so the pet keeps to its own patch — nosing
                // around, now and then coming over to sit by her.
                if (Time.time > _nextVisit && toMe < 45f)
                {
                    _visiting = true;
                    // Targets a spot 1.8 from the player on the pet's own side.
                    var side = me + (Root.position - me).normalized * 1.8f;
                    Go(side, Act.Sit);
                    return;
                }
                Go(RoamPoint(me), Random.value < 0.5f ? Act.Sniff : Act.Sit);
                return;
            }

            // At home: a day's orbit around the bowls, bed and toy.
            UseSupplies(false);
            float r = Random.value;
            if (r < 0.20f) Go(_food.position + (Root.position - _food.position).normalized * 0.35f, Act.Eat);
            else if (r < 0.38f) Go(_water.position + (Root.position - _water.position).normalized * 0.35f, Act.Drink);
            else if (r < 0.55f) Go(_bed.position, Act.Sleep);
            else if (r < 0.67f) Go(StationPos + Flat(Random.insideUnitCircle.normalized * Random.Range(4f, 8f)), Act.Potty);
            else if (r < 0.85f) { UseSupplies(true); Go(_toy.position + Flat(Random.insideUnitCircle.normalized * 0.5f), Act.Play); }
            else Go(StationPos + Flat(Random.insideUnitCircle * 5f), Act.Sniff);
        }

        // A 2D offset laid flat on the ground plane.
        private static Vector3 Flat(Vector2 v) { return new Vector3(v.x, 0f, v.y); }

        /// <summary>
        /// Tries up to 8 points 4–16 units from the station, skipping any within 4 of the player
        /// and keeping the first that snaps to the navmesh within 2. Otherwise it returns an
        /// unsnapped point within 3 of the station.
        /// </summary>
        private Vector3 RoamPoint(Vector3 me)
        {
            for (int i = 0; i < 8; i++)
            {
                var p = StationPos + Flat(Random.insideUnitCircle.normalized * Random.Range(4f, 16f));
                if (Vector3.Distance(p, me) < 4f) continue;
                if (NavMesh.SamplePosition(p, out NavMeshHit hit, 2f, NavMesh.AllAreas)) return hit.position;
            }
            return StationPos + Flat(Random.insideUnitCircle * 3f);
        }

        /// <summary>
        /// Turns the arrived-at intent into a timed activity. Sniff and any unlisted Act fall to
        /// the default, a 4–9 s sniff.
        /// </summary>
        private void StartActivity(Act a, Vector3 me)
        {
            switch (a)
            {
                case Act.Eat: Face(_food.position); Do(Act.Eat, Random.Range(8f, 12f)); break;
                case Act.Drink: Face(_water.position); Do(Act.Drink, Random.Range(5f, 8f)); break;
                case Act.Sleep:
                    Do(Act.Sleep, Random.Range(40f, 90f));
                    // Perch only acts within 1.2 of the bed, so a stuck walk that ended far away
                    // leaves her sleeping on the spot.
                    if (_perchBed) Perch(_bed.position);
                    break;
                case Act.Potty: Do(Act.Potty, 6f); break;
                case Act.Play: Face(_toy.position); Do(Act.Play, Random.Range(10f, 16f)); Wag(16f); break;
                case Act.Sit:
                    // On a visit she faces the player and wags for a 7 s sit; otherwise she sits
                    // for 6–14 s.
                    if (_visiting) { Face(me); Wag(6f); Do(Act.Sit, 7f); }
                    else Do(Act.Sit, Random.Range(6f, 14f));
                    break;
                default: Do(Act.Sniff, Random.Range(4f, 9f)); break;
            }
        }

        // Swings a hanging toy, or now and then nudges a loose one a little, keeping it
        // near where it started.
        private void PlayTick()
        {
            if (_toy == null) return;
            if (_toyHangs)
            {
                _toy.localRotation = Quaternion.Euler(
                    Mathf.Sin(Time.time * 5f) * 25f, 0f, Mathf.Cos(Time.time * 3.7f) * 15f);
                Face(_toy.position);
                return;
            }
            if (Random.value < Time.deltaTime * 0.8f)
            {
                var off = Root.forward * Random.Range(0.3f, 0.9f) + Root.right * Random.Range(-0.4f, 0.4f);
                var next = _toy.position + off;
                if (Vector3.Distance(next, _toyHome) < 2.5f)
                {
                    if (Physics.Raycast(next + Vector3.up * 0.8f, Vector3.down, out var hit, 2.5f, -1, QueryTriggerInteraction.Ignore))
                        next.y = hit.point.y + 0.005f;
                    _toy.position = next;
                }
                Face(_toy.position);
            }
            var d = _toy.position - Root.position; d.y = 0f;
            if (d.magnitude > 0.8f && !_walking && !WallBetween(Root.position, Root.position + d.normalized * 0.4f, Root)) Root.position += d.normalized * Time.deltaTime * 1.2f;
        }

        /// <summary>
        /// UseSupplies runs first so the report shows the current targets; it formats each as
        /// parent/name.
        /// </summary>
        internal string DevState()
        {
            string N(Transform t) => t == null ? "-" : (t.parent != null ? t.parent.name + "/" : "") + t.name;
            UseSupplies(false);
            return $"{Data.Name} act={_act} pos={Root.position} bed={N(_bed)} food={N(_food)} toy={N(_toy)} starterBed={_starterBed != null && _starterBed.gameObject.activeSelf}";
        }

        internal void DevSleep()
        {
            UseSupplies(false);
            Go(_bed.position, Act.Sleep);
        }

        internal void DevPlay()
        {
            UseSupplies(true);
            Go(_toy.position + Flat(Random.insideUnitCircle.normalized * 0.5f), Act.Play);
        }

        // Settles her straight onto a placed bed's spot, off the navmesh, if she's
        // close enough to it.
        private void Perch(Vector3 spot)
        {
            try
            {
                var d = spot - Root.position; d.y = 0f;
                if (d.magnitude > 1.2f) return;
                if (_agent != null) { try { if (_agent.isOnNavMesh) _agent.ResetPath(); } catch { } _agent.enabled = false; }
                _offMesh = true;
                _perched = true;
                Root.position = spot + Vector3.up * 0.005f;
            }
            catch { }
        }

        // Called when Natasha is right on top of her: give her some room.
        private void StepAside(Vector3 me)
        {
            var away = Root.position - me; away.y = 0f;
            if (away.sqrMagnitude < 0.01f) away = Root.right;
            if (!WallBetween(Root.position, Root.position + away.normalized * 0.4f, Root)) Root.position += away.normalized * Time.deltaTime * 2.5f;
        }

        // ---------- Follow mode: trotting at heel ----------

        private void FollowTick(Vector3 me, float toMe)
        {
            // Hidden while Natasha is in a vehicle, shown again once she's out.
            var player = Pets.Me;
            bool vehicle = false;
            try { vehicle = player != null && player.IsInVehicle; } catch { }
            if (vehicle)
            {
                Stop();
                Root.gameObject.SetActive(false);
                return;
            }
            if (!Root.gameObject.activeSelf) Root.gameObject.SetActive(true);

            // Pets spread out behind her, alternating sides.
            var facing = player != null ? player.transform : null;
            var behind = facing != null ? -facing.forward : Vector3.back;
            int idx = Pets.All.IndexOf(this);
            // Heel slots by list index: 0 → +25° at 2.2, 1 → −25° at 2.2, 2 → +47° at 2.7, 3 →
            // −47° at 2.7, rotated from the player's back direction.
            float side = (idx % 2 == 0 ? 1f : -1f) * (25f + 22f * (idx / 2));
            var heel = me + Quaternion.AngleAxis(side, Vector3.up) * behind * (2.2f + 0.5f * (idx / 2));

            if (toMe > 35f) // left behind: pop back quietly
            {
                var warp = heel;
                if (NavMesh.SamplePosition(warp, out NavMeshHit wh, 4f, NavMesh.AllAreas)) warp = wh.position;
                // Off the mesh, she is placed directly at the sampled spot.
                if (_agent != null && _agent.isOnNavMesh) _agent.Warp(warp);
                else Root.position = warp;
                Face(me);
                Do(Act.Sit, 1f);
                return;
            }

            // On a different floor than Natasha but close by: bring her straight over
            // instead of pathing.
            var gap = me - Root.position;
            float rise = gap.y;
            gap.y = 0f;
            // More than 2.2 units of height apart, yet under 25 horizontally, counts as a
            // different floor.
            if (Mathf.Abs(rise) > 2.2f && gap.magnitude < 25f) { ComeTo(); return; }

            if (toMe < 1.1f) { StepAside(me); _act = Act.Idle; return; }
            if (toMe > 3.4f)
            {
                // More than 9 away, she runs at 4 (cat) or 5 (dog); otherwise she moves at 1.6 or
                // 2.2.
                if (_agent != null) _agent.speed = toMe > 9f ? (Breed.Cat ? 4f : 5f) : (Breed.Cat ? 1.6f : 2.2f);
                if (!_walking || Time.time > _repath || Vector3.Distance(_target, heel) > 1.5f)
                {
                    _repath = Time.time + 0.5f;
                    Go(heel, Act.Sit);
                }
                // Called for its side effects: the manual step off the mesh, and stuck tracking.
                Arrived();
            }
            else
            {
                if (_walking && Arrived()) { Stop(); Face(me); Do(Act.Sit, 4f); }
                if (!_walking && Time.time > _actUntil)
                {
                    Face(me);
                    // When idle near the player, she sits 60% of the time and sniffs otherwise,
                    // each for 3–7 s.
                    if (Random.value < 0.6f) { Do(Act.Sit, Random.Range(3f, 7f)); }
                    else { Do(Act.Sniff, Random.Range(3f, 7f)); }
                }
            }
        }

        // ---------- Animation ----------

        // A quadruped trot: diagonal leg pairs swing against each other. The pivots sit
        // at the hip, so a pure X rotation swings each leg straight forward and back.
        private void Animate()
        {
            if (_model == null) return;
            float dt = Time.deltaTime;

            float speed = 0f;
            if (_walking)
                speed = _agent != null && _agent.isOnNavMesh ? _agent.velocity.magnitude
                        : (Breed.Cat ? 1.3f : 1.6f);
            bool moving = speed > 0.15f;

            float rate = moving ? Mathf.Lerp(6f, 14f, Mathf.InverseLerp(0.5f, 5f, speed)) : 0f;
            _phase += dt * rate;

            float sleep = 0f, sitting = 0f, headDown = 0f, potty = 0f;
            float t = Time.time;
            switch (_act)
            {
                case Act.Sleep: sleep = 1f; break;
                case Act.Sit: case Act.Greet: sitting = 1f; break;
                case Act.Eat: case Act.Drink: headDown = 1f; break;
                case Act.Sniff: headDown = 0.6f + 0.2f * Mathf.Sin(t * 3f); break;
                case Act.Potty: potty = 1f; break;
            }

            // She only sits once she's stopped and fully up from lying down.
            _lying = Mathf.MoveTowards(_lying, sleep, dt * 1.5f);
            _sitAmt = Mathf.MoveTowards(_sitAmt, (sitting > 0f && _lying < 0.05f && !moving) ? 1f : 0f, dt * 2.5f);
            // If the sit measurement failed, sitting is skipped and a fallback leg length is used.
            float sit = _sitPose.Ok ? Mathf.SmoothStep(0f, 1f, _sitAmt) : 0f;
            float legLen = _sitPose.Ok ? _sitPose.LegLen : (Breed.Cat ? 0.20f : 0.42f);

            float stride = moving ? Mathf.Sin(_phase) * Mathf.Lerp(25f, 40f, Mathf.InverseLerp(0.5f, 5f, speed)) : 0f;
            // Diagonal pairs: FL+BR against FR+BL, plus the sitting bias scaled by how
            // far she has sat down.
            float[] swing = new float[4];
            swing[0] =  stride + _sitPose.Front * sit;
            swing[3] =  stride + _sitPose.Back * sit;
            swing[1] = -stride + _sitPose.Front * sit;
            swing[2] = -stride + _sitPose.Back * sit;

            for (int i = 0; i < 4; i++)
            {
                // Lying folds the front legs −85° and the back legs +85° about x.
                float lift = _lying * (i < 2 ? -85f : 85f);
                if (_legs[i] != null)
                {
                    _legs[i].localRotation = _legRot[i] * Quaternion.Euler(swing[i] + lift, 0f, 0f);
                    // Sitting shortens the back legs rather than folding them.
                    _legs[i].localScale = new Vector3(1f, i >= 2 ? Mathf.Lerp(1f, _sitPose.BackScale, sit) : 1f, 1f);
                }
            }

            // Down: she loses exactly what her legs give.
            float lower = legLen * 0.88f * _lying + _sitPose.Drop * sit;
            float bob = moving ? Mathf.Abs(Mathf.Sin(_phase)) * 0.02f : 0f;     // squash once per footfall
            // Breathing shows only when she is mostly lying down.
            float breath = _lying > 0.5f ? Mathf.Sin(t * 1.4f) * 0.006f : 0f;
            _model.localPosition = _modelPos + new Vector3(0f, -lower + bob + breath, 0f);

            // Sitting tips her body back.
            if (_body != null) _body.localRotation = _bodyRot * Quaternion.Euler(-_sitPose.Pitch * sit, 0f, 0f);

            // Head and tail are out on their own joints: she meets you, lowers to eat,
            // and still wags.
            if (_head != null)
            {
                // Eating and drinking dip the head 6°, faster for drinking. A greeting, or sitting
                // on a visit, nods it 12°. Lying and sitting add a counter-tilt. The side sway
                // fades out as she lies down.
                float dip = _act == Act.Eat || _act == Act.Drink ? Mathf.Sin(t * (_act == Act.Drink ? 9f : 5f)) * 6f : 0f;
                float nod = _act == Act.Greet || (_act == Act.Sit && _visiting) ? -12f : 0f;
                float stand = _lying * 22f + _sitPose.Pitch * sit * 0.8f;
                _head.localRotation = _headRot * Quaternion.Euler(48f * headDown + dip + nod + stand,
                                                                  Mathf.Sin(t * 0.7f + _phase) * (moving ? 4f : 8f) * (1f - _lying), 0f);
            }
            if (_tail != null)
            {
                // An eager wag runs during a wag window or play: ±18° at 4 rad/s for cats, ±32° at
                // 14 rad/s for dogs. Otherwise it is a slow ±6°. Potty raises the tail 35°, and
                // all of it is damped while she lies down.
                float eager = Time.time < _wagUntil || _act == Act.Play ? Mathf.Sin(t * (Breed.Cat ? 4f : 14f)) * (Breed.Cat ? 18f : 32f)
                                                                        : Mathf.Sin(t * 1.3f) * 6f;
                float raise = potty * 35f + (Breed.Cat ? Mathf.Sin(t * 0.9f) * 8f : 0f);
                _tail.localRotation = _tailRot * Quaternion.Euler(raise * (1f - _lying), eager * (1f - _lying * 0.8f), 0f);
            }
        }

        /// <summary>
        /// A one-line status: name, breed, mode, activity, position, agent state and distance to
        /// the player.
        /// </summary>
        internal string Describe()
        {
            string nav = _agent == null ? "no agent" : (_agent.isOnNavMesh ? "on nav" : "off nav");
            return $"{Data.Name} {Breed.Label} mode {Pets.ModeNames[Data.Mode]} act {_act} at {Root.position:F1} {nav} toMe {Vector3.Distance(Root.position, Pets.MePos):F1}";
        }

        /// <summary>
        /// The station and Root are separate objects, so both are destroyed. A null Root makes Tick
        /// return early from then on.
        /// </summary>
        internal void Destroy()
        {
            if (_station != null) Object.Destroy(_station);
            if (Root != null) Object.Destroy(Root.gameObject);
            _station = null;
            Root = null;
        }
    }
}
