/*
 * Plays a character's voice lines from a dedicated Wwise bank and stops them from talking over
 * each other or over the character's other voice audio. Load parses a table of event names and
 * clip lengths into per-event pools of variants, one per language. Say and Post pick a variant,
 * check cooldowns, priority and other audio for that body, then post the Wwise event and record
 * when it ends. A damage hook adds hit victims to a pending list, and the Runner's Update turns
 * deaths seen within half a second into kill lines, queuing them for up to four seconds when the
 * body is busy. Install must run first to register the bank and the hooks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using R2API.Networking;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace YoungNeji
{
    // Dialogue lines played from a dedicated sound bank, in English or
    // Japanese depending on the player's voice loadout. Kill lines are
    // decided once a damaged victim dies, and can be queued briefly when a
    // more important line is already playing.
    public static class NejiLines
    {
        public const int Grunt = 0;
        public const int Move = 1;
        public const int Big = 2;
        public const int Death = 4;

        static bool loaded;
        /// <summary>
        /// Maps an event stem such as "Kill" to all of its numbered variants.
        /// </summary>
        static readonly Dictionary<string, List<Variant>> pools = new Dictionary<string, List<Variant>>();
        /// <summary>
        /// Keyed by body instance id; holds the line currently playing and when it ends, as
        /// computed from the table's clip length.
        /// </summary>
        static readonly Dictionary<int, Speaking> speaking = new Dictionary<int, Speaking>();
        /// <summary>
        /// Keyed by event key joined to the body id; the time that line last played, used for the
        /// per-call gap.
        /// </summary>
        static readonly Dictionary<string, float> last = new Dictionary<string, float>();
        /// <summary>
        /// Same key as the last field; the variant index played last time, so the next pick can
        /// avoid it.
        /// </summary>
        static readonly Dictionary<string, int> lastIndex = new Dictionary<string, int>();
        /// <summary>
        /// Counters that are only incremented here and never read by this code.
        /// </summary>
        public static int Posted, Skipped, Yielded;

        // Set when the last Post was refused because something else was speaking.
        static bool lastBusy;
        /// <summary>
        /// Created on the first notified hit and then drives pending kills and queued lines every
        /// frame.
        /// </summary>
        static Runner runner;

        // Optional chatter lines share one cooldown per body.
        public static float ChatterGap = 12f;
        static readonly Dictionary<int, float> chatterAt = new Dictionary<int, float>();

        public static float PalmsQuiet = 1.6f;
        /// <summary>
        /// Keyed by body id; the last time barrage was seen active, which starts the PalmsQuiet
        /// window.
        /// </summary>
        static readonly Dictionary<int, float> palmsSeen = new Dictionary<int, float>();

        static BodyIndex nejiIndex = BodyIndex.None;

        // The death line fires once per body.
        static readonly HashSet<int> deathSaid = new HashSet<int>();

        static readonly List<Queued> queued = new List<Queued>();
        static readonly List<Pending> pending = new List<Pending>();
        /// <summary>
        /// Victims already turned into a kill, with the time, so later damage messages for the same
        /// corpse are ignored.
        /// </summary>
        static readonly Dictionary<HealthComponent, float> counted = new Dictionary<HealthComponent, float>();

        // One line: the same event in both languages, with the clip lengths.
        sealed class Variant
        {
            public string jp, en;
            public float lenJp, lenEn;
        }

        sealed class Speaking
        {
            /// <summary>
            /// Compared with an incoming priority: lower loses, and an equal one loses too unless
            /// it is Big or higher.
            /// </summary>
            public int prio;
            public uint id;
            public string key;
            /// <summary>
            /// A Time.time value; -1 means nothing is playing.
            /// </summary>
            public float until = -1;
        }

        // A damaged victim waiting to be seen dead.
        sealed class Pending
        {
            public CharacterBody me;
            public HealthComponent hc;
            /// <summary>
            /// Deadline for seeing the victim dead, set once when the victim is first added and not
            /// extended by later hits.
            /// </summary>
            public float until;
            /// <summary>
            /// Set when any hit came from a special or barrage; such kills get no line.
            /// </summary>
            public bool palms;
        }

        // A kill line waiting for the current line to end.
        sealed class Queued
        {
            public CharacterBody me;
            public string key;
            public int prio;
            public float gap;
            public bool optional;
            /// <summary>
            /// The queued line is dropped once Time.time passes this.
            /// </summary>
            public float until;
        }

        static void Info(string s)
        {
            Plugin.instance.Log.LogInfo(s);
        }

        /// <summary>
        /// Runs once; later calls return at once, even if the table failed to read.
        /// </summary>
        public static void Load()
        {
            if (loaded) return;
            loaded = true;

            // NejiLines09.tsv lists each event with its clip length.
            try
            {
                string tsv = Path.Combine(Visual.Assets, "Audio", "NejiLines09.tsv");
                var byKey = new Dictionary<string, Variant>();
                foreach (var line in File.ReadAllLines(tsv))
                {
                    var p = line.Split('\t');
                    // Skips headers and any row that is not a line event or has no length column.
                    if (p.Length < 2 || !p[0].StartsWith("Play_NJL_")) continue;

                    string ev = p[0];
                    bool en = ev.StartsWith("Play_NJL_VE_");
                    // Strips the language prefix; for "Play_NJL_VE_Kill_3" the 12 characters of
                    // "Play_NJL_VE_" go, leaving "Kill_3".
                    string rest = ev.Substring(en ? 12 : 11);
                    int cut = rest.LastIndexOf('_');
                    if (cut < 0) continue;

                    string stem = rest.Substring(0, cut);
                    // Continuing the example, stem is "Kill" and key is "Kill#3", so the English
                    // and Japanese rows with the same stem and number fill one Variant.
                    string key = stem + "#" + rest.Substring(cut + 1);
                    // A malformed number throws, and the catch below then leaves every later row
                    // unread.
                    float len = float.Parse(p[1], CultureInfo.InvariantCulture);
                    if (!byKey.TryGetValue(key, out var v))
                    {
                        byKey[key] = v = new Variant();
                        // Only the first row of a key adds the Variant, so the pool holds each
                        // numbered line once.
                        Pool(stem).Add(v);
                    }
                    if (en) { v.en = ev; v.lenEn = len; }
                    else { v.jp = ev; v.lenJp = len; }
                }
            }
            catch (Exception e) { Plugin.instance.Log.LogError("NEJI_LINES table: " + e.Message); }

            int n = 0;
            foreach (var kv in pools) n += kv.Value.Count;
            Info("NEJI_LINES loaded pools=" + pools.Count + " variants=" + n);
        }

        static List<Variant> Pool(string key)
        {
            if (!pools.TryGetValue(key, out var l)) pools[key] = l = new List<Variant>();
            return l;
        }

        public static bool Has(string key)
        {
            Load();
            // An event with no rows, or with an unknown stem, counts as missing.
            return pools.TryGetValue(key, out var l) && l.Count > 0;
        }

        static bool Local(CharacterBody b)
        {
            // Only used in the post log.
            return b && b.isPlayerControlled && Util.HasEffectiveAuthority(b.gameObject);
        }

        // Returns what else is currently speaking for this body, or null.
        static string Legacy(CharacterBody b)
        {
            var nb = b.GetComponent<NejiBody>();
            int id = b.GetInstanceID();
            // While barrage is active its timestamp is refreshed on each call, so palms-end is
            // measured from the last call that saw it.
            if (nb && nb.barrage)
            {
                palmsSeen[id] = Time.time;
                return "palms";
            }
            // With PalmsQuiet at 1.6, a call 1.0 s after barrage ended still reports busy and one
            // at 2.0 s does not.
            if (palmsSeen.TryGetValue(id, out float t) && Time.time - t < PalmsQuiet)
                return "palms-end";
            var vo = b.GetComponent<NejiVoice>();
            if (vo && vo.Playing != 0u) return "legacy-voice";
            return null;
        }

        // Stops the line this body is still playing, if any.
        public static void Yield(CharacterBody b)
        {
            // Does nothing when this body has no line or its recorded end time has passed.
            if (!b || !speaking.TryGetValue(b.GetInstanceID(), out var s) || s.id == 0 || Time.time >= s.until) return;
            // The second argument is the fade-out in milliseconds.
            AkSoundEngine.StopPlayingID(s.id, 70);
            Yielded++;
            Info("NEJI_LINE yield " + s.key + " t=" + Time.time.ToString("0.00"));
            s.until = -1;
            s.id = 0;
            s.key = null;
        }

        public static uint Say(CharacterBody b, string key, int prio = 1, float gap = 0f, float chance = 1f, GameObject emitter = null, bool? chatter = null)
        {
            // For chance 0.5, about half the calls return 0 before any state changes.
            if (chance < 1f && UnityEngine.Random.value > chance) return 0;
            // Chatter defaults to true exactly when a chance below 1 was given; lines at Death
            // priority or above skip the check for the body's other voice audio.
            return Post(b, key, prio, gap, chatter ?? chance < 1f, emitter, prio >= Death);
        }

        static uint Post(CharacterBody b, string key, int prio, float gap, bool optional, GameObject emitter, bool ignoreLegacy)
        {
            lastBusy = false;
            // Runs only on a client; returns 0 on dedicated servers or for a destroyed body.
            if (!b || !NetworkClient.active) return 0;
            Load();
            if (!Has(key)) return 0;

            int id = b.GetInstanceID();
            // For key "Kill" and body id 12345 this is "Kill12345".
            string gapKey = key + id;
            float now = Time.time;
            // A gap of 20 means a second call 5 s after the first returns 0 without counting a
            // skip, so lastBusy stays false.
            if (gap > 0f && last.TryGetValue(gapKey, out float t) && now - t < gap) return 0;
            // Optional lines also respect one shared cooldown per body, whatever their key.
            if (optional && chatterAt.TryGetValue(id, out t) && now - t < ChatterGap) return 0;

            if (!ignoreLegacy)
            {
                string busy = Legacy(b);
                if (busy != null)
                {
                    Skipped++;
                    lastBusy = true;
                    Info("NEJI_LINE skip " + key + " busy=" + busy + " t=" + now.ToString("0.00"));
                    return 0;
                }
            }

            if (!speaking.TryGetValue(id, out var s)) speaking[id] = s = new Speaking();
            // Example: a prio 1 line refuses another prio 1 line while it plays, but a prio 2 line
            // replaces a prio 2 line.
            if (now < s.until && (prio < s.prio || prio == s.prio && prio < Big))
            {
                Skipped++;
                lastBusy = true;
                Info("NEJI_LINE skip " + key + " busy=" + s.key + " prio=" + s.prio + " t=" + now.ToString("0.00"));
                return 0;
            }

            // Pick a variant, avoiding the one played last time.
            var pool = pools[key];
            // Without a remembered pick, any variant may be chosen.
            if (!lastIndex.TryGetValue(key + id, out int prev)) prev = -1;
            // With a previous pick the range drops one slot: for 3 variants and prev 1, Range
            // gives 0 or 1.
            int pick = pool.Count == 1 || prev < 0 ? UnityEngine.Random.Range(0, pool.Count) : UnityEngine.Random.Range(0, pool.Count - 1);
            // Shifting picks at or above prev skips it, so the example yields 0 or 2.
            if (pool.Count > 1 && prev >= 0 && pick >= prev) pick++;
            var v = pool[pick];

            bool en = VoiceLoadout.Get(b) == VoiceLoadout.Lang.English;
            string ev = en ? v.en : v.jp;
            float len = en ? v.lenEn : v.lenJp;
            // A variant recorded in only one language falls back to the other.
            if (ev == null)
            {
                ev = en ? v.jp : v.en;
                len = en ? v.lenJp : v.lenEn;
            }

            GameObject go = emitter ? emitter : b.gameObject;
            // Wwise needs an AkGameObj on the object before an event can be posted to it.
            if (!go.GetComponent<AkGameObj>()) go.AddComponent<AkGameObj>();
            uint playing = AkSoundEngine.PostEvent(ev, go);
            if (playing == 0u)
            {
                Info("NEJI_LINE not in a loaded bank: " + ev);
                return 0;
            }
            // The new line has started, so the previous line from this body is cut with an 80 ms
            // fade.
            if (s.id != 0 && s.id != playing) AkSoundEngine.StopPlayingID(s.id, 80);

            // The end time comes from the table's length, not from Wwise.
            s.until = now + len;
            s.prio = prio;
            s.id = playing;
            s.key = key;
            last[gapKey] = now;
            lastIndex[key + id] = pick;
            // Only successful optional lines start the shared chatter cooldown.
            if (optional) chatterAt[id] = now;
            Posted++;
            Info("NEJI_LINE post key=" + key + " v=" + pick + "/" + pool.Count + " ev=" + ev + " prio=" + prio
                + " len=" + len.ToString("0.00") + " body=" + id + " local=" + Local(b) + " t=" + now.ToString("0.00"));
            return playing;
        }

        public static void Track(CharacterBody b)
        {
            // Called each frame for its side effect of refreshing the barrage timestamp.
            if (b) Legacy(b);
        }

        public static bool Busy(CharacterBody b, int prio)
        {
            if (!b) return false;
            if (Legacy(b) != null) return true;
            // Applies the same priority rule as Post, so the Runner waits until Post would not
            // refuse for priority or other voice audio.
            return speaking.TryGetValue(b.GetInstanceID(), out var s) && Time.time < s.until
                && (prio < s.prio || prio == s.prio && prio < Big);
        }

        public static bool IsNeji(CharacterBody b)
        {
            if (!b) return false;
            // Looked up lazily once Plugin.body is set, then cached for later calls.
            if (nejiIndex == BodyIndex.None && Plugin.body) nejiIndex = BodyCatalog.FindBodyIndex(Plugin.body);
            return nejiIndex != BodyIndex.None && b.bodyIndex == nejiIndex;
        }

        // Plays the death line from a short-lived emitter left at the body's position.
        public static uint DeathLine(CharacterBody b)
        {
            // The HashSet makes the line fire once per body instance id.
            if (!b || !deathSaid.Add(b.GetInstanceID())) return 0;
            var go = new GameObject("Young Neji death voice");
            go.transform.position = b.corePosition;
            go.AddComponent<AkGameObj>();
            // Death priority bypasses the other-voice check and outranks every lower line on this
            // body.
            uint n = Say(b, "Death", Death, 0f, 1f, go);
            // The emitter is destroyed six seconds after the call.
            UnityEngine.Object.Destroy(go, 6f);
            return n;
        }

        static void KillLine(CharacterBody me, string key, int prio, float gap, float chance, bool chatter)
        {
            if (chance < 1f && UnityEngine.Random.value > chance) return;
            // A higher-priority line already queued for this body wins over this one.
            if (queued.Exists(q => q.me == me && q.prio > prio)) return;
            // Ends here when the line played or was refused for a reason other than busy, such as
            // cooldown or a missing event.
            if (Post(me, key, prio, gap, chatter, null, false) != 0 || !lastBusy) return;

            // Drops the new kill line while another kill line is still playing, so kills do not
            // pile up.
            if (speaking.TryGetValue(me.GetInstanceID(), out var s) && Time.time < s.until && s.key != null && s.key.StartsWith("Kill"))
                return;
            // Keeps at most one queued line per body; the newer one replaces the older.
            queued.RemoveAll(q => q.me == me);
            // The queued line waits up to four seconds before it is discarded.
            queued.Add(new Queued { me = me, key = key, prio = prio, gap = gap, optional = chatter, until = Time.time + 4f });
            Info("NEJI_LINE queue " + key + " t=" + Time.time.ToString("0.00"));
        }

        public static void Install()
        {
            string bnk = Path.Combine(Visual.Assets, "Audio", "NejiLines09.bnk");
            if (File.Exists(bnk)) R2API.SoundAPI.SoundBanks.Add(File.ReadAllBytes(bnk));
            else Plugin.instance.Log.LogError("NEJI_LINES missing NejiLines09.bnk");

            // Kill lines are driven from client damage notifications.
            GlobalEventManager.onClientDamageNotified += OnDamageNotified;
            CharacterBody.onBodyStartGlobal += b =>
            {
                // Adds the per-body component that handles stage, low-health and death lines.
                if (IsNeji(b) && !b.GetComponent<NejiMoments09>()) b.gameObject.AddComponent<NejiMoments09>();
            };
        }

        static void OnDamageNotified(DamageDealtMessage m)
        {
            if (m == null || !m.attacker || !m.victim) return;
            var me = m.attacker.GetComponent<CharacterBody>();
            if (!IsNeji(me)) return;
            var hc = m.victim.GetComponent<HealthComponent>();
            // Skips self-damage and victims whose death already produced a kill.
            if (!hc || !hc.body || hc.body == me || counted.ContainsKey(hc)) return;

            // Barrage, or damage within the quiet window after it, marks the kill as one that gets
            // no line.
            bool palms = m.damageType.damageSource == DamageSource.Special || Legacy(me) == "palms" || Legacy(me) == "palms-end";
            // Repeated hits on a pending victim only merge the palms flag and do not reset its
            // deadline.
            foreach (var p in pending)
            {
                if (p.hc == hc)
                {
                    p.palms |= palms;
                    return;
                }
            }
            // The victim must be seen dead within 0.5 s of its first recorded hit.
            pending.Add(new Pending { me = me, hc = hc, until = Time.time + 0.5f, palms = palms });
            if (!runner)
            {
                var go = new GameObject("NejiLines");
                // Survives scene loads, so the lists keep being processed across stages.
                UnityEngine.Object.DontDestroyOnLoad(go);
                runner = go.AddComponent<Runner>();
            }
        }

        sealed class Runner : MonoBehaviour
        {
            void Update()
            {
                // Walks backwards so RemoveAt does not skip entries.
                for (int i = pending.Count - 1; i >= 0; i--)
                {
                    var p = pending[i];
                    if (!p.hc || !p.me)
                    {
                        pending.RemoveAt(i);
                    }
                    else if (!p.hc.alive)
                    {
                        pending.RemoveAt(i);
                        // Recorded before choosing a line, so a palms kill is still counted and
                        // later hits on the corpse are ignored.
                        counted[p.hc] = Time.time;
                        // Above 64 entries, entries that are destroyed or older than ten seconds
                        // are pruned.
                        if (counted.Count > 64)
                        {
                            var stale = new List<HealthComponent>();
                            foreach (var kv in counted)
                                if (!kv.Key || Time.time - kv.Value > 10f) stale.Add(kv.Key);
                            foreach (var hc in stale) counted.Remove(hc);
                        }

                        var victim = p.hc.body;
                        Info("NEJI_LINE kill victim=" + (victim ? victim.name : "?")
                            + " elite=" + (victim && victim.isElite)
                            + " boss=" + (victim && (victim.isBoss || victim.isChampion))
                            + " palms=" + p.palms + " t=" + Time.time.ToString("0.00"));
                        // Barrage kills end here with no line.
                        if (p.palms) continue;

                        if (victim && (victim.isBoss || victim.isChampion))
                            KillLine(p.me, "KillBoss", 2, 10f, 1f, false);
                        else if (victim && victim.isElite)
                            KillLine(p.me, "KillElite", 1, 20f, 0.5f, false);
                        else
                            KillLine(p.me, "Kill", 0, 20f, 0.07f, true);
                    }
                    else if (Time.time > p.until)
                    {
                        pending.RemoveAt(i);
                    }
                }

                // Queued entries are removed once posted, even if Post refuses them again, for
                // example for the gap.
                for (int i = queued.Count - 1; i >= 0; i--)
                {
                    var q = queued[i];
                    if (!q.me || Time.time > q.until)
                    {
                        queued.RemoveAt(i);
                    }
                    else if (!Busy(q.me, q.prio))
                    {
                        // Ignores the result: a failed post is simply dropped.
                        Post(q.me, q.key, q.prio, q.gap, q.optional, null, false);
                        queued.RemoveAt(i);
                    }
                }
            }
        }
    }
}
