/*
 * Keeps enemy agents consistent between a host and its clients. The host gives each agent an
 * integer id in two maps that it keeps in step, one keyed by native pointer and one by id. It
 * announces each agent with ASpawn and ADespawn, and on each HostTick it sends only changed agents
 * to each human in the run scene as quantized AStates batches. Clients bind each id to a local
 * puppet, either by adopting a nearby local agent of the same prefab or by instantiating a cached
 * asset, and ClientTick interpolates puppets toward each received state. A client's hit goes to
 * the host as ADamage with a 16-bit sequence number and is predicted locally. The host echoes that
 * sequence back as an ack in later state packets, and ShownHp subtracts only the hits newer than
 * the ack from the host's HP.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Il2Cpp;
using UnityEngine;
using UnityEngine.Rendering;

namespace WanderNet
{
    // Shared enemies.
    //
    // Only the HOST simulates agents. It announces each one with a spawn message and then
    // streams compact state packets (position, rotation, HP) to every human in the run scene.
    // Clients turn their own copies into puppets: the logic components are switched off and the
    // transform is moved along the received states. Client hits travel to the host, which
    // applies them through the agent's own TakeDamage.
    public static class Enemies
    {
        /// <summary>
        /// Host registry keyed by the agent's native pointer. It holds the same NetAgent objects as
        /// hostById, so every add and remove touches both maps.
        /// </summary>
        static readonly Dictionary<nint, NetAgent> hostByPtr = new Dictionary<nint, NetAgent>();
        /// <summary>
        /// Host registry keyed by network id. ReqSync and SendAllTo walk this map, and incoming
        /// ADamage, AAbsorbed and ReqAgent look agents up in it.
        /// </summary>
        static readonly Dictionary<int, NetAgent> hostById = new Dictionary<int, NetAgent>();
        /// <summary>
        /// Host id counter, taken and incremented per HostOnAdd and set back to 1 by Reset, so ids
        /// are unique within one scene.
        /// </summary>
        static int nextId = 1;
        /// <summary>
        /// stateT is the earliest time of the next state pass, 0.05 s apart. fullT is the next full
        /// pass: 2 s apart with humans present, or a 5 s pruning pass with none.
        /// </summary>
        static float stateT, fullT;

        // client side
        static readonly Dictionary<int, NetAgent> puppets = new Dictionary<int, NetAgent>();
        /// <summary>
        /// Client reverse map from a puppet's native pointer to its host id. It is kept in step
        /// with puppets, so IsPuppet and ClientDamage can find the id from an Agent.
        /// </summary>
        static readonly Dictionary<nint, int> puppetPtr = new Dictionary<nint, int>();
        /// <summary>
        /// Keyed by the asset GameObject's own name. It is built lazily on the first ClientSpawn
        /// and set back to null by Reset, so the next scene builds it again.
        /// </summary>
        static Dictionary<string, GameObject> prefabs;       // Resources-only copies, built once
        static Dictionary<string, GameObject> byAgentName;   // same, keyed by the agent's own name
        /// <summary>
        /// Prefab names already reported as unknown, so each missing name is logged once. Reset
        /// does not clear it.
        /// </summary>
        static readonly HashSet<string> unknownLogged = new HashSet<string>();
        /// <summary>
        /// Next time the local-only agent sweep in ClientTick may run, 2 s apart.
        /// </summary>
        static float cleanT;

        /// <summary>
        /// Per prefab name, the ids of puppets this client instantiated itself (adopted agents are
        /// not listed). ClientLocalAdd searches it when a matching local agent appears later.
        /// </summary>
        static readonly Dictionary<string, List<int>> copies = new Dictionary<string, List<int>>();

        public static int Swapped;
        /// <summary>
        /// True only while ClientSpawn instantiates a copy, so ClientLocalAdd ignores the agent
        /// that Instantiate creates.
        /// </summary>
        public static bool SpawningPuppet;   // our own Instantiate
        /// <summary>
        /// True only around ReleaseInner calls for puppets, and cleared in finally, so an exception
        /// cannot leave it set.
        /// </summary>
        public static bool Releasing;        // our own Destroy

        /// <summary>
        /// Client diagnostics, partly printed by Report.
        /// </summary>
        public static int Predicted, ApplyCalls, LocalKills, Corrections, SkinsRemoved, Drops;

        public static int Sent, Recv, DamageSent, DamageApplied, Adopted, Spawned, Despawned;

        /// <summary>
        /// Strips any trailing run of "(Clone)", " [n]" or " (n)" groups plus trailing spaces. For
        /// example "Turret [2] (1)" becomes "Turret".
        /// </summary>
        static readonly Regex Suffix = new Regex(@"(\(Clone\)|\s*\[\d+\]|\s*\(\d+\))+\s*$");

        // per player: ids changed since the last state packet, and when the next one is due
        static readonly Dictionary<byte, HashSet<int>> pending = new Dictionary<byte, HashSet<int>>();
        /// <summary>
        /// Per player, the earliest time the next state packet may go out. The interval between
        /// packets comes from Rates.IntervalFor for that player.
        /// </summary>
        static readonly Dictionary<byte, float> due = new Dictionary<byte, float>();

        /// <summary>
        /// Horizontal culling radius in metres, compared squared (22500) against the offset from a
        /// player's reported position.
        /// </summary>
        public const float RelevantR = 150f;
        public static int Culled;

        /// <summary>
        /// Next time SweepSkins may run, 3 s apart.
        /// </summary>
        static float skinSweepT;
        public static int OrphanSkins;
        /// <summary>
        /// Set once ReqSync has been sent this round and cleared by Reset. It also enables the
        /// local-only agent sweep in ClientTick.
        /// </summary>
        static bool requestedSync;
        static float syncAskedT;
        /// <summary>
        /// roundSeenT is the time of the first client tick after the round started (0 means not
        /// seen yet). stableSince is when the local agent count last changed.
        /// </summary>
        static float roundSeenT, stableSince;
        /// <summary>
        /// -1 never equals a real count, so the first check always records the count and starts the
        /// stability timer.
        /// </summary>
        static int lastCount = -1;

        /// <summary>
        /// Type names switched off for far puppets. Each one is also on MakePuppet's keep list, so
        /// these behaviours are still enabled when the list is built.
        /// </summary>
        static readonly HashSet<string> AnimNames = new HashSet<string>
        { "SimpleCharacterAnim", "SkinMovement", "AnimateElement", "SimpleLegController", "IKLeg",
          "FastIKFabric", "AdditionalModuleAnimation", "CurlAnimator", "SimpleScaleAnimation", "SpiderLegController" };
        /// <summary>
        /// Next time PuppetLod may run, 0.5 s apart.
        /// </summary>
        static float lodT;
        /// <summary>
        /// FarPuppets is the far count from the last PuppetLod pass. Settled counts interpolations
        /// that reached their target.
        /// </summary>
        public static int FarPuppets, Settled;
        public const float PuppetFar = 80f;
        public static int StandUps, SitDowns;

        // damage sequencing: the host acks the last applied client hit in its state packets
        static readonly Dictionary<byte, ushort> lastSeq = new Dictionary<byte, ushort>();
        /// <summary>
        /// mySeq is the last sequence number this client gave a hit. ackSeq is the highest one the
        /// host has acked. Both wrap at 65535 and are compared through SeqNewer.
        /// </summary>
        static ushort mySeq, ackSeq;
        /// <summary>
        /// Time ackSeq last moved forward, written by OnAck.
        /// </summary>
        static float ackAdvancedT;
        /// <summary>
        /// Host queue of received hits as (player, sequence, frame of arrival) in arrival order.
        /// HostTick moves each entry into lastSeq once two frames have passed.
        /// </summary>
        static readonly List<(byte p, ushort seq, int frame)> ackQueue = new List<(byte p, ushort seq, int frame)>();
        /// <summary>
        /// Client record of ids released by a local kill, with the time and the killing sequence.
        /// ClientDespawn consumes an entry, and ClientTick drops entries after 10 s.
        /// </summary>
        static readonly Dictionary<int, Kill> killed = new Dictionary<int, Kill>();

        /// <summary>
        /// True only while ClientDamage runs the predicted local hit. It is reset in finally.
        /// </summary>
        public static bool LocalApply;
        /// <summary>
        /// Cleared before and after the predicted hit. If it becomes set during TakeDamage, the hit
        /// counts as blocked: there is no ApplyDamage fallback and no direct HP subtraction.
        /// </summary>
        public static bool LethalBlocked;
        public static int HeldKills;
        public static int BarUpdates;
        /// <summary>
        /// Player id that a remote hit is being applied for, or 255 when none. BotHit and the
        /// ADamage handler set it and restore it in finally.
        /// </summary>
        public static byte RemoteHitAs = 255;
        /// <summary>
        /// Caches each agent's AgentStateUI by pointer, including null when it has none. A cached
        /// bar is searched for again only once it has been collected.
        /// </summary>
        static readonly Dictionary<nint, AgentStateUI> barOf = new Dictionary<nint, AgentStateUI>();

        /// <summary>
        /// One agent's network record. The host uses the id, the agent, the last-sent values and
        /// the look timers; a client uses the interpolation, HP, pending-hit, LOD and sit fields.
        /// </summary>
        class NetAgent
        {
            public int id;
            public Agent a;
            /// <summary>
            /// Position in the last state sent, or at spawn. HostTick also measures culling
            /// distance from it, and SendStates quantizes it.
            /// </summary>
            public Vector3 lastSent;
            /// <summary>
            /// Rotation and HP in the last state sent. The change test in HostTick compares against
            /// them.
            /// </summary>
            public float lastRotY, lastHp;

            // client
            public Vector3 target;
            /// <summary>
            /// Latest host yaw in degrees, paired with target as the end point of the
            /// interpolation.
            /// </summary>
            public float targetRot;
            public bool adopted;
            /// <summary>
            /// HP from the latest host state or spawn, before this client's own unacked hits are
            /// subtracted.
            /// </summary>
            public float hostHp;
            /// <summary>
            /// Puppet position when the latest state arrived, so each interpolation starts where
            /// the puppet actually is.
            /// </summary>
            public Vector3 from;
            public float fromRot;

            // Shots already applied to this copy that the host has not confirmed yet.
            public List<(ushort seq, float dmg)> pend = new List<(ushort, float)>();
            /// <summary>
            /// t0 is when the current interpolation began. 0 means no state has arrived yet, and
            /// ClientTick then snaps to target. dur starts at 0.1 s and is replaced on each state.
            /// </summary>
            public float t0, dur = 0.1f;

            // host-side dirty check
            public float lastStateT;
            /// <summary>
            /// Last time a change was sent. Once it is more than 3 s old, the agent is examined at
            /// most every nextLookT.
            /// </summary>
            public float lastChangeT;
            public float nextLookT;

            // far-LOD switch
            public List<Behaviour> anim;
            /// <summary>
            /// Each shadow-casting renderer with its original mode, so coming back from far LOD
            /// restores that exact mode.
            /// </summary>
            public List<(Renderer r, ShadowCastingMode shadow)> shadows;
            /// <summary>
            /// Current LOD side, flipped only when the hysteresis thresholds in PuppetLod are
            /// crossed.
            /// </summary>
            public bool far;

            // sit/stand driver for agents with a sit-down skin
            public AgentVehicleSkin sitSkin;
            /// <summary>
            /// Whether the skin is currently stood up. It is initialised from the vehicle's sitting
            /// flag in MakePuppet.
            /// </summary>
            public bool standing;
            /// <summary>
            /// Last time the puppet moved more than 2 cm between checks.
            /// </summary>
            public float lastMoveT;
            /// <summary>
            /// Position at the previous SitStand call, used to detect movement.
            /// </summary>
            public Vector3 prevPos;

            public Transform tr;          // cached – every client frame touches every enemy
            public bool settled;          // sitting still: stop moving it until new data
        }

        class Kill
        {
            /// <summary>
            /// Time of the local kill. ClientTick forgets the entry 10 s after it.
            /// </summary>
            public float t;
            /// <summary>
            /// Sequence of the killing shot. Once ackSeq reaches it, a state still showing the
            /// agent alive means the host disagrees.
            /// </summary>
            public ushort seq;
            /// <summary>
            /// Time the first such disagreeing state was seen, or -1 before that. It starts the 0.3
            /// s grace period.
            /// </summary>
            public float coveredT = -1f;
        }

        /// <summary>
        /// Applies a hit on the host on behalf of bot player bot. Agents that are null, collected
        /// or already at zero HP are skipped.
        /// </summary>
        public static void BotHit(Agent a, float dmg, byte bot)
        {
            // Dead or collected agents are skipped before any global state is touched, so the
            // finally block never restores values that were not swapped.
            if (a == null || a.WasCollected || a.currentHP <= 0f) return;
            // Flag raised for the whole hit and lowered in finally.
            Patch_AgentDamage.Remote = true;
            // The player's VM is temporarily swapped for the bot's proxy so the hit is attributed
            // to it, and always restored in finally.
            var savedVm = GM.gm != null ? GM.gm.vm : null;
            // Without a proxy, the VM swap is skipped, but RemoteHitAs still names the bot.
            var proxy = Proxies.Of(bot);
            RemoteHitAs = bot;
            if (proxy != null && GM.gm != null) GM.gm.vm = proxy;
            try
            {
                float before = a.currentHP;
                a.TakeDamage(dmg, false, 0, false);
                // If TakeDamage left HP unchanged and the agent is alive, ApplyDamage is called as
                // a fallback.
                if (Mathf.Approximately(a.currentHP, before) && a.currentHP > 0f) a.ApplyDamage();
            }
            catch (Exception e) { Mod.Log.Warning("bot hit: " + e.Message); }
            finally
            {
                Patch_AgentDamage.Remote = false;
                RemoteHitAs = 255;
                if (proxy != null && GM.gm != null) GM.gm.vm = savedVm;
            }
        }

        /// <summary>
        /// Host network id of an agent, or -1 if it is null or not tracked.
        /// </summary>
        public static int HostIdOf(Agent a)
        {
            return a != null && hostByPtr.TryGetValue(a.Pointer, out var n) ? n.id : -1;
        }
        /// <summary>
        /// The puppet's agent for a host id, or null when it is unknown or its object has been
        /// collected.
        /// </summary>
        public static Agent PuppetAgent(int id) { return puppets.TryGetValue(id, out var n) && n.a != null && !n.a.WasCollected ? n.a : null; }
        public static bool IsPuppet(Agent a) { return a != null && puppetPtr.ContainsKey(a.Pointer); }

        /// <summary>
        /// True only in "MAIN SCENE" with both the game manager and its agent manager present.
        /// Tick, Handle, HostOnAdd and ClientLocalAdd all return early otherwise.
        /// </summary>
        static bool InRun
        {
            get { return Sync.Scene == "MAIN SCENE" && GM.gm != null && GM.gm.am != null; }
        }

        /// <summary>
        /// Drops a departed player's send queue, timer and last ack. Its queued hits are removed
        /// too, so HostTick cannot write an ack for it back into lastSeq.
        /// </summary>
        public static void ForgetPlayer(byte id)
        {
            pending.Remove(id); due.Remove(id); lastSeq.Remove(id);
            ackQueue.RemoveAll(q => q.p == id);
        }

        /// <summary>
        /// Clears per-scene tracking and restarts ids at 1. The diagnostic counters, byAgentName
        /// and unknownLogged are not cleared, and byAgentName is rebuilt together with prefabs.
        /// </summary>
        public static void Reset()
        {
            requestedSync = false;
            roundSeenT = 0f;
            Proxies.Reset();
            Coins.Reset();
            pending.Clear(); due.Clear();
            hostByPtr.Clear(); hostById.Clear();
            puppets.Clear();
            copies.Clear();
            Swapped = 0;
            // The sequence counters restart together with the ack tables, so a fresh mySeq is
            // never compared against an old ackSeq.
            killed.Clear(); lastSeq.Clear(); ackQueue.Clear(); mySeq = 0; ackSeq = 0;
            puppetPtr.Clear();
            barOf.Clear();
            prefabs = null;
            nextId = 1;
        }

        public static void OnSceneLoaded(string name) { Reset(); }

        /// <summary>
        /// Builds one status line from the coin, looks and proxy counters, then adds either the
        /// host section or the client section depending on Session.IsHost.
        /// </summary>
        public static string Report()
        {
            return Coins.Report() +
                " || looks sent=" + Looks.Sent + " built=" + Looks.Built +
                " || fx sent=" + Proxies.FxSent + " recv=" + Proxies.FxRecv +
                " || hits sent=" + Proxies.HitsSent + " hostHits=" + Proxies.HostHits + " recv=" + Proxies.HitsRecv + " retargets=" + Proxies.Retargets +
                (Session.IsHost
                    ? " || host agents tracked=" + hostById.Count + " sent=" + Sent + " dmgApplied=" + DamageApplied
                    : " || drops=" + Drops + " puppets=" + puppets.Count + " spawned=" + Spawned + " adopted=" + Adopted +
                      " despawned=" + Despawned + " recv=" + Recv + " dmgSent=" + DamageSent +
                      " predicted=" + Predicted + " applyCalls=" + ApplyCalls + " localKills=" + LocalKills + " hostDisagreed=" + Corrections);
        }

        /// <summary>
        /// Derives the name both sides use to match agents. Everything from the first "(Clone)"
        /// onward is cut, then Suffix removes trailing index groups. For example "Spider [3]"
        /// becomes "Spider", and "Spider(Clone) (2)" becomes "Spider".
        /// </summary>
        public static string PrefabName(GameObject go)
        {
            string n = go.name;
            int p = n.IndexOf("(Clone)", StringComparison.Ordinal);
            if (p >= 0) n = n.Substring(0, p);
            return Suffix.Replace(n, "").Trim();
        }

        // ------------------------------------------------------------------ host side

        public static void HostOnAdd(Agent a)
        {
            // Only the host registers agents, and only during a run. A pointer that is already
            // known keeps its id, so repeated adds send nothing new.
            if (!Session.IsHost || !InRun || a == null) return;
            var p = a.Pointer;
            if (hostByPtr.ContainsKey(p)) return;
            // Runs before the spawn message is built, so the HP and max HP sent are read after it.
            GameModes.ScaleAgent(a);
            var n = new NetAgent { id = nextId++, a = a };
            hostByPtr[p] = n;
            hostById[n.id] = n;
            // 255 means broadcast to everyone.
            SendSpawn(n, 255);
        }

        /// <summary>
        /// Writes one ASpawn: int id, prefab name, position, yaw, HP, max HP, agent name. The
        /// ASpawn case in Handle reads the fields in this same order.
        /// </summary>
        static void SendSpawn(NetAgent n, byte onlyTo)
        {
            var a = n.a;
            if (a == null) return;
            var w = new W(Msg.ASpawn, 0);
            w.b.Write(n.id);
            w.S(PrefabName(a.gameObject));
            w.V3(a.transform.position);
            w.b.Write(a.transform.eulerAngles.y);
            w.b.Write(a.currentHP);
            w.b.Write(a.currentMaxHP);
            // A null agent name goes out as an empty string. ClientSpawn then skips the name
            // fallback.
            w.S(a.agentName ?? "");
            var b = w.Bytes();
            if (onlyTo == 255) Session.Broadcast(b, true, 255, true);
            else Net.Send(Session.PeerOf(onlyTo), true, b, b.Length);
            // A broadcast spawn counts as the last sent state, so the next tick only sends a state
            // if the agent has moved since; one sent to a single player leaves it for the others.
            if (onlyTo == 255) { n.lastSent = a.transform.position; n.lastRotY = a.transform.eulerAngles.y; n.lastHp = a.currentHP; }
            // Counts spawn messages together with state sends.
            ++Sent;
        }

        /// <summary>
        /// Host side of an agent leaving. It is unregistered from both maps and an ADespawn is
        /// broadcast with the death and absorbed flags, from which ClientDespawn chooses death
        /// feedback or a plain destroy.
        /// </summary>
        public static void HostOnRemove(Agent a)
        {
            if (!Session.IsHost || a == null) return;
            if (!hostByPtr.TryGetValue(a.Pointer, out var n)) return;
            hostByPtr.Remove(a.Pointer);
            hostById.Remove(n.id);
            // Counts as a death if HP is at or below zero or the agent was declared dead.
            bool died = a.currentHP <= 0f || a.declaredDead;
            var w = new W(Msg.ADespawn, 0);
            w.b.Write(n.id);
            w.b.Write(died);
            w.b.Write(a.absorbed);
            Session.Broadcast(w.Bytes(), true, 255, false);
        }

        // A human who joins mid-round gets the full list.
        public static void SendAllTo(byte playerId)
        {
            // Sends each tracked agent as a single-player spawn. These do not update lastSent, so
            // the other players' change tracking is left alone.
            foreach (var n in hostById.Values) SendSpawn(n, playerId);
        }

        /// <summary>
        /// Per frame on the host: first ack promotion, then, with no humans, only pruning.
        /// Otherwise a state pass runs every 0.05 s: it finds changed agents, queues them per
        /// player, sends the due batches and finally despawns collected agents.
        /// </summary>
        static void HostTick()
        {
            // An ack becomes visible only two frames after its hit arrived. For example, a hit
            // received on frame 100 goes into lastSeq on frame 102.
            if (ackQueue.Count > 0)
            {
                int frame = Time.frameCount, done = 0;
                foreach (var q in ackQueue)
                {
                    // The queue is in arrival order, so the first entry that is too young ends the
                    // scan.
                    if (frame < q.frame + 2) break;
                    lastSeq[q.p] = q.seq;
                    done++;
                }
                if (done > 0) ackQueue.RemoveRange(0, done);
            }

            float now = Time.unscaledTime;
            // With no humans connected, no packets go out. Every 5 s, collected agents are dropped
            // from both maps without a despawn message.
            if (Session.HumanCount == 0)
            {
                if (now >= fullT && hostByPtr.Count > 0)
                {
                    fullT = now + 5f;
                    var dead = new List<nint>();
                    foreach (var kv in hostByPtr)
                        if (kv.Value.a == null || kv.Value.a.WasCollected) dead.Add(kv.Key);
                    foreach (var p in dead)
                    {
                        hostById.Remove(hostByPtr[p].id);
                        hostByPtr.Remove(p);
                    }
                }
                return;
            }
            // State passes run at most every 0.05 s, and only when agents exist.
            if (now < stateT || hostById.Count == 0) return;
            stateT = now + 0.05f;
            // Every 2 s a full pass treats every agent as changed and turns off both the idle
            // throttle and culling, so anything missed or culled earlier is resent.
            bool full = now > fullT;
            if (full) fullT = now + 2f;

            var gone = new List<nint>();
            var changed = new List<int>();
            foreach (var kv in hostByPtr)
            {
                var n = kv.Value;
                var a = n.a;
                if (a == null || a.WasCollected) { gone.Add(kv.Key); continue; }
                // idle agents are only looked at twice a second
                if (!full && now - n.lastChangeT > 3f && now < n.nextLookT) continue;
                n.nextLookT = now + 0.5f;
                var pos = a.transform.position;
                float rot = a.transform.eulerAngles.y;
                // Unchanged means it moved under 5 cm (0.0025 squared), turned under 2 degrees
                // (DeltaAngle handles wrapping at 360) and its HP is about the same. Only changed
                // agents update their last-sent values.
                if (!full && (pos - n.lastSent).sqrMagnitude < 0.0025f &&
                    Mathf.Abs(Mathf.DeltaAngle(rot, n.lastRotY)) < 2f &&
                    Mathf.Approximately(a.currentHP, n.lastHp)) continue;
                n.lastSent = pos;
                n.lastRotY = rot;
                n.lastHp = a.currentHP;
                n.lastChangeT = now;
                changed.Add(n.id);
            }

            // Per human player in the run scene, the changed ids are added to that player's
            // pending set, and the set is sent once the player's interval is due.
            foreach (var v in Session.Players.Values)
            {
                if (v.scene != "MAIN SCENE" || v.bot) continue;
                if (!pending.TryGetValue(v.id, out var set))
                {
                    set = new HashSet<int>();
                    pending[v.id] = set;
                }
                // Culling needs a reported player position and at least two humans. With one
                // human, every change goes to that human.
                bool cull = v.hasState && Session.HumanCount >= 2;
                foreach (var id in changed)
                {
                    if (cull && !full && hostById.TryGetValue(id, out var cn))
                    {
                        // Only horizontal distance counts. For example, an offset of (100, 40,
                        // 120) gives 100² + 120² = 24400, which is over 22500, so the state is
                        // skipped.
                        var off = cn.lastSent - v.targetPos;
                        off.y = 0f;
                        if (off.sqrMagnitude > RelevantR * RelevantR) { Culled++; continue; }
                    }
                    set.Add(id);
                }
                // A missing entry gives 0, so a player's first packet is due at once.
                due.TryGetValue(v.id, out float dueT);
                // Until the player is due, ids keep accumulating in the set. A slower player
                // therefore gets the union of all changes since its last packet.
                if (now < dueT || set.Count == 0) continue;
                due[v.id] = now + Rates.IntervalFor(v.id);
                // Each state is 16 bytes (int id, four shorts, float HP), so a batch of 58 carries
                // 928 bytes of states plus the header.
                var batch = new List<NetAgent>(64);
                foreach (var id in set)
                {
                    // Ids whose agent left the registry since being queued are skipped.
                    if (!hostById.TryGetValue(id, out var sn)) continue;
                    batch.Add(sn);
                    if (batch.Count == 58)
                    {
                        SendStates(batch, v.peer, v.id);
                        batch.Clear();
                    }
                }
                if (batch.Count > 0) SendStates(batch, v.peer, v.id);
                // The set is emptied only after the packets are sent. Changes culled on this pass
                // are never added to it.
                set.Clear();
            }

            // Agents found collected during the pass are unregistered and announced as a despawn
            // with both flags false, so clients just remove their copies.
            foreach (var p in gone)
            {
                if (!hostByPtr.TryGetValue(p, out var n)) continue;
                hostById.Remove(n.id);
                hostByPtr.Remove(p);
                var w = new W(Msg.ADespawn, 0);
                w.b.Write(n.id);
                w.b.Write(false);
                w.b.Write(false);
                Session.Broadcast(w.Bytes(), true, 255, false);
            }
        }

        // position component in 4 cm steps
        static short Quantize4cm(float v)
        {
            // Rounds to the nearest 4 cm step. For example 12.345 / 0.04 = 308.6, which rounds to
            // 309 and decodes to 12.36. The range is about ±1310 m, and values beyond it are
            // clamped.
            return (short)Mathf.Clamp(Mathf.RoundToInt(v / 0.04f), -32768, 32767);
        }

        /// <summary>
        /// Packet layout: ushort count, ushort ack, then per agent int id, three quantized position
        /// shorts, yaw in tenths of a degree and HP as float. The AStates case in Handle decodes
        /// exactly this.
        /// </summary>
        static void SendStates(List<NetAgent> list, int peer, byte playerId)
        {
            var w = new W(Msg.AStates, 0);
            w.b.Write((ushort)list.Count);
            // 0 if this player has no promoted hit yet.
            lastSeq.TryGetValue(playerId, out ushort ack);
            w.b.Write(ack);
            foreach (var n in list)
            {
                w.b.Write(n.id);
                w.b.Write(Quantize4cm(n.lastSent.x));
                w.b.Write(Quantize4cm(n.lastSent.y));
                w.b.Write(Quantize4cm(n.lastSent.z));
                // Yaw in tenths of a degree. eulerAngles.y lies in 0–360, so at most 3600 is
                // written, which fits a short.
                w.b.Write((short)Mathf.RoundToInt(n.lastRotY * 10f));
                w.b.Write(n.lastHp);
            }
            var b = w.Bytes();
            Net.Send(peer, false, b, b.Length);
        }

        // ------------------------------------------------------------------ client side

        static void BuildPrefabCache()
        {
            // Collects Agent assets from loaded resources into two lookups, one by object name and
            // one by agent name. In both, the first asset found wins.
            prefabs = new Dictionary<string, GameObject>();
            byAgentName = new Dictionary<string, GameObject>();
            foreach (var a in Resources.FindObjectsOfTypeAll<Agent>())
            {
                var g = a.gameObject;
                if (g.scene.IsValid()) continue;          // only assets, never a living copy here
                if (!prefabs.ContainsKey(g.name)) prefabs[g.name] = g;
                var an = a.agentName;
                if (!string.IsNullOrEmpty(an) && !byAgentName.ContainsKey(an)) byAgentName[an] = g;
            }
            Session.L("Enemy prefabs cached: " + prefabs.Count);
        }

        static void MakePuppet(Agent a, int id, Vector3 pos, float rotY, bool adopted)
        {
            // The puppet must not run the enemy's logic. Everything that renders, animates or
            // shows UI stays on; every other behaviour is switched off.
            foreach (var b in a.GetComponentsInChildren<Behaviour>(true))
            {
                // Components are matched by Il2Cpp type name. Renderers, animation, bar and UI
                // types stay enabled; every other Behaviour, the Agent itself included, is
                // disabled.
                if (b == null) continue;
                string tn = b.GetIl2CppType().Name;
                if (tn == "Animator" || tn == "Animation" || tn.EndsWith("Renderer") ||
                    tn == "Canvas" || tn == "LODGroup" || tn == "SimpleCharacterAnim" || tn == "SkinMovement" ||
                    tn == "AnimateElement" || tn == "SimpleLegController" || tn == "IKLeg" ||
                    tn == "FastIKFabric" || tn == "AdditionalModuleAnimation" || tn == "CurlAnimator" ||
                    tn == "SimpleScaleAnimation" || tn == "SpiderLegController" || tn == "AgentStateUI" ||
                    tn == "FaceCamera" || tn == "Image" || tn == "RawImage" ||
                    tn == "CanvasScaler" || tn.StartsWith("TextMeshPro") || tn == "Mask" ||
                    tn == "RectMask2D") continue;
                // Errors while disabling are ignored, so one failing component does not stop the
                // rest.
                try { b.enabled = false; } catch { }
            }
            // Kinematic bodies are no longer moved by physics, while collision detection stays on.
            foreach (var rb in a.GetComponentsInChildren<Rigidbody>(true))
            {
                try { rb.isKinematic = true; rb.detectCollisions = true; } catch { }
            }

            // The initial target is the spawn position. t0 stays 0, so the first ClientTick snaps
            // the puppet there.
            var n = new NetAgent { id = id, a = a, target = pos, targetRot = rotY, adopted = adopted };
            // Cache the animators and shadow casters for the far-LOD switch.
            try
            {
                // Only behaviours still enabled after the pass above are listed, so the LOD switch
                // never turns on something that was switched off.
                n.anim = new List<Behaviour>();
                n.shadows = new List<(Renderer, ShadowCastingMode)>();
                foreach (var x in a.GetComponentsInChildren<Behaviour>(true))
                {
                    if (x == null || !x.enabled) continue;
                    string k = x.GetIl2CppType().Name;
                    if (k == "Animator" || k == "Animation" || AnimNames.Contains(k)) n.anim.Add(x);
                }
                foreach (var r in a.GetComponentsInChildren<Renderer>(true))
                    if (r != null && r.shadowCastingMode != ShadowCastingMode.Off) n.shadows.Add((r, r.shadowCastingMode));
            }
            catch { }
            try
            {
                // If this copy has a sit-down skin, remember it and drive the stand cycle.
                var av = a.GetComponent<AgentVehicle>();
                // Only vehicles with evasiveSitDown and a skin are driven. The skin starts
                // standing if the vehicle is not sitting.
                if (av != null && av.evasiveSitDown && av.avs != null) { n.sitSkin = av.avs; n.standing = !av.sitting; n.prevPos = pos; }
            }
            catch { }
            // Both maps are written together, and a reused id overwrites the previous entries.
            puppets[id] = n;
            puppetPtr[a.Pointer] = id;

            // The puppet is put into the manager's agent, enemy and vehicle lists according to its
            // flags, with Contains checks so adopted agents are not added twice.
            var am = GM.gm.am;
            try
            {
                if (!am.allAgentsInGame.Contains(a)) am.allAgentsInGame.Add(a);
                if (a.enemy && !am.allEnemiesInGame.Contains(a)) am.allEnemiesInGame.Add(a);
                if (a.vehicle && !am.allVehiclesInGame.Contains(a)) am.allVehiclesInGame.Add(a);
            }
            catch (Exception e) { Mod.Log.Warning("register puppet: " + e.Message); }
        }

        /// <summary>
        /// Client handler for ASpawn. It adopts or builds a puppet, then applies the host's HP and
        /// position and refreshes the bar.
        /// </summary>
        static void ClientSpawn(int id, string prefab, string agentName, Vector3 pos, float rotY, float hp, float maxHp)
        {
            if (puppets.ContainsKey(id)) return;          // an ASpawn can arrive twice around a reconnect
            // A fresh spawn cancels a remembered local kill, so a later ADespawn for this id is
            // not swallowed.
            killed.Remove(id);
            if (prefabs == null) BuildPrefabCache();

            // A local agent of the same prefab within 2 units is adopted instead of building a new copy.
            var am = GM.gm.am;
            Agent existing = null;
            // 4 is 2 units squared. Of all unbound agents with the same prefab name, the closest
            // one within that distance is adopted.
            float best = 4f;
            foreach (var other in am.allAgentsInGame)
            {
                // Agents already bound to another id are skipped, so one local agent never serves
                // two host ids.
                if (other == null || puppetPtr.ContainsKey(other.Pointer) || PrefabName(other.gameObject) != prefab) continue;
                float d = (other.transform.position - pos).sqrMagnitude;
                if (d < best) { best = d; existing = other; }
            }

            if (existing != null)
            {
                MakePuppet(existing, id, pos, rotY, true);
                ++Adopted;
            }
            else
            {
                // The first lookup uses the prefab name as sent by the host.
                if (!prefabs.TryGetValue(prefab, out var src))
                {
                    // agentName is the fallback when the prefab name does not match.
                    if (agentName.Length == 0 || !byAgentName.TryGetValue(agentName, out src))
                    {
                        if (unknownLogged.Add(prefab)) Session.L("Unknown enemy prefab '" + prefab + "' / '" + agentName + "'");
                        return;
                    }
                }

                // Raised around Instantiate and cleared in finally, so ClientLocalAdd ignores this
                // object even if Instantiate throws.
                SpawningPuppet = true;
                GameObject go;
                try { go = UnityEngine.Object.Instantiate(src, pos, Quaternion.Euler(0, rotY, 0)); }
                finally { SpawningPuppet = false; }
                var a = go.GetComponent<Agent>();
                // An asset without an Agent is destroyed right away and no puppet is created.
                if (a == null) { UnityEngine.Object.Destroy(go); return; }
                MakePuppet(a, id, pos, rotY, false);
                // Only built copies are listed, so ClientLocalAdd can later trade them for a local
                // agent.
                if (!copies.TryGetValue(prefab, out var lst)) copies[prefab] = lst = new List<int>();
                lst.Add(id);
                ++Spawned;
            }

            // Both branches above registered the id, so this lookup cannot miss.
            var nn = puppets[id];
            var ag = nn.a;
            nn.hostHp = hp;
            try
            {
                ag.suppressItemDrops = true;
                // Max HP is set before HP, and virtualHP gets the same value as HP.
                ag.currentMaxHP = maxHp; ag.currentHP = hp; ag.virtualHP = hp;
                ag.transform.position = pos;  // this one should not glide in from wherever the copy started
            }
            catch { }
            // The bar is refreshed right away, so it does not wait for the first damage or state.
            ShowBar(ag);
        }

        /// <summary>
        /// Client hook for a newly registered local agent. If it matches a copy this client built,
        /// the local agent takes over that id and the copy is released.
        /// </summary>
        public static void ClientLocalAdd(Agent a)
        {
            // Ignored on the host, during our own Instantiate, for existing puppets and allies,
            // and outside a run.
            if (!Session.IsClient || SpawningPuppet || a == null || puppetPtr.ContainsKey(a.Pointer) || a.ally || !InRun) return;

            var prefab = PrefabName(a.gameObject);
            if (!copies.TryGetValue(prefab, out var lst) || lst.Count == 0) return;

            var wp = a.transform.position;
            // Search radius: 8 m for structures and 25 m otherwise, kept squared (64 and 625).
            int bi = -1; float bd = a.structure ? 8f * 8f : 25f * 25f;
            for (int i = 0; i < lst.Count; i++)
            {
                // Ids whose copy is gone are removed during the scan. i is stepped back so the
                // next element is not skipped.
                if (!puppets.TryGetValue(lst[i], out var vn) || vn.a == null || vn.a.WasCollected)
                { lst.RemoveAt(i); --i; continue; }
                // Measured against the host target rather than the copy's current position.
                float dd = (vn.target - wp).sqrMagnitude;
                if (dd < bd) { bd = dd; bi = i; }
            }
            if (bi < 0) return;   // nothing of ours nearby

            // The local agent replaces the copy we built: release that copy and take over its state.
            int id = lst[bi]; lst.RemoveAt(bi);
            // The old record is removed from both maps before MakePuppet re-registers the id under
            // the new agent's pointer.
            var n = puppets[id];
            puppets.Remove(id);
            puppetPtr.Remove(n.a.Pointer);
            Releasing = true;
            try { ReleaseInner(n.a, false, false); }
            finally { Releasing = false; }
            // The new agent starts from the old copy's target and yaw, and is marked as adopted.
            MakePuppet(a, id, n.target, n.targetRot, true);
            var nn = puppets[id];
            // The interpolation start and duration, and the unacked shots, carry over so motion
            // and the bar continue without a jump.
            nn.hostHp = n.hostHp; nn.from = n.from; nn.fromRot = n.fromRot; nn.pend = n.pend; nn.t0 = n.t0; nn.dur = n.dur;
            try
            {
                a.suppressItemDrops = true;
                // Max HP comes from the old copy when it is still alive; otherwise the new agent
                // keeps its own.
                a.currentMaxHP = n.a != null && !n.a.WasCollected ? n.a.currentMaxHP : a.currentMaxHP;
                float shown = ShownHp(nn);   // unacked shots stay taken off
                a.currentHP = shown; a.virtualHP = shown;
                a.transform.position = n.target;
            }
            catch { }

            Adopted++;
            ++Swapped;
        }

        /// <summary>
        /// Client handler for ADespawn. It unregisters the puppet and releases its local object
        /// with the host's death and absorbed flags.
        /// </summary>
        static void ClientDespawn(int id, bool died, bool absorbed)
        {
            // already released by a local kill
            if (killed.Remove(id)) return;
            if (!puppets.TryGetValue(id, out var n)) return;
            puppets.Remove(id);
            ++Despawned;
            var a = n.a;
            // If the object is already collected, nothing is released and its pointer entry is
            // left in place.
            if (a == null || a.WasCollected) return;
            puppetPtr.Remove(a.Pointer);
            Releasing = true;
            try { ReleaseInner(a, died, absorbed); }
            finally { Releasing = false; }
        }

        static void RemoveSkin(Agent a, float delay, bool died)
        {
            // The vehicle's skin may live outside the agent's hierarchy; then it has to be
            // destroyed on its own.
            try
            {
                // Only agents with an AgentVehicle component have a skin to handle.
                var av = a.GetComponent<AgentVehicle>();
                if (av == null) return;
                // The skin comes from the vehicle's reference when that object is still alive.
                GameObject skin = av.avs != null && !av.avs.WasCollected ? av.avs.gameObject : null;
                if (skin == null)
                {
                    // Otherwise, each skin in the scene is checked for one whose unit points back
                    // at this vehicle.
                    foreach (var s in UnityEngine.Object.FindObjectsOfType<AgentVehicleSkin>())
                    {
                        if (s != null && s.av != null && s.av.Pointer == av.Pointer)
                        {
                            skin = s.gameObject;
                            break;
                        }
                    }
                }
                // A skin inside the agent's hierarchy is destroyed together with the agent, so
                // only a detached skin is destroyed here.
                bool child = skin != null && skin.transform.IsChildOf(a.transform);
                if (Mod.TestLog)
                    Mod.Log.Msg($"vehicle {a.agentName} removed: skin={(skin != null ? skin.name : "none")} child={child} died={died}");
                if (skin != null && !child)
                {
                    // For deaths the delay is 1.2 s, which gives the skin time before removal;
                    // otherwise it is 0.
                    UnityEngine.Object.Destroy(skin, delay);
                    SkinsRemoved++;
                }
            }
            catch (Exception e)
            {
                if (Mod.TestLog) Mod.Log.Warning("skin: " + e.Message);
            }
        }

        /// <summary>
        /// Every 3 s, destroys each active skin whose unit is missing or collected. The first five
        /// are always logged, the rest only with TestLog.
        /// </summary>
        static void SweepSkins()
        {
            if (Time.unscaledTime < skinSweepT) return;
            skinSweepT = Time.unscaledTime + 3f;
            try
            {
                foreach (var s in UnityEngine.Object.FindObjectsOfType<AgentVehicleSkin>())
                {
                    if (s == null || !s.gameObject.activeInHierarchy) continue;
                    var av = s.av;
                    string why = av == null ? "no unit" : av.WasCollected ? "unit destroyed" : null;
                    if (why == null) continue;
                    UnityEngine.Object.Destroy(s.gameObject);
                    OrphanSkins++;
                    if (Mod.TestLog || OrphanSkins <= 5)
                        Session.L($"Removed a leftover unit model: {s.gameObject.name} ({why})");
                }
            }
            catch { }
        }

        /// <summary>
        /// Releases one local agent. The skin is handled first and the agent is taken out of all
        /// four manager lists. Then, for a death that was not an absorption, it despawns with death
        /// feedback; in every other case the GameObject is destroyed.
        /// </summary>
        static void ReleaseInner(Agent a, bool died, bool absorbed)
        {
            RemoveSkin(a, died ? 1.2f : 0f, died);
            var am = GM.gm != null ? GM.gm.am : null;
            try
            {
                if (am != null)
                {
                    am.allAgentsInGame.Remove(a);
                    am.allEnemiesInGame.Remove(a);
                    am.allVehiclesInGame.Remove(a);
                    am.allPassivesInGame.Remove(a);
                }
            }
            catch { }
            // The Agent components are enabled again first, since MakePuppet disabled them. Item
            // drops are suppressed before the despawn call.
            if (died && !absorbed)
            {
                try
                {
                    foreach (var c in a.GetComponents<Agent>()) c.enabled = true;
                    a.suppressItemDrops = true;
                    a.DespawnWithDeathFeedbackNoRewards();
                    Drops++;
                    // On success, the Destroy below is skipped. If the death path throws, the
                    // object is still destroyed.
                    return;
                }
                catch (Exception e) { Mod.Log.Warning("death fx: " + e.Message); }
            }
            try { UnityEngine.Object.Destroy(a.gameObject); } catch { }
        }

        /// <summary>
        /// Seconds since ReqSync was sent, or 0 if it has not been sent this round.
        /// </summary>
        public static float SyncAskedAgo
        {
            get { return requestedSync ? Time.unscaledTime - syncAskedT : 0f; }
        }

        /// <summary>
        /// Switches each puppet's animation behaviours and shadows on or off by horizontal distance
        /// from the main camera. Nothing happens without a camera.
        /// </summary>
        static void PuppetLod()
        {
            var cam = Camera.main;
            if (cam == null) return;
            var cp = cam.transform.position;
            int farN = 0;
            foreach (var n in puppets.Values)
            {
                var a = n.a;
                if (a == null || a.WasCollected || n.anim == null) continue;
                Vector3 pp = a.transform.position;
                float ddx = pp.x - cp.x, ddz = pp.z - cp.z;
                float distSq = ddx * ddx + ddz * ddz;
                // hysteresis: far beyond 90 m, near again inside 70 m
                bool isFar = n.far ? distSq > 70f * 70f : distSq > 90f * 90f;
                if (isFar) farN++;
                // Components are touched only when the side flips, not on every pass.
                if (isFar == n.far) continue;
                n.far = isFar;
                foreach (var r in n.anim)
                    try { if (r != null) r.enabled = !isFar; } catch { }
                // Going far turns shadows off. Coming back restores each renderer's recorded mode.
                foreach (var p in n.shadows)
                    try { if (p.r != null) p.r.shadowCastingMode = isFar ? ShadowCastingMode.Off : p.shadow; }
                    catch { }
            }
            FarPuppets = farN;
        }

        // Stands up as soon as the puppet moves, sits down after five seconds without motion.
        static void SitStand(NetAgent n, float now)
        {
            // The skin reference is dropped when it is collected or any call throws, so later
            // ticks skip this puppet.
            try
            {
                if (n.sitSkin == null || n.sitSkin.WasCollected) { n.sitSkin = null; return; }
                var pos = n.a.transform.position;
                // 0.0004 is 2 cm squared.
                if ((pos - n.prevPos).sqrMagnitude > 0.0004f) n.lastMoveT = now;
                n.prevPos = pos;
                // It stands up within 0.5 s of the last movement and sits down after 5 s without
                // movement. The gap between the two thresholds keeps it from flipping every check.
                if (!n.standing && now - n.lastMoveT < 0.5f)
                {
                    n.standing = true;
                    n.sitSkin.StandUp();
                    StandUps++;
                }
                else if (n.standing && now - n.lastMoveT > 5f)
                {
                    n.standing = false;
                    n.sitSkin.SitDown();
                    SitDowns++;
                }
            }
            catch { n.sitSkin = null; }
        }

        static void ClientTick(float dt)
        {
            // Ask for the full world state once the local agent count has been stable for a
            // second (or 25 s into the round at the latest).
            if (!requestedSync && GM.gm.gameplayRoundStarted)
            {
                // The round start is recorded on the first tick after gameplay begins.
                float t = Time.unscaledTime;
                if (roundSeenT <= 0f)
                {
                    roundSeenT = t;
                    lastCount = -1;
                }
                // Any change in the local agent count restarts the stability timer.
                int count = GM.gm.am.allAgentsInGame.Count;
                if (count != lastCount)
                {
                    lastCount = count;
                    stableSince = t;
                }
                // The request waits while the count changed within the last second or Gate reports
                // the map busy, but never past 25 s into the round. For example, a count last
                // changed at 3.2 s is requested at 4.2 s.
                bool wait = (t - stableSince < 1f || Gate.MapBusy()) && t - roundSeenT < 25f;
                if (!wait)
                {
                    requestedSync = true;
                    syncAskedT = Time.unscaledTime;
                    // The request is sent once per round. requestedSync also unlocks the
                    // local-only sweep below.
                    Session.ToHost(new W(Msg.ReqSync, Session.MyId).Bytes(), true);
                    Session.L($"Asked host for the full world state ({lastCount} local objects ready)");
                }
            }

            float now = Time.unscaledTime;
            if (now >= lodT)
            {
                lodT = now + 0.5f;
                PuppetLod();
            }
            // Orphaned skins are swept only after the round has started.
            if (GM.gm.gameplayRoundStarted) SweepSkins();

            int frame = Time.frameCount;
            foreach (var n in puppets.Values)
            {
                var a = n.a;
                if (a == null || a.WasCollected) continue;
                // A settled puppet is rechecked only on every 30th frame, staggered by id. For
                // example, id 7 is checked when frame + 7 is a multiple of 30. Its sit/stand state
                // is still updated on the other frames.
                if (n.settled)
                {
                    if ((frame + n.id) % 30 != 0)
                    {
                        if (n.sitSkin != null) SitStand(n, now);
                        continue;
                    }
                }
                else if (n.far && ((frame + n.id) & 3) != 0) continue;

                if (n.tr == null || n.tr.WasCollected) n.tr = a.transform;
                var tr = n.tr;
                // No state has arrived yet, so the puppet snaps to its spawn target and settles.
                if (n.t0 <= 0f)
                {
                    tr.position = n.target;
                    n.settled = true;
                    continue;
                }
                // Interpolation fraction. For example, with dur 0.1 s and 0.05 s elapsed, k is
                // 0.5.
                float k = Mathf.Clamp01((now - n.t0) / n.dur);
                if ((n.target - n.from).sqrMagnitude > 400f) k = 1f;   // teleport, don't glide 20 m
                tr.position = Vector3.Lerp(n.from, n.target, k);
                // Sit/stand runs after the position is updated, so it sees this frame's movement.
                if (n.sitSkin != null && n.a != null) SitStand(n, now);
                tr.rotation = Quaternion.Euler(0f, Mathf.LerpAngle(n.fromRot, n.targetRot, k), 0f);
                // Once at the target, the puppet stays settled until the next state clears the
                // flag.
                if (k >= 1f)
                {
                    n.settled = true;
                    Settled++;
                }
            }

            // Kill records older than 10 s are dropped, so they no longer suppress despawns or
            // drive re-requests for that id.
            if (killed.Count > 0)
            {
                var old = new List<int>();
                foreach (var kv in killed)
                    if (Time.unscaledTime - kv.Value.t > 10f) old.Add(kv.Key);
                foreach (var id in old) killed.Remove(id);
            }

            // Agents that exist only locally after the sync are not part of the host's world.
            if (Time.unscaledTime > cleanT && GM.gm.gameplayRoundStarted)
            {
                // Runs every 2 s during the round.
                cleanT = Time.unscaledTime + 2f;
                var am = GM.gm.am;
                var extra = new List<Agent>();
                foreach (var v in am.allAgentsInGame)
                {
                    // Allies and puppets are never removed, and nothing is removed before ReqSync
                    // has gone out.
                    if (v == null || v.ally || puppetPtr.ContainsKey(v.Pointer) || !requestedSync) continue;
                    // Grace period after the request: 1.5 s once the sync is marked done,
                    // otherwise 8 s.
                    if (Time.unscaledTime - syncAskedT > (Gate.SyncDone ? 1.5f : 8f)) extra.Add(v);
                }
                foreach (var x in extra)
                {
                    try
                    {
                        RemoveSkin(x, 0f, false);
                        am.allAgentsInGame.Remove(x);
                        am.allEnemiesInGame.Remove(x);
                        am.allVehiclesInGame.Remove(x);
                        am.allPassivesInGame.Remove(x);
                        // Each leftover is removed from the manager lists and then destroyed. A
                        // failure skips only that agent.
                        UnityEngine.Object.Destroy(x.gameObject);
                    }
                    catch { }
                }
                if (extra.Count > 0)
                {
                    Session.L($"Removed {extra.Count} local-only agents");
                    if (Mod.TestLog)
                    {
                        var byName = new Dictionary<string, int>();
                        foreach (var x in extra)
                        {
                            if (x == null) continue;
                            // TestLog groups leftovers by prefab name, tagged [E] for enemies and
                            // [S] for structures, for example "Beetle[E]x3".
                            string key = PrefabName(x.gameObject) + (x.enemy ? "[E]" : "") + (x.structure ? "[S]" : "");
                            byName.TryGetValue(key, out int c);
                            byName[key] = c + 1;
                        }
                        var parts = new List<string>();
                        foreach (var kv in byName) parts.Add($"{kv.Key}x{kv.Value}");
                        Session.L("  leftovers: " + string.Join(", ", parts));
                    }
                }
            }
        }

        static bool SeqNewer(ushort a, ushort b)
        {
            // Wrap-safe comparison. For example, a = 2 and b = 65534 gives 2 − 65534 = −65532,
            // which as a short is 4, so a is newer. Equal values are not newer.
            return (short)(a - b) > 0;
        }

        public static void ClientDamage(Agent a, float dmg, bool crit, int type, bool silent)
        {
            // Only puppets are handled. Hits on other agents return without sending anything.
            if (!puppetPtr.TryGetValue(a.Pointer, out int id) || !puppets.TryGetValue(id, out var n)) return;
            // A puppet already at zero HP takes no more hits and sends nothing.
            if (a.currentHP <= 0f) return;

            // The hit goes to the host before the local prediction, so the message is sent even if
            // prediction throws.
            ushort seq = ++mySeq;
            var w = new W(Msg.ADamage, Session.MyId);
            w.b.Write(id);
            w.b.Write(dmg);
            w.b.Write(crit);
            w.b.Write(type);
            w.b.Write(silent);
            w.b.Write(seq);
            Session.ToHost(w.Bytes(), true);
            DamageSent++;

            // predict the hit locally
            float before = a.currentHP;
            // Whether the predicted hit was blocked as lethal, kept after LethalBlocked is cleared
            // in finally.
            bool blocked = false;
            LocalApply = true;
            LethalBlocked = false;
            try
            {
                try { a.TakeDamage(dmg, crit, type, silent); }
                catch (Exception e) { Mod.Log.Warning("local hit: " + e.Message); }
                // If TakeDamage changed nothing and did not block, ApplyDamage is tried once.
                if (Mathf.Approximately(a.currentHP, before) && !LethalBlocked)
                {
                    try { a.ApplyDamage(); ApplyCalls++; } catch { }
                }
                blocked = LethalBlocked;
            }
            finally
            {
                LocalApply = false;
                LethalBlocked = false;
            }
            // The prediction is the HP actually lost locally.
            float applied = Mathf.Max(0f, before - a.currentHP);
            // If the game applied nothing and did not block, the raw damage is subtracted. For
            // example, HP 100 and dmg 30 give 70, with 30 recorded.
            if (applied <= 0f && !blocked)
            {
                applied = dmg;
                a.currentHP = Mathf.Max(0f, before - dmg);
            }
            ShowBar(a);
            // Recorded under its sequence, so ShownHp keeps subtracting it until the host acks it.
            n.pend.Add((seq, applied));
            Predicted++;

            if (blocked || a.currentHP <= 0f)
            {
                // structures and bosses wait for the host to confirm their death
                bool hold = false;
                // A failed flag read means the kill is not held.
                try { hold = a.structure || a.isBoss; } catch { }
                if (hold)
                {
                    // Held agents keep a sliver of HP, 0.5% of max but at least 1. For example,
                    // max 1000 gives 5 and max 100 gives 1. They then wait for the host's despawn.
                    if (a.currentHP <= 0f) a.currentHP = Mathf.Max(1f, a.currentMaxHP * 0.005f);
                    HeldKills++;
                    ShowBar(a);
                    return;
                }
                // Any other kill releases the puppet locally right away.
                LocalKill(id, n, seq);
            }
        }

        /// <summary>
        /// Returns the first living puppet in dictionary order that is a structure but not a boss,
        /// has over 500 max HP and has no "Neutral" in its name. id gets its host id, or stays -1
        /// with a null result.
        /// </summary>
        public static Agent AnyPuppetBuilding(out int id)
        {
            id = -1;
            Agent found = null;
            foreach (var kv in puppets)
            {
                var a = kv.Value.a;
                if (a == null || a.WasCollected || a.currentHP <= 0f) continue;
                bool ok = false;
                try { ok = a.structure && !a.isBoss && a.currentMaxHP > 500f && (a.agentName == null || !a.agentName.Contains("Neutral")); }
                catch { }
                if (ok)
                {
                    found = a;
                    id = kv.Key;
                    break;
                }
            }
            return found;
        }

        public static bool IsPuppetId(int id) { return puppets.ContainsKey(id); }

        /// <summary>
        /// The puppet is unregistered and its death played locally. The killed entry lets
        /// ClientDespawn ignore the host's later ADespawn, and lets a state still showing the agent
        /// alive trigger a re-request.
        /// </summary>
        static void LocalKill(int id, NetAgent n, ushort seq)
        {
            puppets.Remove(id);
            killed[id] = new Kill { t = Time.unscaledTime, seq = seq };
            LocalKills++;
            var a = n.a;
            if (a == null || a.WasCollected) return;
            puppetPtr.Remove(a.Pointer);
            Releasing = true;
            try { ReleaseInner(a, true, false); }
            finally { Releasing = false; }
        }

        /// <summary>
        /// ackSeq only moves forward, so reordered or repeated packets cannot move it back.
        /// </summary>
        static void OnAck(ushort ack)
        {
            if (!SeqNewer(ack, ackSeq)) return;
            ackSeq = ack;
            ackAdvancedT = Time.unscaledTime;
        }

        static void ShowBar(Agent a)
        {
            try
            {
                // The bar is looked up once per agent and searched again only after the cached one
                // has been collected.
                if (!barOf.TryGetValue(a.Pointer, out var bar) || (bar != null && bar.WasCollected))
                {
                    bar = a.GetComponentInChildren<AgentStateUI>(true);
                    barOf[a.Pointer] = bar;
                }
                if (bar == null) return;
                // A disabled bar is enabled before it is updated.
                if (!bar.enabled) bar.enabled = true;
                // A max of zero or less becomes 1, so the division is safe.
                float max = a.currentMaxHP > 0f ? a.currentMaxHP : 1f;
                bar.UpdateDisplay(Mathf.Clamp01(a.currentHP / max));
                BarUpdates++;
            }
            catch { }
        }

        // The HP a snapshot should carry predicted forward by the client's own unacked
        // shots, so a state packet in flight cannot drag the bar back up.
        static float ShownHp(NetAgent n)
        {
            // Example: hostHp 100 and pending (5, 20), (6, 15) with ackSeq 5. Hit 5 is dropped as
            // acked, and 100 − 15 = 85 is shown.
            float hp = n.hostHp;
            // Acked hits are removed from the list for good, so each one is subtracted only until
            // the host's HP includes it.
            n.pend.RemoveAll(p => !SeqNewer(p.seq, ackSeq));
            foreach (var p in n.pend) hp -= p.dmg;
            return hp;
        }

        /// <summary>
        /// Tells the host a puppet was absorbed and unbinds it locally without destroying its
        /// object. The host answers by despawning the agent with death feedback.
        /// </summary>
        public static void ClientAbsorbed(Agent a)
        {
            if (!puppetPtr.TryGetValue(a.Pointer, out int id)) return;
            var w = new W(Msg.AAbsorbed, Session.MyId);
            w.b.Write(id);
            Session.ToHost(w.Bytes(), true);
            puppets.Remove(id);
            puppetPtr.Remove(a.Pointer);
        }

        /// <summary>
        /// Per-frame entry point, active only in a run of an active session. The host runs proxies
        /// and then its own tick; clients run ClientTick.
        /// </summary>
        public static void Tick(float dt)
        {
            if (!Session.Active || !InRun) return;
            if (Session.IsHost)
            {
                Proxies.Tick();
                HostTick();
                return;
            }
            ClientTick(dt);
        }

        /// <summary>
        /// Dispatches one received message by type. Each case first checks the role it applies to,
        /// and each reads its fields in the order the matching writer used.
        /// </summary>
        public static void Handle(int peer, byte from, R r, byte[] raw)
        {
            if (!InRun) return;
            switch (r.type)
            {
                case Msg.ASpawn:
                {
                    // Spawns are applied only by clients. A failure is logged with the prefab name
                    // instead of escaping.
                    if (!Session.IsClient) return;
                    int id = r.b.ReadInt32();
                    string prefab = r.b.ReadString();
                    Vector3 pos = r.V3();
                    float rotY = r.b.ReadSingle();
                    float hp = r.b.ReadSingle();
                    float maxHp = r.b.ReadSingle();
                    string agentName = r.b.ReadString();
                    Recv++;
                    Gate.OnSpawnRecv();
                    try { ClientSpawn(id, prefab, agentName, pos, rotY, hp, maxHp); }
                    catch (Exception e) { Mod.Log.Warning("spawn " + prefab + ": " + e.Message); }
                    return;
                }
                case Msg.AStates:
                {
                    if (!Session.IsClient) return;
                    int count = r.b.ReadUInt16();
                    // The ack sits in the header, so it is applied before any HP below is
                    // computed.
                    OnAck(r.b.ReadUInt16());
                    for (int i = 0; i < count; i++)
                    {
                        int id = r.b.ReadInt32();
                        // Undoes the 4 cm and tenth-of-a-degree quantization.
                        var pos = new Vector3(r.b.ReadInt16() * 0.04f, r.b.ReadInt16() * 0.04f, r.b.ReadInt16() * 0.04f);
                        float rot = r.b.ReadInt16() / 10f;
                        float hp = r.b.ReadSingle();
                        if (puppets.TryGetValue(id, out var n))
                        {
                            float now = Time.unscaledTime;
                            if (n.a != null && !n.a.WasCollected)
                            {
                                // The new interpolation starts from the puppet's current position,
                                // so a state arriving mid-glide continues smoothly.
                                n.from = n.a.transform.position;
                                n.fromRot = n.a.transform.eulerAngles.y;
                            }
                            else
                            {
                                n.from = pos;
                                n.fromRot = rot;
                            }
                            // Glide time follows this client's own packet interval, clamped to
                            // 0.05–0.25 s.
                            n.dur = Mathf.Clamp(Rates.MyInterval, 0.05f, 0.25f);
                            n.t0 = now;
                            n.lastStateT = now;
                            // Clearing settled makes ClientTick move the puppet again on its next
                            // frame.
                            n.settled = false;
                            n.target = pos;
                            n.targetRot = rot;
                            n.hostHp = hp;
                            if (n.a != null && !n.a.WasCollected)
                            {
                                // Shown HP is never below 0.01, so a state with zero HP never
                                // lowers the puppet to zero locally.
                                float shown = Mathf.Max(0.01f, ShownHp(n));
                                // A host HP above the local max raises the max, so the bar
                                // fraction stays at or below 1.
                                if (hp > n.a.currentMaxHP) n.a.currentMaxHP = hp;
                                // HP and the bar are written only when the value actually changes.
                                if (!Mathf.Approximately(n.a.currentHP, shown))
                                {
                                    n.a.currentHP = shown;
                                    n.a.virtualHP = shown;
                                    ShowBar(n.a);
                                }
                            }
                        }
                        else if (hp > 0f && killed.TryGetValue(id, out var kill) && !SeqNewer(kill.seq, ackSeq))
                        {
                            // The host has seen our killing shot and the agent still lives:
                            // after a short grace, ask for it again.
                            bool stale;
                            // The grace runs 0.3 s from the first disagreeing state. For example,
                            // seen at 10.0 s, a state at 10.4 s triggers the request.
                            if (kill.coveredT >= 0f) stale = Time.unscaledTime - kill.coveredT > 0.3f;
                            else
                            {
                                kill.coveredT = Time.unscaledTime;
                                stale = false;
                            }
                            if (stale)
                            {
                                // The kill record is removed before asking, so the resent spawn
                                // and any later despawn are handled normally.
                                killed.Remove(id);
                                Corrections++;
                                var w = new W(Msg.ReqAgent, Session.MyId);
                                w.b.Write(id);
                                Session.ToHost(w.Bytes(), true);
                            }
                        }
                    }
                    Recv++;
                    return;
                }
                case Msg.ADespawn:
                    if (!Session.IsClient) return;
                    // Reads id, died and absorbed, in the same order HostOnRemove writes them.
                    ClientDespawn(r.b.ReadInt32(), r.b.ReadBoolean(), r.b.ReadBoolean());
                    return;
                case Msg.ADamage:
                {
                    if (!Session.IsHost) return;
                    int id = r.b.ReadInt32();
                    float dmg = r.b.ReadSingle();
                    bool crit = r.b.ReadBoolean();
                    int type = r.b.ReadInt32();
                    bool silent = r.b.ReadBoolean();
                    ushort seq = r.b.ReadUInt16();
                    // The sequence is queued before the checks below, so the hit is acked even if
                    // its target is gone or already dead.
                    ackQueue.Add((from, seq, Time.frameCount));
                    if (!hostById.TryGetValue(id, out var n) || n.a == null || n.a.WasCollected || !(n.a.currentHP > 0f)) return;
                    Patch_AgentDamage.Remote = true;
                    var savedVm = GM.gm != null ? GM.gm.vm : null;
                    var proxy = Proxies.Of(from);
                    // RemoteHitAs is set only when a proxy exists for the sender. BotHit sets it
                    // in every case.
                    if (proxy != null && GM.gm != null)
                    {
                        GM.gm.vm = proxy;
                        RemoteHitAs = from;
                    }
                    try
                    {
                        float before = n.a.currentHP;
                        n.a.TakeDamage(dmg, crit, type, silent);
                        // Same unchanged-HP fallback as BotHit.
                        if (Mathf.Approximately(n.a.currentHP, before) && n.a.currentHP > 0f) n.a.ApplyDamage();
                        DamageApplied++;
                    }
                    finally
                    {
                        Patch_AgentDamage.Remote = false;
                        RemoteHitAs = 255;
                        if (proxy != null && GM.gm != null) GM.gm.vm = savedVm;
                    }
                    return;
                }
                case Msg.AAbsorbed:
                {
                    if (!Session.IsHost) return;
                    int id = r.b.ReadInt32();
                    if (hostById.TryGetValue(id, out var n) && n.a != null && !n.a.WasCollected)
                    {
                        // Only a host-tracked living agent is despawned. HostOnRemove then
                        // broadcasts its removal.
                        try { n.a.DespawnWithDeathFeedbackNoRewards(); }
                        catch (Exception e) { Mod.Log.Warning("absorb despawn: " + e.Message); }
                    }
                    return;
                }
                case Msg.CSpawn:
                case Msg.CRemove:
                case Msg.CCollect:
                    // Coin messages go to Coins regardless of role.
                    Coins.Handle(from, r);
                    return;
                case Msg.ReqSync:
                {
                    if (!Session.IsHost) return;
                    // Order: SyncBegin with the agent count, then one spawn per agent, then
                    // SyncDone.
                    var begin = new W(Msg.SyncBegin, 0);
                    begin.b.Write(hostById.Count);
                    var bb = begin.Bytes();
                    Net.Send(Session.PeerOf(from), true, bb, bb.Length);
                    SendAllTo(from);
                    var done = new W(Msg.SyncDone, 0).Bytes();
                    Net.Send(Session.PeerOf(from), true, done, done.Length);
                    Session.L($"Sent world state ({hostById.Count} objects) to {Session.NameOf(from)}");
                    return;
                }
                case Msg.PlayerHit:
                    if (!Session.IsClient) return;
                    Proxies.ClientHit(r);
                    return;
                case Msg.PlayerFx:
                    if (!Session.IsClient) return;
                    Proxies.ClientFx(r);
                    return;
                case Msg.ReqAgent:
                {
                    // A client asks for one agent again after disagreeing about a kill. It gets a
                    // single-player spawn, or nothing if the agent no longer exists.
                    if (!Session.IsHost) return;
                    int id = r.b.ReadInt32();
                    if (!hostById.TryGetValue(id, out var n) || n.a == null || n.a.WasCollected) return;
                    SendSpawn(n, from);
                    return;
                }
                case Msg.SyncBegin:
                    if (!Session.IsClient) return;
                    // Passes the announced agent count to Gate before the spawns arrive.
                    Gate.OnSyncBegin(r.b.ReadInt32());
                    return;
                case Msg.SyncDone:
                    if (!Session.IsClient) return;
                    Gate.OnSyncDone();
                    return;
            }
        }
    }
}
