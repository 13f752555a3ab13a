/*
 * Collects per-frame snapshots of game state for the mod's screens and logic: the mouse in IMGUI
 * coordinates, the live players and the camera position. Each snapshot is recomputed only when
 * Time.frameCount moves on, so repeated calls within a frame are cheap and agree. NPCs are
 * refreshed at most once a second and keep one Info per native object across refreshes. Embedded
 * resources are opened with gzip detection, and the timing helpers do nothing while Perf.On is
 * false.
 */
using System;
using System.Collections.Generic;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Schedule2
{
    /// <summary>The mouse for the mod's own screens, read once per frame and flipped into IMGUI coordinates (origin top left). When the legacy Input Manager throws, the Input System's mouse is read instead.</summary>
    internal static class FrameShare
    {
        private static int _frame = -1;
        private static Vector2 _mouse;
        private static bool _down;
        // Set once legacy input throws; from then on only the Input System's mouse is read.
        private static bool _legacyBroken;

        public static void Mouse(out Vector2 guiMouse, out bool leftDown)
        {
            int f = Time.frameCount;
            if (f != _frame)
            {
                _frame = f;
                Vector2 raw = default;
                bool got = false; bool down = false;
                if (!_legacyBroken)
                {
                    // Legacy input failing once disables it for the rest of the session, so the
                    // exception isn't paid every frame.
                    try { raw = Input.mousePosition; down = Input.GetMouseButtonDown(0); got = true; }
                    catch { _legacyBroken = true; }
                }
                if (!got)
                {
                    try { UnityEngine.InputSystem.Mouse m = UnityEngine.InputSystem.Mouse.current; if (m != null) { raw = m.position.ReadValue(); down = m.leftButton.wasPressedThisFrame; } }
                    catch { }
                }
                // Flips y to a top-left origin: with a screen height of 1080, raw y 100 becomes
                // 980. If neither input path works, raw stays (0,0).
                _mouse = new Vector2(raw.x, Screen.height - raw.y);
                _down = down;
            }
            guiMouse = _mouse;
            leftDown = _down;
        }
    }

    /// <summary>The live players, collected once per frame.</summary>
    internal static class PlayerSnap
    {
        private static int _frame = -1;
        private static readonly List<Player> _players = new List<Player>();
        public static List<Player> List()
        {
            // The same list instance is returned and cleared on the next frame, so callers must
            // not keep it across frames.
            if (_frame == Time.frameCount) return _players;
            _frame = Time.frameCount;
            _players.Clear();
            try
            {
                Il2CppSystem.Collections.Generic.List<Player> all = Player.PlayerList;
                int n = all != null ? all.Count : 0;
                for (int i = 0; i < n; i++) { Player p = all[i]; if (p != null) _players.Add(p); }
            }
            catch { }
            return _players;
        }
    }

    /// <summary>The player camera's position, read once per frame.</summary>
    internal static class CamSnap
    {
        private static int _frame = -1;
        private static bool _ok;
        private static Vector3 _pos;
        public static bool Pos(out Vector3 p)
        {
            if (_frame != Time.frameCount)
            {
                _frame = Time.frameCount;
                _ok = false;
                try
                {
                    PlayerCamera pc = PlayerSingleton<PlayerCamera>.Instance;
                    // Falls back to Camera.main when the player camera is missing; when neither
                    // exists, the result is false and the previous position is left in place.
                    Transform t = pc != null && pc.Camera != null ? pc.Camera.transform : Camera.main != null ? Camera.main.transform : null;
                    if (t != null) { _pos = t.position; _ok = true; }
                }
                catch { }
            }
            p = _pos;
            return _ok;
        }
    }

    /// <summary>The world's NPCs, re-read from the registry at most once a second, with each NPC's movement, nav agent and ID cached per native object.</summary>
    internal static class Npcs
    {
        internal sealed class Info
        {
            public nint Key;
            public NPC Npc;
            private NPCMovement _move;
            private UnityEngine.AI.NavMeshAgent _agent;
            private Transform _agentTr;
            private bool _haveMove;
            /// <summary>
            /// _haveMove is set before the read, so a failed lookup isn't retried and leaves all
            /// three fields null.
            /// </summary>
            public NPCMovement Move { get { if (!_haveMove) { _haveMove = true; try { _move = Npc.Movement; _agent = _move != null ? _move._agent : null; _agentTr = _agent != null ? _agent.transform : null; } catch { } } return _move; } }
            public UnityEngine.AI.NavMeshAgent Agent { get { _ = Move; return _agent; } }
            public Transform AgentTr { get { _ = Move; return _agentTr; } }
            private string _id;
            private bool _haveId;
            /// <summary>
            /// A null or throwing ID is cached as an empty string.
            /// </summary>
            public string Id { get { if (!_haveId) { _haveId = true; try { _id = Npc.ID ?? ""; } catch { _id = ""; } } return _id; } }
        }

        private static readonly List<Info> _list = new List<Info>();
        private static readonly Dictionary<nint, Info> _byKey = new Dictionary<nint, Info>();
        private static readonly HashSet<nint> _seen = new HashSet<nint>();
        private static float _at = -10f;
        private static int _count = -1;

        public static List<Info> All
        {
            get
            {
                float now = Time.unscaledTime;
                // The list is rebuilt when a second has passed or the clock went backwards; the
                // initial -10 forces a rebuild on the first call.
                if (now - _at < 1f && now >= _at) return _list;
                _at = now;
                try
                {
                    Il2CppSystem.Collections.Generic.List<NPC> reg = NPCManager.NPCRegistry;
                    int n = reg != null ? reg.Count : 0;
                    _list.Clear();
                    _seen.Clear();
                    for (int i = 0; i < n; i++)
                    {
                        NPC npc = reg[i];
                        if (npc == null) continue;
                        nint key = npc.Pointer;
                        // Infos are keyed by the native pointer and kept across refreshes, so
                        // their cached lookups survive; an entry whose NPC reads as null is
                        // replaced.
                        if (!_byKey.TryGetValue(key, out Info info) || info.Npc == null) { info = new Info { Key = key, Npc = npc }; _byKey[key] = info; }
                        _list.Add(info);
                        _seen.Add(key);
                    }
                    // Prune keys that left the registry.
                    if (_byKey.Count > _list.Count + 32)
                    {
                        List<nint> dead = new List<nint>();
                        foreach (nint k in _byKey.Keys) if (!_seen.Contains(k)) dead.Add(k);
                        foreach (nint k in dead) _byKey.Remove(k);
                    }
                    _count = n;
                }
                catch { }
                return _list;
            }
        }

        public static void Reset() { _list.Clear(); _byKey.Clear(); _at = -10f; }
    }

    /// <summary>Opens an embedded resource, decompressing it first when it is gzip; anything else is returned as it is.</summary>
    internal static class Res
    {
        private static readonly System.Reflection.Assembly Asm = typeof(Res).Assembly;
        public static System.IO.Stream Open(string name)
        {
            System.IO.Stream s = Asm.GetManifestResourceStream(name);
            if (s == null) return null;
            // The gzip signature bytes 0x1f 0x8b decide whether to decompress; the stream must be
            // seekable to rewind after the peek.
            int b0 = s.ReadByte(), b1 = s.ReadByte();
            s.Position = 0L;
            if (b0 != 0x1f || b1 != 0x8b) return s;
            System.IO.MemoryStream ms = new System.IO.MemoryStream();
            // The whole resource is inflated into memory, and disposing the gzip stream also
            // closes the resource stream.
            using (System.IO.Compression.GZipStream gz = new System.IO.Compression.GZipStream(s, System.IO.Compression.CompressionMode.Decompress)) gz.CopyTo(ms);
            ms.Position = 0L;
            return ms;
        }
    }

    /// <summary>Timing taps, switched off by the constant.</summary>
    internal static class Perf
    {
        internal const bool On = false;
        /// <summary>
        /// With On false, Start returns 0 and Stop does nothing.
        /// </summary>
        internal static long Start() => On ? System.Diagnostics.Stopwatch.GetTimestamp() : 0L;
        internal static void Stop(string k, long t0) { }
    }
}
