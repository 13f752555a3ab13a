using System;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;

namespace MiviLio;

/// <summary>One pet: a little model, a nav agent, a feeding station, and a mind.
///
/// In roaming mode she wanders and now and then comes over to visit you; at
/// home she eats, drinks, sleeps, plays and potters around her station.
/// In follow mode she keeps near you.</summary>
internal sealed class Pet
{
  internal readonly PetData Data;
  internal readonly Breed Breed;
  internal Transform Root;
  internal float Height;

  private Transform _model, _body, _head, _tail;
  private Quaternion _bodyRot, _headRot, _tailRot;
  private readonly Transform[] _legs = new Transform[4];
  private readonly Quaternion[] _legRot = new Quaternion[4];
  private Vector3 _modelPos;

  private NavMeshAgent _agent;
  private bool _onNav;

  private GameObject _station;
  private Transform _food, _water, _bed, _toy;
  private Vector3 _toyHome;
  // Starter supplies, swapped for placed ones whenever there are any
  private Transform _starterFood, _starterWater, _starterBed, _starterToy;
  private bool _perchBed, _toyHangs, _perched;
  private float _suppliesAt;

  private Act _act, _then;
  private float _actUntil;
  private Vector3 _target;
  private bool _walking;
  private float _nextVisit;
  private bool _visiting;
  private float _repath;
  private float _phase, _lying, _wagUntil;
  private float _stuckSince;
  private Vector3 _lastPos;
  private float _groundAt;
  private bool _offMesh;
  private float _floatCheck;

  public Pet(PetData d, Transform parent)
  {
    Data = d; Breed = Pets.BreedOf(d.Breed);
    Height = Breed.Cat ? 0.42f : 0.85f;

    var go = new GameObject("Pet_" + d.Name);
    go.transform.SetParent(parent, false);
    Root = go.transform;
    Vector3 where = new Vector3(d.X, d.Y, d.Z);
    Root.position = where;

    try
    {
      _model = GltfLoader.LoadEmbedded(Breed.Model, Root).transform;
      Transform cube = Find(_model, "Cube");
      if (cube != null) UnityEngine.Object.Destroy(cube.gameObject);
      // Strip the model's own colliders and let it cast shadows
      foreach (Collider c in _model.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.Destroy(c);
      foreach (Renderer r in _model.GetComponentsInChildren<Renderer>(true))
        r.shadowCastingMode = ShadowCastingMode.On;

      _body = Find(_model, "Body");
      _head = Find(_model, "Head");
      _tail = Find(_model, "Tail");
      string[] legNames = { "LegFL", "LegFR", "LegBL", "LegBR" };
      for (int i = 0; i < 4; i++) { _legs[i] = Find(_model, legNames[i]); if (_legs[i] != null) _legRot[i] = _legs[i].localRotation; }
      // Rest poses, stored so every animation combines onto a stable base
      if (_body != null) _bodyRot = _body.localRotation;
      if (_head != null) _headRot = _head.localRotation;
      if (_tail != null) _tailRot = _tail.localRotation;
      _modelPos = _model.localPosition;

      // K9 wears his vest
      if (Breed.K9) K9.Vest(Root, _body, _model, new Color(0.06f, 0.09f, 0.2f));
    }
    catch (Exception e)
    {
      PetsCore.Log.Warning($"Natasha's Pets: {d.Name}'s model didn't load ({e.Message}).");
    }

    BuildStation();
    PlaceAgent(where);

    // A random start phase keeps several pets from stepping in step.
    _phase = UnityEngine.Random.value * 10f;
    // First visit comes 40–90 s after she appears.
    _nextVisit = Time.time + UnityEngine.Random.Range(40f, 90f);
    ModeChanged();
  }

  private static Transform Find(Transform t, string name)
  {
    if (t == null) return null;
    if (t.name == name) return t;
    for (int i = 0; i < t.childCount; i++) { var f = Find(t.GetChild(i), name); if (f != null) return f; }
    return null;
  }

  private void PlaceAgent(Vector3 at)
  {
    // Searches up to 6 m for the navmesh; _onNav is only set when it finds one, and without it she
    // starts off the mesh, riding the surface under her.
    if (NavMesh.SamplePosition(at, out NavMeshHit hit, 6f, NavMesh.AllAreas)) { at = hit.position; _onNav = true; }
    _offMesh = !_onNav;
    // Snapped onto the navmesh when it is near; otherwise she stays where she was put
    Root.position = at;
    try
    {
      _agent = Root.gameObject.AddComponent<NavMeshAgent>();
      _agent.radius = Breed.Cat ? 0.15f : 0.25f;
      _agent.height = Height;
      _agent.baseOffset = 0f;
      _agent.speed = Breed.Cat ? 1.3f : 1.6f;
      _agent.angularSpeed = 360f;
      _agent.acceleration = 8f;
      _agent.stoppingDistance = 0.25f;
      _agent.autoBraking = true;
      _agent.obstacleAvoidanceType = ObstacleAvoidanceType.NoObstacleAvoidance;
      // 99 is the lowest importance in Unity's 0–99 range.
      _agent.avoidancePriority = 99;
      if (_onNav) _agent.Warp(at);
    }
    catch (Exception e)
    {
      PetsCore.Log.Warning($"Natasha's Pets: {Data.Name} can't walk here ({e.Message}).");
      _agent = null;
    }
  }

  /// <summary>The food, water, bed and toy she always reaches for. Built
  /// out of primitives; her own things are replaced by yours as you place
  /// them.</summary>
  private void BuildStation()
  {
    if (_station != null) UnityEngine.Object.Destroy(_station);
    _station = new GameObject("PetStation_" + Data.Name);
    _station.transform.SetParent(Root.parent, false);
    Vector3 at = new Vector3(Data.X, Data.Y, Data.Z);
    _station.transform.SetPositionAndRotation(at, Quaternion.Euler(0f, Data.Yaw, 0f));

    Material steel = Models.Mat("bowl", new Color(0.72f, 0.74f, 0.78f), 0.8f, 0.6f);
    Material kibble = Models.Mat("kibble", new Color(0.45f, 0.27f, 0.12f), 0f, 0.1f);
    Material water = Models.Mat("water", new Color(0.35f, 0.6f, 0.85f), 0f, 0.95f);
    Material bed = Breed.Cat ? Models.Mat("catbed", new Color(0.55f, 0.35f, 0.6f), 0f, 0.1f) : Models.Mat("dogbed", new Color(0.55f, 0.15f, 0.15f), 0f, 0.1f);
    Material cushion = Models.Mat("cushion", new Color(0.85f, 0.8f, 0.7f), 0f, 0.05f);
    Material toy = Breed.Cat ? Models.Mat("yarn", new Color(0.95f, 0.45f, 0.65f), 0f, 0.1f) : Models.Mat("ball", new Color(0.85f, 0.85f, 0.1f), 0f, 0.4f);

    float bowlSize = Breed.Cat ? 0.16f : 0.24f;

    _food = Bowl("Food", new Vector3(0.55f, 0f, 0.2f), bowlSize, steel, kibble);
    // Bowls are unit cylinders scaled to their diameter, so centres bowlSize + 0.08 apart leave an
    // 8 cm gap between rims; for a cat the water sits at x = 0.79.
    _water = Bowl("Water", new Vector3(0.55f + bowlSize + 0.08f, 0f, 0.2f), bowlSize, steel, water);

    float bedSize = Breed.Cat ? 0.55f : 0.95f;
    _bed = new GameObject("Bed").transform;
    _bed.SetParent(_station.transform, false);
    _bed.localPosition = new Vector3(-0.9f, 0f, 0f);
    Prim(PrimitiveType.Cylinder, _bed, new Vector3(0f, 0.05f, 0f), new Vector3(bedSize, 0.05f, bedSize), bed);
    Prim(PrimitiveType.Cylinder, _bed, new Vector3(0f, 0.09f, 0f), new Vector3(bedSize * 0.8f, 0.03f, bedSize * 0.8f), cushion);

    // A nudged placed toy goes back to its local origin, and the new starter toy is one that rolls.
    if (_toy != null && _toy != _starterToy && !_toyHangs) { try { _toy.localPosition = Vector3.zero; } catch { } }
    _toyHangs = false;
    _toy = new GameObject("Toy").transform;
    _toy.SetParent(_station.transform, false);
    _toy.localPosition = new Vector3(0f, 0f, 1.1f);
    float toySize = Breed.Cat ? 0.08f : 0.11f;
    Prim(PrimitiveType.Sphere, _toy, new Vector3(0f, toySize * 0.5f, 0f), Vector3.one * toySize, toy);

    SnapToGround(_station.transform);
    // Taken after snapping, so the toy's home is its grounded position.
    _toyHome = _toy.position;
    _starterFood = _food; _starterWater = _water; _starterBed = _bed; _starterToy = _toy;
    _suppliesAt = 0f;
  }

  /// <summary>Use your own things the moment you have them: a bed of yours,
  /// the nearest food and water bowls of yours, any toy of yours. Looked up
  /// at most every two seconds, or whenever a new toy is wanted; her own
  /// things hide while she is using yours.</summary>
  private void UseSupplies(bool newToy)
  {
    // Nothing to fall back on until BuildStation has made the starter supplies.
    if (_starterFood == null) return;
    if (!newToy && Time.time < _suppliesAt) return;
    // Throttled to once every 2 s; asking for a new toy skips the wait.
    _suppliesAt = Time.time + 2f;
    bool cat = Breed.Cat;

    var bed = Supplies.BedOf(Data.Id);
    _bed = bed != null ? Supplies.Spot(bed, "Sleep") : _starterBed;
    _perchBed = bed != null;
    _starterBed.gameObject.SetActive(bed == null);

    var bowls = Supplies.NearestBowls(StationPos);
    _food = bowls != null ? Supplies.Spot(bowls, "Food") : _starterFood;
    _water = bowls != null ? Supplies.Spot(bowls, "Water") : _starterWater;
    _starterFood.gameObject.SetActive(bowls == null);
    _starterWater.gameObject.SetActive(bowls == null);

    var toys = Supplies.ToysNear(StationPos, cat);
    _starterToy.gameObject.SetActive(toys.Count == 0);
    // With no placed toys she falls back to the starter toy and its home; nothing more to pick.
    if (toys.Count == 0) { if (_toy != _starterToy) { _toy = _starterToy; _toyHome = _toy.position; _toyHangs = false; } return; }
    bool inUse = false;
    // Her current toy still counts as in use only while it is among the toys found near the
    // station.
    foreach (var p in toys) if (_toy != null && Supplies.Spot(p, "Toy") == _toy) inUse = true;
    if (newToy || !inUse)
    {
      var t = toys[UnityEngine.Random.Range(0, toys.Count)];
      var spot = Supplies.Spot(t, "Toy");
      if (spot != _toy)
      {
        if (_toy != null && _toy != _starterToy && !_toyHangs)
        {
          // A nudged toy's spot goes back to its local origin before she switches; hanging toys
          // swing in place and are left as they are.
          try { _toy.localPosition = Vector3.zero; } catch { }
        }
        _toy = spot;
        _toyHangs = t.Spec.Id == "nps_scratch" || t.Spec.Id == "nps_cattower";
        _toyHome = _toy.position;
      }
    }
  }

  private Transform Bowl(string name, Vector3 local, float size, Material steel, Material fill)
  {
    var b = new GameObject(name).transform;
    b.SetParent(_station.transform, false);
    b.localPosition = local;
    Prim(PrimitiveType.Cylinder, b, new Vector3(0f, 0.03f, 0f), new Vector3(size, 0.03f, size), steel);
    Prim(PrimitiveType.Cylinder, b, new Vector3(0f, 0.055f, 0f), new Vector3(size * 0.8f, 0.006f, size * 0.8f), fill);
    return b;
  }

  private static void Prim(PrimitiveType type, Transform parent, Vector3 pos, Vector3 scale, Material m)
  {
    var go = GameObject.CreatePrimitive(type);
    var col = go.GetComponent<Collider>();
    // DestroyImmediate, because a deferred Destroy would leave the collider in place until the
    // frame ends, and SnapToGround's raycasts in this same frame would land on the station's own
    // primitives.
    if (col != null) UnityEngine.Object.DestroyImmediate(col);
    go.transform.SetParent(parent, false);
    go.transform.localPosition = pos;
    go.transform.localScale = scale;
    go.GetComponent<Renderer>().sharedMaterial = m;
  }

  /// <summary>The station is laid out on flat ground — put it on whatever ground is under it.</summary>
  private static void SnapToGround(Transform station)
  {
    for (int i = 0; i < station.childCount; i++)
    {
      var child = station.GetChild(i);
      // The ray starts 0.8 m above each piece and reaches 1.7 m below it, on every layer, ignoring
      // triggers; the extra 5 mm keeps the piece from sinking into the floor.
      if (Physics.Raycast(child.position + Vector3.up * 0.8f, Vector3.down, out RaycastHit h, 2.5f, ~0, QueryTriggerInteraction.Ignore))
        child.position = new Vector3(child.position.x, h.point.y + 0.005f, child.position.z);
    }
  }

  /// <summary>Put the feeding station in front of you, facing you, wherever
  /// you are. The next thing she does is head to it.</summary>
  internal void MoveStationToPlayer()
  {
    Vector3 me = Pets.MePos;
    Transform head = Camera.main != null ? Camera.main.transform : null;
    // Flattened so looking up or down doesn't tip where the station lands; world forward is used
    // without a camera.
    Vector3 fwd = head != null ? Vector3.ProjectOnPlane(head.forward, Vector3.up).normalized : Vector3.forward;
    Vector3 dest = me + fwd * 1.2f;
    if (NavMesh.SamplePosition(dest, out NavMeshHit hit, 3f, NavMesh.AllAreas))
      dest = hit.position;
    Data.X = dest.x; Data.Y = dest.y; Data.Z = dest.z;
    // Faces back along -fwd, toward you.
    Data.Yaw = Quaternion.LookRotation(-fwd).eulerAngles.y;
    // Follow it to whichever of your properties it is standing in or by
    Il2CppScheduleOne.Property.Property near = Pets.NearestOwned(out float d);
    // It only follows a property of yours that is within 60 m.
    if (near != null && d < 60f) Data.Home = near.PropertyCode;
    BuildStation();
    // _food is the starter bowl just rebuilt, so she heads straight to the new station.
    Go(_food.position, Act.Eat);   // get on with her routine in the new place
  }

  /// <summary>Drop whatever she was doing when her mode changes.</summary>
  internal void ModeChanged()
  {
    _perched = false;
    _visiting = false; _actUntil = 0f; _act = Act.Idle; _walking = false;
    // Back to her base speed after catching up in follow mode.
    if (_agent != null) _agent.speed = Breed.Cat ? 1.3f : 1.6f;
    // Hidden while you were in a vehicle in follow mode: a new mode shows her, and FollowTick hides
    // her again if need be.
    if (!Root.gameObject.activeSelf) Root.gameObject.SetActive(true);
    if (Data.Mode == Pets.Follow) Wag(3f);
  }

  /// <summary>She says hello — turns to you and wags her tail.</summary>
  internal void Greet()
  {
    Face(Pets.MePos);
    Wag(4f);
  }

  /// <summary>You stroked her, so she stops everything and enjoys it.</summary>
  internal void BePetted()
  {
    Stop();
    Face(Pets.MePos);
    _act = Act.Greet; _actUntil = Time.time + 5f;
    Wag(5f);
  }

  /// <summary>
  /// Max, so a shorter wag never cuts off a longer one already running.
  /// </summary>
  private void Wag(float s) { _wagUntil = Mathf.Max(_wagUntil, Time.time + s); }
  private Vector3 StationPos => _station != null ? _station.transform.position : new Vector3(Data.X, Data.Y, Data.Z);

  private void Go(Vector3 where, Act then)
  {
    _perched = false;   // back on the move; perching may happen again
    _then = then; _target = where; _walking = true; _act = Act.Walk;
    _stuckSince = Time.time; _lastPos = Root.position;
    if (_agent != null && _agent.isOnNavMesh)
    {
      // The target may not be on the navmesh itself — stand as near it as
      // the mesh allows rather than not moving at all.
      if (NavMesh.SamplePosition(where, out NavMeshHit hit, 2f, NavMesh.AllAreas)) _target = hit.position;
      _agent.isStopped = false;
      _agent.SetDestination(_target);
    }
  }

  private void Stop()
  {
    _walking = false;
    if (_agent != null && _agent.isOnNavMesh) { _agent.isStopped = true; _agent.ResetPath(); }
  }

  private void Do(Act a, float secs) { Stop(); _act = a; _actUntil = Time.time + secs; }

  private void Face(Vector3 p)
  {
    var dir = p - Root.position; dir.y = 0f;
    // Less than 0.1 m away on the flat, she keeps her heading; LookRotation needs a nonzero
    // direction.
    if (dir.sqrMagnitude > 0.01f) Root.rotation = Quaternion.LookRotation(dir);
  }

  // — perching: decks, tables and rooftops ——————————————————————————

  private bool Mine(Collider c) => c == null || c.transform.IsChildOf(Root);

  /// <summary>Is something solid, broad and not far above her feet
  /// overlapping her? Her own parts and loose rigidbodies don't count.</summary>
  private bool InsideSolid(out Collider solid)
  {
    solid = null;
    foreach (Collider c in Physics.OverlapSphere(Root.position + Vector3.up * 0.25f, 0.08f, ~0, QueryTriggerInteraction.Ignore))
    {
      if (Mine(c)) continue;
      var rb = c.GetComponentInParent<Rigidbody>();
      // Loose physics objects are skipped; kinematic ones still count as solid.
      if (rb != null && !rb.isKinematic) continue;
      Bounds b = c.bounds;
      // Only broad things, at least 3 m on both flat sides with a top at most 8 m above her feet,
      // count; small props never lift her.
      if (b.size.x >= 3f && b.size.z >= 3f && b.max.y - Root.position.y <= 8f) { solid = c; return true; }
    }
    return false;
  }

  /// <summary>Highest surface below a point within a distance, skipping her
  /// own parts. False means there is nothing there.</summary>
  private bool SurfaceBelow(Vector3 from, float dist, out float y)
  {
    y = 0f; float best = float.NegativeInfinity;
    foreach (RaycastHit h in Physics.RaycastAll(from, Vector3.down, dist, ~0, QueryTriggerInteraction.Ignore))
      if (!Mine(h.collider) && h.point.y > best) best = h.point.y;
    if (float.IsNegativeInfinity(best)) return false;
    y = best; return true;
  }

  /// <summary>The lowest surface between her feet and a given height,
  /// looking down from that height. False if there is none, or if it is
  /// more than 2.5 m above her.</summary>
  private bool SurfaceAbove(Vector3 p, float fromY, out float y)
  {
    y = 0f; float best = float.PositiveInfinity;
    // The ray reaches 0.6 m below her feet, but only hits no lower than 5 cm under her feet are
    // kept.
    foreach (RaycastHit h in Physics.RaycastAll(new Vector3(p.x, fromY, p.z), Vector3.down, fromY - p.y + 0.6f, ~0, QueryTriggerInteraction.Ignore))
      if (!Mine(h.collider) && h.point.y >= p.y - 0.05f && h.point.y < best) best = h.point.y;
    if (float.IsPositiveInfinity(best) || best - p.y > 2.5f) return false;
    y = best; return true;
  }

  /// <summary>Development aid: take her off the navmesh and lift her straight up.</summary>
  internal void DevLift(float up)
  {
    if (_agent != null)
    {
      try { if (_agent.isOnNavMesh) _agent.ResetPath(); } catch { }
      _agent.enabled = false;
    }
    _offMesh = true;   // stays put where the lift put her, the same as landing
    Root.position += Vector3.up * up;
  }

  /// <summary>Send for her — she lands just behind you and sits. If the spot
  /// is on the navmesh the agent warps there; otherwise she is put there off
  /// the mesh until she walks back onto it.</summary>
  internal void ComeTo()
  {
    _perched = false;
    var me = Pets.Me;
    Vector3 at = Pets.MePos;
    Vector3 behind = at + (me != null ? (-me.transform.forward * 1.2f + me.transform.right * 0.6f) : Vector3.back * 1.2f);
    // Floor search starts 1 m above the spot and reaches 1.6 m below it; with none found she keeps
    // your height.
    if (SurfaceBelow(behind + Vector3.up * 1f, 2.6f, out float floorY))
      behind.y = floorY;
    else
      behind.y = at.y;
    _walking = false;
    if (_agent != null)
    {
      // Counts as on the mesh only within 0.5 m of it and within 0.3 m of its height.
      bool onNav = NavMesh.SamplePosition(behind, out var hit, 0.5f, NavMesh.AllAreas) && Mathf.Abs(hit.position.y - behind.y) < 0.3f;
      try
      {
        if (onNav)
        {
          _agent.enabled = true;
          _agent.Warp(hit.position);
          _offMesh = false;
        }
        else
        {
          if (_agent.isOnNavMesh) _agent.ResetPath();
          _agent.enabled = false;
          _offMesh = true;
          Root.position = new Vector3(behind.x, behind.y + 0.005f, behind.z);
        }
      }
      catch { Root.position = behind; _offMesh = true; }
    }
    else { Root.position = behind; }
    // FollowTick hides her while you are in a vehicle; being sent for shows her again.
    if (!Root.gameObject.activeSelf) Root.gameObject.SetActive(true);
    Face(at);
    Do(Act.Sit, 2f);
    _wagUntil = Time.time + 3f;
  }

  /// <summary>Off the mesh with no floor just under her: drop her onto the
  /// floor further down. Checked twice a second.</summary>
  private void NotFloating()
  {
    if (Time.time < _floatCheck) return;
    _floatCheck = Time.time + 0.5f;
    try
    {
      // On the mesh the agent sets her height itself.
      if (_agent != null && _agent.enabled && _agent.isOnNavMesh) return;
      Vector3 p = Root.position;
      // Hovering is allowed: only recover when there is a real gap to drop down
      if (SurfaceBelow(p + Vector3.up * 0.3f, 0.7f, out _)) return;
      // Lands on the highest surface within about 39.7 m below her feet; with nothing there she
      // stays where she is.
      if (SurfaceBelow(p + Vector3.up * 0.3f, 40f, out float y))
        Root.position = new Vector3(p.x, y + 0.005f, p.z);
    }
    catch { }
  }

  /// <summary>Inside something solid, she rises onto its top and leaves the
  /// navmesh; off the mesh she rides the surface under her, and takes the
  /// agent back as soon as she stands on the navmesh again (unless she is
  /// perched).</summary>
  private void KeepOnTop()
  {
    try
    {
      Collider solid;
      if (InsideSolid(out solid))
      {
        // Only rise onto a top that is not too far above her
        float top = solid.bounds.max.y;
        Vector3 here = Root.position;
        // She must actually go up by more than 5 cm, and the top must be less than 12 m above her.
        if (top - here.y < 12f && SurfaceAbove(here, top + 0.5f, out float up) && up > here.y + 0.05f)
        {
          if (_agent != null)
          {
            try { if (_agent.isOnNavMesh) _agent.ResetPath(); } catch { }
            _agent.enabled = false;
          }
          _offMesh = true;
          Root.position = new Vector3(here.x, up + 0.005f, here.z);
          // Being lifted is not being stuck; restart the timer so Arrived doesn't give up.
          if (_walking) _stuckSince = Time.time;
        }
        return;
      }
      if (_offMesh)
      {
        FollowSurface();
        // Take the agent back the moment she is standing on the navmesh again
        if (!_perched && _agent != null && NavMesh.SamplePosition(Root.position, out var hit, 0.6f, NavMesh.AllAreas) && Mathf.Abs(hit.position.y - Root.position.y) < 0.3f)
        {
          _agent.enabled = true;
          _agent.Warp(hit.position);
          _offMesh = false;
          // The path was lost when the agent was switched off, so the walk is issued again.
          if (_walking) Go(_target, _then);
        }
      }
    }
    catch { }
  }

  /// <summary>Keep her standing on whatever is just under her; if nothing
  /// is there she keeps her height.</summary>
  private void FollowSurface()
  {
    Vector3 at = Root.position;
    // The ray starts 0.6 m up and reaches 1 m below her feet, so she can step up 0.6 m and down 1
    // m.
    if (SurfaceBelow(at + Vector3.up * 0.6f, 1.6f, out float y))
      Root.position = new Vector3(at.x, y + 0.005f, at.z);
  }

  // — life ——————————————————————————————————————————————————————————

  private enum Act { Idle, Walk, Eat, Drink, Sleep, Potty, Play, Sniff, Sit, Greet }

  internal void Tick()
  {
    if (Root == null) return;
    Vector3 me = Pets.MePos;
    float toMe = Vector3.Distance(Root.position, me);
    bool follow = Data.Mode == Pets.Follow;
    // Follow mode always ticks, however far away she is; other modes skip pets more than 90 m off.
    if (!follow && toMe > 90f) return;   // too far from you to bother with

    if (follow) FollowTick(me, toMe);
    else Think(me, toMe);

    // The full solid/surface check runs at most every 0.15 s; between checks an off-mesh pet only
    // tracks the surface under her.
    if (Time.time > _groundAt)   // re-check where she stands every 0.15 s
    {
      _groundAt = Time.time + 0.15f;
      KeepOnTop();
    }
    else if (_offMesh) FollowSurface();
    NotFloating();
    Animate();
  }

  private bool Arrived()
  {
    if (!_walking) return true;
    var to = Root.position - _target; to.y = 0f;
    // Within 0.45 m on the flat she is there, whatever the height difference.
    if (to.magnitude < 0.45f) return true;

    if (_agent == null || !_agent.isOnNavMesh)
    {
      // No navmesh to ask — straight line, wall and all
      var dir = _target - Root.position; dir.y = 0f;
      // Same speeds as the agent's base speeds, so walking off the mesh looks no different.
      float speed = (Breed.Cat ? 1.3f : 1.6f) * Time.deltaTime;
      if (dir.magnitude > 0.01f)
      {
        Root.rotation = Quaternion.Slerp(Root.rotation, Quaternion.LookRotation(dir), Time.deltaTime * 6f);
        Root.position += dir.normalized * Mathf.Min(speed, dir.magnitude);
      }
      return false;
    }

    // Stopping distance is 0.25, so the agent counts as there within 0.35 m of path left.
    if (!_agent.pathPending && _agent.remainingDistance <= _agent.stoppingDistance + 0.1f) return true;
    // Any move of more than 0.2 m (0.04 squared) counts as progress and restarts the stuck timer.
    if ((Root.position - _lastPos).sqrMagnitude > 0.04f) { _lastPos = Root.position; _stuckSince = Time.time; }
    // Six seconds without that much progress counts as arrival, so a blocked path never leaves her
    // walking forever.
    return Time.time - _stuckSince > 6f;
  }

  private void Think(Vector3 me, float toMe)
  {
    if (_act == Act.Walk)
    {
      if (!Arrived()) return;
      _walking = false; Stop();
      StartActivity(_then, me);
      return;
    }
    if (Time.time < _actUntil)
    {
      if (_act == Act.Play) PlayTick();
      // Closer than 0.9 m she moves away from you, unless she is asleep.
      if (toMe < 0.9f && _act != Act.Sleep) StepAside(me);
      return;
    }

    // Next visit no sooner than 60–120 s after this one.
    if (_visiting) { _visiting = false; _nextVisit = Time.time + UnityEngine.Random.Range(60f, 120f); }   // finishing her hello

    if (Data.Mode == Pets.Roam)
    {
      if (Time.time > _nextVisit && toMe < 45f)
      {
        _visiting = true;
        // She stops 1.8 m short of you, on the side she is coming from.
        var spot = me + (Root.position - me).normalized * 1.8f;
        Go(spot, Act.Sit);
        return;
      }
      Go(RoamPoint(me), UnityEngine.Random.value < 0.5f ? Act.Sniff : Act.Sit);
      return;
    }

    // At home
    UseSupplies(false);
    float r = UnityEngine.Random.value;
    // Odds: eat 20%, drink 18%, sleep 17%, potty 12%, play 18%, sniff 15%. At a bowl she stands
    // 0.35 m back from it, on her own side.
    if (r < 0.2f) Go(_food.position + (Root.position - _food.position).normalized * 0.35f, Act.Eat);
    else if (r < 0.38f) Go(_water.position + (Root.position - _water.position).normalized * 0.35f, Act.Drink);
    else if (r < 0.55f) Go(_bed.position, Act.Sleep);
    else if (r < 0.67f) Go(StationPos + Flat(UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(4f, 8f)), Act.Potty);
    else if (r < 0.85f) { UseSupplies(true); Go(_toy.position + Flat(UnityEngine.Random.insideUnitCircle.normalized * 0.5f), Act.Play); }
    else Go(StationPos + Flat(UnityEngine.Random.insideUnitCircle * 5f), Act.Sniff);
  }

  private static Vector3 Flat(Vector2 v) => new Vector3(v.x, 0f, v.y);

  private Vector3 RoamPoint(Vector3 me)
  {
    // Up to eight tries for a spot on the mesh that is not right next to you
    for (int i = 0; i < 8; i++)
    {
      // Candidates lie on a ring 4–16 m out from the station.
      Vector3 p = StationPos + Flat(UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(4f, 16f));
      if (Vector3.Distance(p, me) < 4f) continue;
      if (NavMesh.SamplePosition(p, out NavMeshHit hit, 2f, NavMesh.AllAreas)) return hit.position;
    }
    // After eight misses she settles for any spot within 3 m of the station, on the mesh or not.
    return StationPos + Flat(UnityEngine.Random.insideUnitCircle * 3f);
  }

  private void StartActivity(Act a, Vector3 me)
  {
    switch (a)
    {
      case Act.Eat:
        Face(_food.position); Do(Act.Eat, UnityEngine.Random.Range(8f, 12f)); break;
      case Act.Drink:
        Face(_water.position); Do(Act.Drink, UnityEngine.Random.Range(5f, 8f)); break;
      // On a bed of yours she perches right on it while she sleeps
      case Act.Sleep:
        Do(Act.Sleep, UnityEngine.Random.Range(40f, 90f));
        // Do has already stopped the agent, before Perch turns it off.
        if (_perchBed) Perch(_bed.position);
        break;
      case Act.Potty:
        Do(Act.Potty, 6f); break;
      case Act.Play:
        Face(_toy.position); Do(Act.Play, UnityEngine.Random.Range(10f, 16f));
        Wag(16f);
        break;
      case Act.Sit:
        if (_visiting) { Face(me); Wag(6f); Do(Act.Sit, 7f); }
        else Do(Act.Sit, UnityEngine.Random.Range(6f, 14f));
        break;
      default:
        Do(Act.Sniff, UnityEngine.Random.Range(4f, 9f)); break;
    }
  }

  /// <summary>Hanging toys just swing while she watches. Any other toy she
  /// now and then nudges along the ground, never far from where it started,
  /// and she keeps close to it.</summary>
  private void PlayTick()
  {
    if (_toy == null) return;
    if (_toyHangs)
    {
      _toy.localRotation = Quaternion.Euler(Mathf.Sin(Time.time * 5f) * 25f, 0f, Mathf.Cos(Time.time * 3.7f) * 15f);
      Face(_toy.position);
      return;
    }
    // Chance per frame scaled by frame time: on average about 0.8 nudges a second, whatever the
    // frame rate.
    if (UnityEngine.Random.value < Time.deltaTime * 0.8f)
    {
      var dir = Root.forward * UnityEngine.Random.Range(0.3f, 0.9f) + Root.right * UnityEngine.Random.Range(-0.4f, 0.4f);
      var next = _toy.position + dir;
      // A nudge that would take the toy 2.5 m or more from its home is dropped.
      if (Vector3.Distance(next, _toyHome) < 2.5f)   // keep it near where it started
      {
        if (Physics.Raycast(next + Vector3.up * 0.8f, Vector3.down, out RaycastHit h, 2.5f, ~0, QueryTriggerInteraction.Ignore))
          next.y = h.point.y + 0.005f;
        _toy.position = next;
      }
      Face(_toy.position);
    }
    var toward = _toy.position - Root.position; toward.y = 0f;
    // More than 0.8 m from the toy and not walking, she drifts toward it at 1.2 m/s.
    if (toward.magnitude > 0.8f && !_walking) Root.position += toward.normalized * Time.deltaTime * 1.2f;
  }

  /// <summary>What she is doing and where, for debugging.</summary>
  internal string DevState()
  {
    string N(Transform t) => t == null ? "-" : (t.parent != null ? t.parent.name + "/" : "") + t.name;
    UseSupplies(false);
    return $"{Data.Name} act={_act} pos={Root.position} bed={N(_bed)} food={N(_food)} toy={N(_toy)} starterBed={_starterBed != null && _starterBed.gameObject.activeSelf}";
  }

  internal void DevSleep() { UseSupplies(false); Go(_bed.position, Act.Sleep); }
  internal void DevPlay() { UseSupplies(true); Go(_toy.position + Flat(UnityEngine.Random.insideUnitCircle.normalized * 0.5f), Act.Play); }

  /// <summary>Stand her right on top of the spot, off the navmesh, and keep
  /// her there until she moves on her own.</summary>
  private void Perch(Vector3 spot)
  {
    try
    {
      // Only if she got close to it
      Vector3 now = spot - Root.position;
      now.y = 0f;
      // Perching is skipped unless she is within 1.2 m of the spot on the flat.
      if (now.magnitude > 1.2f) return;
      if (_agent != null)
      {
        try { if (_agent.isOnNavMesh) _agent.ResetPath(); } catch { }
        _agent.enabled = false;
      }
      _offMesh = true;    // no more mesh for the Tick loop to snap back to
      _perched = true;    // stays until she chooses to move
      Root.position = spot + Vector3.up * 0.005f;
    }
    catch { }
  }

  /// <summary>Slide out of your way, straight away from you.</summary>
  private void StepAside(Vector3 me)
  {
    Vector3 outward = Root.position - me; outward.y = 0f;
    // A zero direction can't be normalised, so she slides sideways instead.
    if (outward.sqrMagnitude < 0.01f) outward = Root.right; // standing right on you
    Root.position += outward.normalized * Time.deltaTime * 2.5f;
  }

  private void FollowTick(Vector3 me, float toMe)
  {
    var player = Pets.Me;
    // While you are in a vehicle she is hidden, and turns up again when
    // you're back on your feet
    bool seated = false;
    // A failed vehicle check counts as not seated.
    try { seated = player != null && player.IsInVehicle; } catch { }
    if (seated)
    {
      Stop();
      Root.gameObject.SetActive(false);
      return;
    }
    if (!Root.gameObject.activeSelf) Root.gameObject.SetActive(true);
    var facing = player != null ? player.transform : null;
    Vector3 behind = facing != null ? -facing.forward : Vector3.back;
    // A loose ring behind you rather than a single trailing spot, so several
    // pets don't stack up single-file: alternate sides, further out in pairs.
    int idx = Pets.All.IndexOf(this);
    // Pets fan out by list index: 0 and 1 sit 25° to either side, 2 and 3 at 47°, 4 and 5 at 69°,
    // each pair 22° wider than the last.
    float angle = (idx % 2 == 0 ? 1f : -1f) * (25f + 22f * (idx / 2));
    // Distance grows by 0.5 m per pair: 2.2 m for the first two, 2.7 m for the next two, 3.2 m
    // after that.
    Vector3 spot = me + Quaternion.AngleAxis(angle, Vector3.up) * behind * (2.2f + 0.5f * (idx / 2));

    // You went off without her — bring her to you rather than walking back
    if (toMe > 35f)
    {
      Vector3 yours = spot;
      if (NavMesh.SamplePosition(yours, out NavMeshHit hit, 4f, NavMesh.AllAreas)) yours = hit.position;
      if (_agent != null && _agent.isOnNavMesh) _agent.Warp(yours);
      else Root.position = yours;
      Face(me);
      Do(Act.Sit, 1f);
      return;
    }

    // You are on another level close by — call her over
    Vector3 gap = me - Root.position; float rise = gap.y; gap.y = 0f;
    // Called over when you are more than 2.2 m above or below her and less than 25 m away on the
    // flat.
    if (Mathf.Abs(rise) > 2.2f && gap.magnitude < 25f) { ComeTo(); return; }

    // Too close: step out of your way
    if (toMe < 1.1f)
    {
      StepAside(me);
      _act = Act.Idle;
      return;
    }

    // Fallen behind: catch up, faster when far
    if (toMe > 3.4f)
    {
      // More than 9 m behind she runs (cat 4, dog 5); otherwise she trots (cat 1.6, dog 2.2).
      if (_agent != null) _agent.speed = toMe > 9f ? (Breed.Cat ? 4.0f : 5.0f) : (Breed.Cat ? 1.6f : 2.2f);
      // The path is refreshed at most every 0.5 s, or at once if her ring spot has moved more than
      // 1.5 m from the target.
      if (!_walking || Time.time > _repath || Vector3.Distance(_target, spot) > 1.5f)
      {
        _repath = Time.time + 0.5f;
        Go(spot, Act.Sit);   // sit down once she is there
      }
      // Called for its side effects: it moves her along a straight line off the mesh and keeps the
      // stuck timer current.
      Arrived();
      return;
    }

    if (_walking && Arrived()) { Stop(); Face(me); Do(Act.Sit, 4f); }
    if (!_walking && Time.time > _actUntil) { Face(me); Do(UnityEngine.Random.value < 0.6f ? Act.Sit : Act.Sniff, UnityEngine.Random.Range(3f, 7f)); }
  }

  // — How she LOOKS —————————————————————————————————————————————
  //
  // Every pose is a small local turn on top of the rest pose stored at load.

  /// <summary>Legs swing in diagonal pairs while she moves, faster with
  /// speed; sitting, squatting, playing and sleeping fold the legs, lower the
  /// body and tilt head and tail; the tail wags when she is happy.</summary>
  private void Animate()
  {
    if (_model == null) return;
    float dt = Time.deltaTime;
    float speed = 0f;
    if (_walking)
      speed = (_agent != null && _agent.isOnNavMesh) ? _agent.velocity.magnitude : (Breed.Cat ? 1.3f : 1.6f);
    bool moving = speed > 0.15f;

    // Stride rate rises from 6 to 14 radians a second as speed goes from 0.5 to 5.
    _phase += dt * (moving ? Mathf.Lerp(6f, 14f, Mathf.InverseLerp(0.5f, 5f, speed)) : 0f);
    float sleep = 0f, sit = 0f, eat = 0f, potty = 0f, play = 0f;
    float now = Time.time;
    switch (_act)
    {
      case Act.Sleep: sleep = 1f; break;
      case Act.Sit: case Act.Greet: sit = 1f; break;
      case Act.Eat: case Act.Drink: eat = 1f; break;
      case Act.Sniff: eat = 0.6f + 0.2f * Mathf.Sin(now * 3f); break;
      case Act.Potty: potty = 1f; break;
      case Act.Play: play = 0.6f + 0.4f * Mathf.Sin(now * 5f); break;
    }
    // At 1.5 a second the sleep pose takes about 0.67 s to settle fully in or out.
    _lying = Mathf.MoveTowards(_lying, sleep, dt * 1.5f);

    // Four feet — FL,FR,BL,BR — two diagonal pairs swinging together.
    float legLen = Breed.Cat ? 0.2f : 0.42f;
    float stride = moving ? Mathf.Sin(_phase) * Mathf.Lerp(25f, 40f, Mathf.InverseLerp(0.5f, 5f, speed)) : 0f;
    var swing = new float[4];
    // FL with BR and FR with BL swing together, opposite each other.
    swing[0] = stride; swing[3] = stride;
    swing[1] = -stride; swing[2] = -stride;
    swing[2] += -75f * sit + -55f * potty;
    swing[3] += -75f * sit + -55f * potty;
    swing[0] += -60f * play;
    swing[1] += -60f * play;
    for (int i = 0; i < 4; i++)
    {
      // Sleeping folds the front legs forward and the back legs back, 85° at full pose.
      float fold = _lying * (i < 2 ? -85f : 85f);
      if (_legs[i] != null) _legs[i].localRotation = _legRot[i] * Quaternion.Euler(swing[i] + fold, 0f, 0f);
    }

    // Sleeping, sitting, squatting and playing lower her; walking adds a
    // little bounce, sleeping a slow breath.
    float settle = legLen * (0.85f * _lying + 0.3f * sit + 0.3f * potty + 0.25f * play);
    float spring = moving ? Mathf.Abs(Mathf.Sin(_phase)) * 0.02f : 0f;
    float breath = _lying > 0.5f ? Mathf.Sin(now * 1.4f) * 0.006f : 0f;
    _model.localPosition = _modelPos + new Vector3(0f, -settle + spring + breath, 0f);

    if (_body != null)
      _body.localRotation = _bodyRot * Quaternion.Euler(-22f * sit + -14f * potty + 12f * play, 0f, 0f);
    if (_head != null)
    {
      float look = _act == Act.Eat || _act == Act.Drink ? Mathf.Sin(now * (_act == Act.Drink ? 9f : 5f)) * 6f : 0f;
      float nod = _act == Act.Greet || (_act == Act.Sit && _visiting) ? -12f : 0f;
      float curled = _lying * 22f;   // sleeping, head comes down
      _head.localRotation = _headRot * Quaternion.Euler(48f * eat + look + nod + curled, Mathf.Sin(now * 0.7f + _phase) * (moving ? 4f : 8f) * (1f - _lying), 0f);
    }
    if (_tail != null)
    {
      // Cats wag slower and shallower (4 rad/s, 18°) than dogs (14 rad/s, 32°).
      float wag = now < _wagUntil || _act == Act.Play ? Mathf.Sin(now * (Breed.Cat ? 4f : 14f)) * (Breed.Cat ? 18f : 32f) : Mathf.Sin(now * 1.3f) * 6f;
      float cock = potty * 35f + (Breed.Cat ? Mathf.Sin(now * 0.9f) * 8f : 0f);   // cats also sway it slowly
      // The tail quiets as she falls asleep: sway stops and the wag shrinks to a fifth.
      _tail.localRotation = _tailRot * Quaternion.Euler(cock * (1f - _lying), wag * (1f - _lying * 0.8f), 0f);
    }
  }

  internal string Describe()
  {
    string nav = _agent == null ? "no agent" : _agent.isOnNavMesh ? "on nav" : "off nav";
    return $"{Data.Name} {Breed.Label} mode {Pets.ModeNames[Data.Mode]} act {_act} at {Root.position:F1} {nav} toMe {Vector3.Distance(Root.position, Pets.MePos):F1}";
  }

  internal void Destroy()
  {
    if (_station != null) UnityEngine.Object.Destroy(_station);
    if (Root != null) UnityEngine.Object.Destroy(Root.gameObject);
    // With Root null, Tick returns at once.
    _station = null; Root = null;
  }
}
