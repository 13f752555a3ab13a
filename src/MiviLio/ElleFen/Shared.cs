/*
 * Moves string key/value pairs between the lobby host and its guests as tagged Steam lobby chat
 * messages. Update drives the cycle: every call polls new chat entries into OnMessage, and at most
 * every 0.4 s a guest with nothing received sends a hello while the host flushes its Local values,
 * changed ones only except on full sends. Guests fill Remote from 'S' batches and from 'P' chunks
 * rejoined in Partial, and the host fills Inbox from guests' 'R' requests, which Take drains. Set,
 * Get and Request branch on IsGuest, so the role at call time decides which dictionary is used.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using FortifyApi;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Networking;
using Il2CppSteamworks;
using UnityEngine;

namespace MiviLio.ElleFen
{
    /// <summary>
    /// Key/value sharing between players over Steam lobby chat messages.
    ///
    /// The host broadcasts its own values. It sends the changed ones often and all of them
    /// now and then, or soon after a guest says hello. Guests read what the host sent. Until
    /// they have received something, they say hello again every few seconds. Their requests
    /// go to the host, which queues them by key.
    ///
    /// A value too long for one message is cut into chunks. The receiver rejoins the chunks
    /// by index.
    /// </summary>
    internal static class Shared
    {
        // ---- transport -----------------------------------------------------
        private const string Tag = "privonor2|";

        /// <summary>The longest message we build before a value is split into chunks.</summary>
        private const int MaxChunk = 2800;

        #region state
        /// <summary>
        /// This peer's own values as given to Set. Only the host broadcasts them.
        /// </summary>
        private static readonly Dictionary<string, string> Local = new Dictionary<string, string>();
        /// <summary>
        /// The value last broadcast per key, which lets Flush skip unchanged keys between full
        /// sends.
        /// </summary>
        private static readonly Dictionary<string, string> Sent = new Dictionary<string, string>();
        /// <summary>
        /// Values a guest has received from the host. Get reads from here.
        /// </summary>
        private static readonly Dictionary<string, string> Remote = new Dictionary<string, string>();

        /// <summary>chunks received so far, by transfer → (expected count, chunk per index).</summary>
        private static readonly Dictionary<string, (int n, string[] got)> Partial =
            new Dictionary<string, (int n, string[] got)>();

        /// <summary>
        /// Values other peers have requested of us, by key.
        /// </summary>
        private static readonly Dictionary<string, List<string>> Inbox = new Dictionary<string, List<string>>();

        /// <summary>
        /// Earliest time of the next send cycle, spaced 0.4 s apart.
        /// </summary>
        private static float _nextFlush;
        /// <summary>
        /// Starts at 0, so the host's first send cycle is a full one. Later full sends are 30 s
        /// apart.
        /// </summary>
        private static float _nextFull;
        /// <summary>
        /// Raised by a guest's hello and answered at most once every 3 s.
        /// </summary>
        private static bool _wantFull;
        /// <summary>
        /// Grows with each chunked transfer, so transfer ids stay unique within this session.
        /// </summary>
        private static int _chunkSeq;
        /// <summary>
        /// The lobby Poll last read from. A different id restarts reading at chat entry 0.
        /// </summary>
        private static ulong _pollLobby;
        private static int _nextChat;
        private static float _nextPoll;
        private static Il2CppStructArray<byte> _buf;
        /// <summary>
        /// Starts far in the past so the first hello goes out at once.
        /// </summary>
        private static float _helloAt = -100f;
        private static float _answeredHelloAt = -100f;

        /// <summary>A short id for this session, used to tell our chunked transfers apart.</summary>
        private static readonly string Me = Guid.NewGuid().ToString("N").Substring(0, 8);

        /// <summary>The last test message read back from the lobby.</summary>
        internal static string Echo;

        #endregion

        private static bool IsGuest => FortifyApi.FortifyApi.IsGuest;

        /// <summary>
        /// Returns null when the lookup throws or the service is not a SteamLobbyService.
        /// </summary>
        private static SteamLobbyService Service()
        {
            try
            {
                return Singleton<Lobby>.Instance?._lobbyService?.TryCast<SteamLobbyService>();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Prefers Lobby.LobbyID and falls back to the service's id when that is zero. A result of
        /// 0 means no lobby, and errors also give 0.
        /// </summary>
        public static ulong LobbyId()
        {
            try
            {
                var lobby = Singleton<Lobby>.Instance;
                if (lobby == null) return 0ul;
                ulong id = lobby.LobbyID;
                if (id != 0ul) return id;
                return Service()?._lobbyID ?? 0ul;
            }
            catch
            {
                return 0ul;
            }
        }

        /// <summary>
        /// True only in a lobby with a nonzero id and either another player present or this peer a
        /// guest, so a host alone never sends.
        /// </summary>
        public static bool InLobby(out CSteamID lobby)
        {
            lobby = default(CSteamID);
            try
            {
                var l = Singleton<Lobby>.Instance;
                ulong id = LobbyId();
                if (l == null || id == 0ul || !l.IsInLobby) return false;
                lobby = new CSteamID { m_SteamID = id };
                return l.PlayerCount > 1 || IsGuest;
            }
            catch
            {
                return false;
            }
        }

        private static void Poll()
        {
            // Runs at most ten times a second.
            if (Time.unscaledTime < _nextPoll) return;
            _nextPoll = Time.unscaledTime + 0.1f;

            ulong id = LobbyId();
            if (id == 0ul) return;
            // Entry indices restart in a new lobby, and unfinished chunks from the old one are
            // discarded.
            if (id != _pollLobby)
            {
                _pollLobby = id;
                _nextChat = 0;
                Partial.Clear();
            }

            try
            {
                if (_buf == null) _buf = new Il2CppStructArray<byte>(8192L);
                var lobby = new CSteamID { m_SteamID = id };
                // Reads at most 60 entries per poll, so a backlog is spread over several polls.
                for (int read = 0; read < 60; read++)
                {
                    // A length of zero or less means no entry exists yet at _nextChat, which ends
                    // the loop.
                    int len = SteamMatchmaking.GetLobbyChatEntry(lobby, _nextChat, out _, _buf, 8192, out _);
                    if (len <= 0) break;
                    _nextChat++;
                    // A quick filter on the first and last two tag bytes only. OnMessage checks
                    // the whole tag.
                    if (len >= Tag.Length + 2 && _buf[0] == (byte)Tag[0] && _buf[Tag.Length - 2] == (byte)Tag[Tag.Length - 2] && _buf[Tag.Length - 1] == (byte)Tag[Tag.Length - 1])
                    {
                        var bytes = new byte[len];
                        for (int i = 0; i < len; i++) bytes[i] = _buf[i];
                        // Trailing zero bytes are trimmed, which removes the terminator Send
                        // appends.
                        int end = len;
                        while (end > 0 && bytes[end - 1] == 0) end--;
                        OnMessage(Encoding.UTF8.GetString(bytes, 0, end));
                    }
                }
            }
            catch { }
        }

        private static void Send(string text)
        {
            try
            {
                ulong id = LobbyId();
                if (id != 0ul)
                {
                    // The appended "\0" is the terminator that Poll trims away on receipt.
                    byte[] bytes = Encoding.UTF8.GetBytes(text + "\0");
                    SteamMatchmaking.SendLobbyChatMsg(new CSteamID { m_SteamID = id },
                                                      new Il2CppStructArray<byte>(bytes), bytes.Length);
                }
            }
            catch { }
        }

        /// <summary>Appends "keyLength,valueLength:" followed by the key and the value.</summary>
        private static void Pack(StringBuilder sb, string key, string value)
        {
            // Example: key "ab" and value "xyz" give "2,3:abxyz". Lengths are counted in UTF-16
            // chars, matching Substring in Unpack, so keys and values may contain commas, colons
            // or pipes.
            if (value == null) value = "";
            sb.Append(key.Length.ToString(CultureInfo.InvariantCulture))
              .Append(',')
              .Append(value.Length.ToString(CultureInfo.InvariantCulture))
              .Append(':')
              .Append(key)
              .Append(value);
        }

        /// <summary>
        /// Yields pairs lazily and stops quietly at the first malformed or truncated record, so
        /// earlier records still apply. Trace: "2,3:abxyz1,0:k" yields ("ab","xyz"), moves to
        /// position 9, then yields ("k","").
        /// </summary>
        private static IEnumerable<(string key, string value)> Unpack(string s, int start)
        {
            int pos = start;
            while (pos < s.Length)
            {
                int comma = s.IndexOf(',', pos);
                int colon = comma < 0 ? -1 : s.IndexOf(':', comma);
                if (comma < 0 || colon < 0
                    || !int.TryParse(s.Substring(pos, comma - pos), out int keyLen)
                    || !int.TryParse(s.Substring(comma + 1, colon - comma - 1), out int valueLen))
                    break;
                int body = colon + 1;
                if (keyLen < 0 || valueLen < 0 || body + keyLen + valueLen > s.Length) break;
                yield return (s.Substring(body, keyLen), s.Substring(body + keyLen, valueLen));
                pos = body + keyLen + valueLen;
            }
        }

        private static void OnMessage(string msg)
        {
            try
            {
                // Layout is the tag, a kind letter, one separator char, then the body. The
                // separator is skipped unchecked.
                if (msg == null || !msg.StartsWith(Tag, StringComparison.Ordinal) || msg.Length < Tag.Length + 2) return;
                char kind = msg[Tag.Length];
                int body = Tag.Length + 2;
                // Guests act only on 'S' and 'P', and the host only on 'R' and 'H'. 'T' is stored
                // for either role, and 'Q' and unknown kinds are ignored.
                switch (kind)
                {
                    case 'S':
                        if (IsGuest)
                            foreach (var (key, value) in Unpack(msg, body))
                                Remote[key] = value;
                        break;
                    case 'P':
                        if (IsGuest) TakeChunk(msg, body);
                        break;
                    case 'R':
                        if (!IsGuest)
                            foreach (var (key, value) in Unpack(msg, body))
                                Queue(key, value);
                        break;
                    case 'H':
                        if (!IsGuest) _wantFull = true;
                        break;
                    case 'T':
                        Echo = msg;
                        break;
                    case 'Q':
                        break;
                }
            }
            catch { }
        }

        /// <summary>Chunk body: "transfer|index|count|key|data".</summary>
        private static void TakeChunk(string msg, int body)
        {
            // A limit of 5 keeps any '|' inside the data in the last part.
            string[] parts = msg.Substring(body).Split(new[] { '|' }, 5);
            if (parts.Length < 5
                || !int.TryParse(parts[1], out int index)
                || !int.TryParse(parts[2], out int count)
                || count <= 0 || count > 400 || index < 0 || index >= count)
                return;

            // Chunks are grouped by the sender's transfer id plus the key.
            string transfer = parts[0] + "/" + parts[3];
            // A count that differs from the stored one starts a fresh array and drops the pieces
            // held so far.
            if (!Partial.TryGetValue(transfer, out var partial) || partial.n != count)
            {
                partial = (count, new string[count]);
                Partial[transfer] = partial;
            }
            partial.got[index] = parts[4];
            // Until every index is filled, Remote keeps the old value. Example: with count 3,
            // chunks 0 and 2 wait here, and chunk 1 completes the join.
            foreach (var chunk in partial.got)
                if (chunk == null) return;

            Remote[parts[3]] = string.Concat(partial.got);
            Partial.Remove(transfer);
        }

        public static void Set(string key, string value)
        {
            // A null value is stored as "".
            if (key != null) Local[key] = value ?? "";
        }

        public static string Get(string key)
        {
            if (key == null) return null;
            // The host reads its own Local, where "" is returned as is. A guest polls first and
            // gets null for an empty value.
            if (!IsGuest)
                return Local.TryGetValue(key, out var own) ? own : null;

            Poll();
            if (!Remote.TryGetValue(key, out var value) || string.IsNullOrEmpty(value)) return null;
            return value;
        }

        public static void Request(string key, string value)
        {
            if (key == null) return;
            // The host queues straight into its own Inbox. A guest outside a lobby drops the
            // request.
            if (!IsGuest)
            {
                Queue(key, value);
                return;
            }
            if (InLobby(out _))
            {
                var sb = new StringBuilder(Tag).Append("R|");
                Pack(sb, key, value ?? "");
                Send(sb.ToString());
            }
        }

        /// <summary>
        /// Returns a copy and empties the stored list, which stays in Inbox. An unknown key gives
        /// an empty list.
        /// </summary>
        public static List<string> Take(string key)
        {
            var result = new List<string>();
            if (key != null && Inbox.TryGetValue(key, out var list))
            {
                result.AddRange(list);
                list.Clear();
            }
            return result;
        }

        private static void Queue(string key, string value)
        {
            if (!Inbox.TryGetValue(key, out var list))
                list = Inbox[key] = new List<string>();
            // At most 40 values wait per key. Further ones are dropped until Take drains the list.
            if (list.Count < 40) list.Add(value ?? "");
        }

        /// <summary>
        /// Meant to be called regularly. Polling happens on every call, and sending at most every
        /// 0.4 s.
        /// </summary>
        public static void Update()
        {
            Poll();
            if (Time.unscaledTime < _nextFlush) return;
            _nextFlush = Time.unscaledTime + 0.4f;

            if (!InLobby(out _)) return;

            if (IsGuest)
            {
                // Hellos repeat every 6 s only while Remote is empty.
                if (Remote.Count == 0 && Time.unscaledTime - _helloAt > 6f)
                {
                    _helloAt = Time.unscaledTime;
                    Send(Tag + "H|" + Me);
                }
                return;
            }

            bool all = false;
            // A hello inside the 3 s window stays pending in _wantFull and is answered on a later
            // cycle.
            if (_wantFull && Time.unscaledTime - _answeredHelloAt > 3f)
            {
                _wantFull = false;
                _answeredHelloAt = Time.unscaledTime;
                all = true;
            }
            if (Time.unscaledTime > _nextFull)
            {
                _nextFull = Time.unscaledTime + 30f;
                all = true;
            }
            Flush(all);
        }

        private static void Flush(bool all)
        {
            var sb = new StringBuilder(Tag).Append("S|");
            int header = sb.Length;
            foreach (var kv in Local)
            {
                if (!all && Sent.TryGetValue(kv.Key, out var last) && last == kv.Value) continue;
                // Sent is updated before the send, so a lost message is not resent until the next
                // full send.
                Sent[kv.Key] = kv.Value;
                string value = kv.Value ?? "";
                // The 16 extra chars allow for the length prefix. Example: a 10-char key with a
                // 2790-char value comes to 2816, which is over 2800, so the value goes out in
                // chunks.
                if (value.Length + kv.Key.Length + 16 > MaxChunk)
                {
                    SendChunked(kv.Key, value);
                }
                else
                {
                    // The batch goes out and is reset to the header before a record that would
                    // overflow it.
                    if (sb.Length + value.Length + kv.Key.Length + 16 > MaxChunk)
                    {
                        Send(sb.ToString());
                        sb.Length = header;
                    }
                    Pack(sb, kv.Key, value);
                }
            }
            if (sb.Length > header) Send(sb.ToString());
        }

        private static void SendChunked(string key, string v)
        {
            // Leaves 40 chars for the tag, transfer id, index and count. Example: with a 10-char
            // key the size is 2750, so a 6000-char value makes 3 chunks of 2750, 2750 and 500.
            int size = MaxChunk - key.Length - 40;
            int count = (v.Length + size - 1) / size;
            string transfer = Me + (++_chunkSeq).ToString(CultureInfo.InvariantCulture);
            for (int i = 0; i < count; i++)
            {
                string part = v.Substring(i * size, Math.Min(size, v.Length - i * size));
                Send(Tag + "P|" + transfer + "|" + i.ToString() + "|" + count.ToString() + "|" + key + "|" + part);
            }
        }

        /// <summary>
        /// Creates an empty list. Queue does not need it.
        /// </summary>
        public static void Listen(string key)
        {
            if (key != null && !Inbox.ContainsKey(key))
                Inbox[key] = new List<string>();
        }

        internal static void TestEcho(string text)
        {
            // Any peer's Poll stores this message in Echo.
            Send(Tag + "T|" + text);
        }

        internal static void TestPoll()
        {
            Poll();
        }

        /// <summary>
        /// _nextChat is left unchanged, so chat entries already read are not replayed.
        /// </summary>
        public static void Reset()
        {
            Local.Clear();
            Sent.Clear();
            Remote.Clear();
            Partial.Clear();
            Inbox.Clear();
            _wantFull = false;
            _helloAt = -100f;
        }
    }
}
