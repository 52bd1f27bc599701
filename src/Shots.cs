/*
 * Tracks the projectiles and mines this side's game creates, and on a timed tick sends batches of
 * their positions, plus the ids of those that ended, to the other screens; the host also relays
 * every batch it receives. On receipt, each sender's shot id gets a stripped-down copy of the
 * matching prefab's look, taken from a pool or instantiated. TickVisuals eases that copy toward
 * each new position. When its end is reported, the copy is replaced by the prefab's impact effect
 * and returned to the pool. Tracked entries (own, ended) describe outgoing shots and Vis entries
 * (vis, pool) incoming ones; both are emptied on scene load, and the prefab tables are built
 * lazily the first time a look is needed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;
using Il2Cpp;

namespace WanderNet
{
    // The shots you see in an online run. A projectile is simulated on the screen that fired it,
    // so every other screen saw nothing of it. Each side now sends the shots it made: the round is
    // built from its own prefab, named by a key the two sides share, follows the positions sent,
    // shows the sender's impact zone marking, and when it ends is replaced by its impact effect
    // where it was.
    public static class Shots
    {
        /// <summary>
        /// Unscaled time at or after which Tick sends the next batch.
        /// </summary>
        private static float sendT;
        /// <summary>
        /// Sent counts packets sent, Recv batches accepted from others, and Shown the remote looks
        /// created.
        /// </summary>
        public static int Sent, Recv, Shown;

        /// <summary>
        /// One outgoing shot: p is set for a projectile or m for a mine, with its wire id, prefab
        /// key, last sent position, whether it has gone out once, how many records were sent and
        /// when the last one went.
        /// </summary>
        private class Tracked
        {
            public int id;
            public ProjectileV2 p;
            public Il2Cpp.Mine m;
            public string key;
            public Vector3 last;
            public bool announced;
            public int sends;
            public float sentT;
        }
        /// <summary>
        /// Keyed by the native pointer, so a projectile reported by both patches is tracked only
        /// once.
        /// </summary>
        private static readonly Dictionary<IntPtr, Tracked> own = new Dictionary<IntPtr, Tracked>();
        /// <summary>
        /// Only ids of announced shots land here, since receivers hold nothing for an id they never
        /// saw.
        /// </summary>
        private static readonly List<int> ended = new List<int>();
        /// <summary>
        /// Grows from 1, so an id is unique per sender; receivers pair it with the sender byte.
        /// </summary>
        private static int nextId = 1;

        /// <summary>
        /// One incoming shot drawn here: from and to bound the current easing, vel is the last
        /// measured speed, t0 is when easing began, lastT is the last update and dur is the easing
        /// length.
        /// </summary>
        private class Vis
        {
            public GameObject go;
            public GameObject ind;
            public string key;
            public Vector3 from, to, vel;
            public float t0, lastT, dur = 0.1f;
        }
        /// <summary>
        /// Key is (sender &lt;&lt; 32) | id; sender 2 with id 5 gives 0x0000000200000005, so equal
        /// ids from different senders never clash.
        /// </summary>
        private static readonly Dictionary<long, Vis> vis = new Dictionary<long, Vis>();
        private static readonly Dictionary<string, Stack<GameObject>> pool = new Dictionary<string, Stack<GameObject>>();
        /// <summary>
        /// Null until Take first needs it and reset on scene load, so the next Take rescans the
        /// prefabs; impacts and indicators are filled in the same scan.
        /// </summary>
        private static Dictionary<string, GameObject> templates;
        private static readonly Dictionary<string, GameObject> impacts = new Dictionary<string, GameObject>();
        private static readonly Dictionary<string, GameObject> indicators = new Dictionary<string, GameObject>();
        /// <summary>
        /// Keys already logged, so each missing look or failed copy is reported once.
        /// </summary>
        private static readonly HashSet<string> missing = new HashSet<string>();
        public static int IndicatorsShown;
        public static int Impacts;

        /// <summary>
        /// minePollT is the next mine scan; impactWindowT ends the current one-second window in
        /// which liveImpacts counts effects.
        /// </summary>
        private static float minePollT, impactWindowT;
        private static int liveImpacts;

        /// <summary>
        /// Forgets every outgoing shot and destroys every drawn and pooled look; gap, lastRecvT and
        /// the counters are kept.
        /// </summary>
        public static void OnSceneLoaded()
        {
            own.Clear();
            ended.Clear();
            foreach (Vis v in vis.Values) if (v.go != null) UnityEngine.Object.Destroy(v.go);
            vis.Clear();
            foreach (Stack<GameObject> free in pool.Values)
                foreach (GameObject g in free) if (g != null) UnityEngine.Object.Destroy(g);
            pool.Clear();
            templates = null;
        }

        private static bool InRun
        {
            // Sending, receiving and drawing happen only with a session active in the main scene
            // after the round has started.
            get { return Session.Active && Sync.Scene == "MAIN SCENE" && GM.gm != null && GM.gm.gameplayRoundStarted; }
        }
        // "(Clone)" and the counters Unity adds to a name that repeats.
        private static readonly Regex Suffix = new Regex(@"(\(Clone\)|\s*\(\d+\))+\s*$");
        /// <summary>
        /// "Rocket(Clone)" and "Rocket (2)(Clone)" both give "Rocket", so a live instance and its
        /// prefab share a key on both sides.
        /// </summary>
        private static string KeyOf(GameObject g) { return Suffix.Replace(g.name, ""); }

        private static void Track(ProjectileV2 p)
        {
            if (!InRun || p == null) return;
            // A client skips enemy-fired projectiles; those are tracked and sent by the host.
            if (Session.IsClient && p.firedByEnemy) return;
            if (own.ContainsKey(p.Pointer)) return;
            // At more than 400 entries new shots go untracked until old ones end.
            if (own.Count > 400) return;
            own[p.Pointer] = new Tracked { id = nextId++, p = p, key = KeyOf(p.gameObject), last = p.transform.position };
        }

        public static void Tick()
        {
            // Outside a run the outgoing list is dropped, but visuals still tick so leftover looks
            // get released.
            if (!InRun)
            {
                if (own.Count > 0) own.Clear();
                TickVisuals();
                return;
            }
            float now = Time.unscaledTime;
            if (now >= sendT)
            {
                // Host sends every 0.07 s, or every 0.5 s with no human guests; a client waits its
                // own rate but never less than 0.07 s.
                sendT = now + (Session.IsHost
                    ? (Session.HumanCount == 0 ? 0.5f : 0.07f)
                    : Mathf.Max(0.07f, Rates.MyInterval));
                Send();
            }
            TickVisuals();
        }

        // The landing spots of this side's shots whose impact zone is shown, each with a radius
        // a little wider than its damage radius.
        public static void LiveZones(List<ValueTuple<Vector3, float>> into)
        {
            // The list is cleared first so callers can reuse it. Radius example: aoeDamageRadius 2
            // gives max(4, 2) + 3 = 7; 6 gives 9.
            into.Clear();
            foreach (Tracked t in own.Values)
            {
                ProjectileV2 p = t.p;
                if (p == null) continue;
                try
                {
                    // WasCollected is checked before touching the object; the catch skips a shot
                    // that breaks mid-loop.
                    if (p.WasCollected || !p.hasImpactZoneIndicator) continue;
                    GameObject ind = p.impactZoneIndicator;
                    if (ind == null || !ind.activeInHierarchy) continue;
                    into.Add(new ValueTuple<Vector3, float>(p.targetPos, Mathf.Max(4f, p.aoeDamageRadius) + 3f));
                }
                catch { }
            }
        }

        /// <summary>
        /// Mines are found by scanning the game's list at most every 0.2 s; each new one gets an
        /// entry with m set, under the same 400 cap.
        /// </summary>
        private static void PollMines()
        {
            if (Time.unscaledTime < minePollT) return;
            minePollT = Time.unscaledTime + 0.2f;
            try
            {
                var list = GM.gm.am.allMinesInGame;
                if (list == null) return;
                foreach (Il2Cpp.Mine m in list)
                {
                    if (m == null || own.ContainsKey(m.Pointer)) continue;
                    if (own.Count > 400) break;
                    own[m.Pointer] = new Tracked { id = nextId++, m = m, key = KeyOf(m.gameObject), last = m.transform.position };
                }
            }
            catch { }
        }

        // One batch of the shots in the air right now. A position line per shot that is still
        // going; a flag on it the first three times, naming the look and whether the zone is
        // drawn. Then the ids of the shots that have ended.
        private static void Send()
        {
            PollMines();
            var done = new List<IntPtr>();
            var live = new List<Tracked>();
            foreach (KeyValuePair<IntPtr, Tracked> kv in own)
            {
                Tracked t = kv.Value;
                ProjectileV2 p = t.p;
                bool alive = false;
                Transform tr = null;
                try
                {
                    if (p != null)
                    {
                        // A projectile ends once collected, inactive or self-destroying; a mine
                        // once collected or inactive. An exception leaves alive false, so the
                        // entry is dropped.
                        alive = !p.WasCollected && p.gameObject.activeInHierarchy && !p.selfDestroyStarted;
                        tr = alive ? p.transform : null;
                    }
                    else if (t.m != null)
                    {
                        alive = !t.m.WasCollected && t.m.gameObject.activeInHierarchy;
                        tr = alive ? t.m.transform : null;
                    }
                }
                catch { }
                if (!alive)
                {
                    done.Add(kv.Key);
                    if (t.announced) ended.Add(t.id);
                    continue;
                }
                Vector3 pos = tr.position;
                // An announced shot that moved under 0.05 units (0.0025 is 0.05 squared) and went
                // out under 0.8 s ago is skipped. A resting mine is still resent within about 0.8
                // s, inside the receiver's 1.5 s timeout.
                if (t.announced && (pos - t.last).sqrMagnitude < 0.0025f && Time.unscaledTime - t.sentT < 0.8f)
                    continue;
                t.last = pos;
                t.sentT = Time.unscaledTime;
                live.Add(t);
            }
            // Removal waits until after the loop because own cannot change while it is being
            // enumerated.
            foreach (IntPtr k in done) own.Remove(k);
            if (live.Count == 0 && ended.Count == 0) return;

            // With no human guests nothing goes out, but shots are marked announced and ended is
            // emptied so nothing piles up; sends stays untouched, so a guest who joins later still
            // receives the key.
            if (Session.HumanCount == 0 && Session.IsHost)
            {
                foreach (Tracked t in live) t.announced = true;
                ended.Clear();
                return;
            }

            // Records fill a packet until its stream passes 820 bytes. Ended ids then fill the
            // space up to 980 bytes at 4 bytes each: a 900-byte stream leaves room for (980 - 900)
            // / 4 = 20 ids.
            int i = 0;
            while (i < live.Count || ended.Count > 0)
            {
                var ms = new MemoryStream(1024);
                var bw = new BinaryWriter(ms, Encoding.UTF8);
                int n = 0;
                while (i < live.Count && ms.Length < 820)
                {
                    Tracked t = live[i++];
                    n++;
                    // The key goes in a shot's first three records, because receivers skip
                    // key-less records for ids they do not know.
                    bool withKey = t.sends++ < 3;
                    bw.Write(t.id); bw.Write(withKey);
                    if (withKey)
                    {
                        bw.Write(t.key);
                        GameObject ind = null;
                        try
                        {
                            if (t.p != null && t.p.hasImpactZoneIndicator && t.p.impactZoneIndicator != null
                                && t.p.impactZoneIndicator.activeInHierarchy)
                                ind = t.p.impactZoneIndicator;
                        }
                        catch { }
                        bw.Write(ind != null);
                        if (ind != null)
                        {
                            Vector3 ip = ind.transform.position;
                            bw.Write(ip.x); bw.Write(ip.y); bw.Write(ip.z);
                            bw.Write(ind.transform.eulerAngles.y);
                            bw.Write(ind.transform.lossyScale.x); bw.Write(ind.transform.lossyScale.z);
                        }
                    }
                    // Set here so a shot ending later is reported in ended.
                    t.announced = true;
                    bw.Write(t.last.x); bw.Write(t.last.y); bw.Write(t.last.z);
                }

                int endCount = Mathf.Min(ended.Count, Mathf.Max(0, (980 - (int)ms.Length) / 4));
                bw.Flush();
                // Layout, which Handle reads in order: ushort record count, the records, ushort
                // end count, then int ids.
                var body = new W(Msg.Proj, Session.MyId);
                body.b.Write((ushort)n);
                body.b.Write(ms.ToArray());
                body.b.Write((ushort)endCount);
                for (int k = 0; k < endCount; k++) body.b.Write(ended[k]);
                // Ids that did not fit stay for the next packet or batch.
                ended.RemoveRange(0, endCount);
                byte[] bytes = body.Bytes();
                if (Session.IsHost) Session.Broadcast(bytes, false, 255, true);
                else Session.ToHost(bytes, false);
                Sent++;
                // Stops if a packet carried nothing, so the loop cannot spin.
                if (n == 0 && endCount == 0) break;
            }
        }

        public static void Handle(byte from, R r, byte[] raw)
        {
            // The host relays first, then drops its own echoes and anything outside a run.
            if (Session.IsHost) Session.Broadcast(raw, false, from, true);
            if (from == Session.MyId || !InRun) return;
            Recv++;

            // how far apart this sender's messages land, for smoothing
            float now = Time.unscaledTime;
            if (lastRecvT.TryGetValue(from, out float prevT))
            {
                gap.TryGetValue(from, out float was);
                // Per-sender average message gap, clamped to 0.03–0.3 s with weight 0.2; the first
                // message assumes 0.1. Example: 0.1 then a 0.2 s gap gives 0.1 + 0.2 × 0.1 = 0.12.
                gap[from] = Mathf.Lerp(was <= 0 ? 0.1f : was, Mathf.Clamp(now - prevT, 0.03f, 0.3f), 0.2f);
            }
            lastRecvT[from] = now;
            gap.TryGetValue(from, out float dt);
            if (dt <= 0) dt = 0.1f;

            int n = r.b.ReadUInt16();
            for (int i = 0; i < n; i++)
            {
                int id = r.b.ReadInt32();
                bool withKey = r.b.ReadBoolean();
                // The record layout must match Send exactly: id, withKey, then the key and marking
                // only when withKey is set, then the position.
                string key = withKey ? r.b.ReadString() : null;
                bool hasInd = false;
                Vector3 ipos = Vector3.zero;
                float irot = 0, isx = 1, isz = 1;
                if (withKey)
                {
                    hasInd = r.b.ReadBoolean();
                    if (hasInd) { ipos = r.V3(); irot = r.b.ReadSingle(); isx = r.b.ReadSingle(); isz = r.b.ReadSingle(); }
                }
                Vector3 pos = r.V3();
                long visKey = ((long)from << 32) | (uint)id;

                if (!vis.TryGetValue(visKey, out Vis v))
                {
                    // An unknown id without a key is skipped; its fields are already read, so the
                    // stream stays aligned.
                    if (key == null) continue;
                    GameObject g = Take(key);
                    if (g == null) continue;
                    g.transform.position = pos;
                    v = new Vis { go = g, key = key, from = pos, to = pos, t0 = now, dur = dt };
                    vis[visKey] = v;
                    Shown++;
                }
                else
                {
                    // The next ease starts where the look is drawn now, so it never jumps. vel is
                    // the move between targets over the time since the last update, at least 0.03
                    // s.
                    v.from = v.go != null ? v.go.transform.position : v.to;
                    Vector3 move = pos - v.to;
                    v.vel = v.lastT > 0 ? move / Mathf.Max(0.03f, now - v.lastT) : Vector3.zero;
                    v.to = pos;
                    v.t0 = now;
                    v.dur = dt;
                }
                v.lastT = now;

                // A shot's marking is created at most once.
                if (hasInd && v.ind == null)
                {
                    v.ind = Indicator(v.key, ipos, irot, isx, isz);
                }
            }

            int endCount = r.b.ReadUInt16();
            for (int i = 0; i < endCount; i++)
            {
                int id = r.b.ReadInt32();
                long visKey = ((long)from << 32) | (uint)id;
                if (vis.TryGetValue(visKey, out Vis v))
                {
                    // The impact appears where the look is drawn, then the look is released.
                    if (v.go != null) Impact(v.key, v.go.transform.position);
                    Release(v);
                    vis.Remove(visKey);
                }
            }
        }

        private static void TickVisuals()
        {
            if (vis.Count == 0) return;
            float now = Time.unscaledTime;
            List<long> gone = null;
            foreach (KeyValuePair<long, Vis> kv in vis)
            {
                Vis v = kv.Value;
                // A look is dropped when it is destroyed, has had no update for 1.5 s, or the run
                // is over.
                if (v.go == null || now - v.lastT > 1.5f || !InRun)
                {
                    (gone ?? (gone = new List<long>())).Add(kv.Key);
                    continue;
                }
                // While f < 1 the look lerps from→to; after that it extrapolates along vel for at
                // most 0.1 s. Example: dur 0.1 and 0.15 s since t0 gives f = 1.5 and position to +
                // vel × 0.05.
                float f = (now - v.t0) / Mathf.Max(0.01f, v.dur);
                Vector3 want = f < 1f ? Vector3.Lerp(v.from, v.to, f) : v.to + v.vel * Mathf.Min(now - (v.t0 + v.dur), 0.1f);
                Transform tr = v.go.transform;
                Vector3 step = want - tr.position;
                tr.position = want;
                // The look turns toward travel only on steps over 0.02 units, so a resting look
                // keeps its facing and LookRotation never gets a zero vector.
                if (step.sqrMagnitude > 0.0004f) tr.rotation = Quaternion.LookRotation(step.normalized);
            }
            if (gone != null)
                foreach (long k in gone)
                {
                    if (vis.TryGetValue(k, out Vis v)) Release(v);
                    vis.Remove(k);
                }
        }

        // A fresh object of this kind of shot, off the prefab it is made from.
        private static GameObject Take(string key)
        {
            // Pooled looks come first; destroyed ones are skipped, and trails are cleared so a
            // reused look draws no streak from its old spot.
            if (pool.TryGetValue(key, out Stack<GameObject>free))
            {
                while (free.Count > 0)
                {
                    GameObject pooled = free.Pop();
                    if (pooled != null)
                    {
                        pooled.SetActive(true);
                        foreach (TrailRenderer tr in pooled.GetComponentsInChildren<TrailRenderer>(true))
                        { try { tr.Clear(); } catch { } }
                        return pooled;
                    }
                }
            }
            // No new look is made once more than 300 are drawn.
            if (vis.Count > 300) return null;
            if (templates == null)
            {
                templates = new Dictionary<string, GameObject>();
                foreach (ProjectileV2 p in Resources.FindObjectsOfTypeAll<ProjectileV2>())
                {
                    if (p == null) continue;
                    GameObject g0 = p.gameObject;
                    // Objects in a valid scene are live instances, so only prefabs feed the
                    // tables; the first prefab for a key wins, and its skin is preferred over the
                    // whole object.
                    if (g0.scene.IsValid()) continue;
                    string k0 = KeyOf(g0);
                    if (!templates.ContainsKey(k0))
                    {
                        templates[k0] = p.skin != null ? p.skin : g0;
                        if (p.effectOnImpact != null) impacts[k0] = p.effectOnImpact;
                        if (p.impactZoneIndicator != null) indicators[k0] = p.impactZoneIndicator;
                    }
                }
                // Mines are scanned after projectiles, so a projectile key already present keeps
                // its entry.
                foreach (Il2Cpp.Mine m in Resources.FindObjectsOfTypeAll<Il2Cpp.Mine>())
                {
                    if (m == null) continue;
                    GameObject g0 = m.gameObject;
                    if (g0.scene.IsValid()) continue;
                    string k0 = KeyOf(g0);
                    if (!templates.ContainsKey(k0))
                    {
                        templates[k0] = m.skin != null ? m.skin : g0;
                        if (m.detonationEffect != null) impacts[k0] = m.detonationEffect;
                    }
                }
            }
            if (!templates.TryGetValue(key, out GameObject tmpl) || tmpl == null)
            {
                if (missing.Add(key)) Session.L("No look for projectile '" + key + "'");
                return null;
            }
            GameObject o;
            try { o = UnityEngine.Object.Instantiate(tmpl); } catch (Exception e) { if (missing.Add(key)) Mod.Log.Warning("projectile look: " + e.Message); return null; }
            o.name = "WN_Shot_" + key;
            // Only the look stays: every component that is not a mesh, trail or particle goes.
            foreach (Component c in o.GetComponentsInChildren<Component>(true))
            {
                if (c == null) continue;
                // Components are matched by their Il2Cpp type name.
                string t = c.GetIl2CppType().Name;
                if (t == "Transform" || t == "MeshFilter" || t == "MeshRenderer" || t == "SkinnedMeshRenderer"
                    || t == "TrailRenderer" || t == "ParticleSystem" || t == "ParticleSystemRenderer") continue;
                // Destroy takes effect at the end of the frame, so behaviours and colliders are
                // disabled first to stop them acting meanwhile.
                try { Behaviour b = c.TryCast<Behaviour>(); if (b != null) b.enabled = false; } catch { }
                try { Collider cl = c.TryCast<Collider>(); if (cl != null) cl.enabled = false; } catch { }
                try { UnityEngine.Object.Destroy(c); } catch { }
            }
            o.transform.SetParent(null, false);
            // The copy sits at the root with the prefab's world scale, so a skin taken from inside
            // a prefab keeps its size.
            o.transform.localScale = tmpl.transform.lossyScale;
            o.SetActive(true);
            return o;
        }

        private static void Impact(string key, Vector3 pos)
        {
            if (!impacts.TryGetValue(key, out GameObject e) || e == null) return;
            // At most 25 effects per one-second window; a window opens on the first impact after
            // the last one expired.
            if (Time.unscaledTime > impactWindowT) { impactWindowT = Time.unscaledTime + 1f; liveImpacts = 0; }
            if (++liveImpacts > 25) return;
            try
            {
                GameObject ex = UnityEngine.Object.Instantiate(e);
                ex.name = "WN_Impact_" + key;
                foreach (Component c in ex.GetComponentsInChildren<Component>(true))
                {
                    if (c == null) continue;
                    string t = c.GetIl2CppType().Name;
                    // Effects also keep VFX and lights; colliders are disabled before the other
                    // components go.
                    if (t == "Transform" || t == "MeshFilter" || t == "MeshRenderer" || t == "ParticleSystem" || t == "ParticleSystemRenderer" || t == "TrailRenderer" || t == "VisualEffect" || t == "VFXRenderer" || t == "Light") continue;
                    try { Collider cl = c.TryCast<Collider>(); if (cl != null) cl.enabled = false; } catch { }
                    try { UnityEngine.Object.Destroy(c); } catch { }
                }
                ex.transform.SetParent(null, false);
                ex.transform.position = pos;
                ex.transform.localScale = e.transform.lossyScale;
                ex.SetActive(true);
                foreach (ParticleSystem ps in ex.GetComponentsInChildren<ParticleSystem>(true)) { try { ps.Play(true); } catch { } }
                // Effects are not pooled; each is destroyed after 4 s.
                UnityEngine.Object.Destroy(ex, 4f);
                Impacts++;
            }
            catch (Exception ex2) { if (missing.Add("impact:" + key)) Mod.Log.Warning("impact look: " + ex2.Message); }
        }

        // The sender's impact zone marking for this kind of shot, placed, turned and stretched
        // as the sender has it.
        private static GameObject Indicator(string key, Vector3 pos, float rotY, float sx, float sz)
        {
            // Only yaw is applied and the template's y scale is kept; the marking dies after 8 s,
            // or sooner through Release.
            if (!indicators.TryGetValue(key, out GameObject tmpl) || tmpl == null) return null;
            try
            {
                GameObject ind = UnityEngine.Object.Instantiate(tmpl);
                ind.name = "WN_Indicator_" + key;
                ind.transform.SetParent(null, false);
                ind.transform.position = pos;
                ind.transform.rotation = Quaternion.Euler(0, rotY, 0);
                Vector3 cur = ind.transform.localScale;
                ind.transform.localScale = new Vector3(sx, cur.y, sz);
                ind.SetActive(true);
                IndicatorsShown++;
                UnityEngine.Object.Destroy(ind, 8f);
                return ind;
            }
            catch (Exception e) { Mod.Log.Warning("indicator: " + e.Message); return null; }
        }

        private static void Release(Vis v)
        {
            // The marking is destroyed; the look is deactivated and pooled up to 40 per key, and
            // any beyond that are destroyed.
            if (v.ind != null) { try { UnityEngine.Object.Destroy(v.ind); } catch { } v.ind = null; }
            if (v.go == null) return;
            v.go.SetActive(false);
            if (!pool.TryGetValue(v.key, out Stack<GameObject> free)) pool[v.key] = free = new Stack<GameObject>();
            if (free.Count < 40) free.Push(v.go);
            else UnityEngine.Object.Destroy(v.go);
        }

        /// <summary>
        /// Keyed by sender byte and kept across scenes.
        /// </summary>
        private static readonly Dictionary<byte, float> gap = new Dictionary<byte, float>(), lastRecvT = new Dictionary<byte, float>();

        /// <summary>
        /// Both hooks call Track; the pointer check keeps whichever runs first, and the catch keeps
        /// a failure out of the game's own method.
        /// </summary>
        [HarmonyPatch(typeof(ProjectileV2), "BeginProjectileLifecycle")]
        private static class Patch_Begin { static void Postfix(ProjectileV2 __instance) { try { Track(__instance); } catch { } } }
        [HarmonyPatch(typeof(ProjectileV2), "StartSetup")]
        private static class Patch_Setup { static void Postfix(ProjectileV2 __instance) { try { Track(__instance); } catch { } } }
    }
}
