/*
 * Runs computer-driven castles on the host in Endless rounds, one in each free player slot, and
 * publishes them to everyone as if they were ordinary remote players. Tick is the entry point: it
 * throttles refreshes of a shared enemy list and danger-zone list, then runs Step for each bot.
 * Step calls Think at the bot's reaction interval to choose a state and goal, moves the bot along
 * its heading, fires at enemies, and publishes state through Publish. Outside code feeds damage
 * and effects back through Hurt, Fx and Push. A downed bot goes through Bleed, which either
 * revives it or removes it and delays the next spawn.
 */
using System; using System.Collections; using System.Collections.Generic; using System.Reflection;
using HarmonyLib; using Il2CppInterop.Runtime; using Il2CppInterop.Runtime.InteropTypes.Arrays; using Il2CppInterop.Runtime.Injection;
using UnityEngine; using UnityEngine.UI; using Il2CppHeathen.Steamworks;
using Il2CppAmanitaDesign.GeometryPolygons; using Il2CppDitzelGames.FastIK;

namespace WanderNet
{
    /// <summary>
    /// Endless only.  The host fills every castle that no human holds with an NPC that hunts, follows a
    /// teammate for a while, gathers, dodges danger zones and revives the downed.  A bot that bleeds out
    /// leaves and another one comes later.  Slot 0 (the host) never takes a bot.
    /// </summary>
    public static class Bots
    {
        /// <summary>
        /// Seats searched for bots run from 1 up to Slots - 1, and RingPos spaces seats beyond the
        /// castle count as if there were this many.
        /// </summary>
        public const float Weight = 0.5f;
        public const int Slots = 10;
        /// <summary>
        /// Radius of the starting ring around the map centre, used for both humans and bots placed
        /// in the first seconds of a round.
        /// </summary>
        const float RingRadius = 30f;
        /// <summary>
        /// Seconds a downed bot lasts before it is removed; Bleed pushes the deadline back while
        /// someone stands near it.
        /// </summary>
        const float BleedTime = 60f;
        /// <summary>
        /// A reviver must be within ReviveRange on the flat plane and build up ReviveTime seconds
        /// of progress.
        /// </summary>
        const float ReviveRange = 12f, ReviveTime = 10f;
        /// <summary>
        /// After a bot bleeds out, no new bot spawns for this many seconds.
        /// </summary>
        const float RespawnDelay = 40f;

        /// <summary>
        /// Simulated state of one bot; the host owns it, and only Publish turns it into network
        /// traffic.
        /// </summary>
        class Bot
        {
            /// <summary>
            /// Same value as the seat index and as the key in both bots and Session.Players.
            /// </summary>
            public byte id;
            /// <summary>
            /// Roster entry created in Spawn; Publish feeds it the bot's state so the rest of the
            /// mod treats it like a remote player.
            /// </summary>
            public RemotePlayer p;
            public string kind;               // Tower | Spider | Tank
            public int tier;                  // 0..3
            public int level;
            /// <summary>
            /// Prefab names, matched again by name in BuildLook against the top, front, side and
            /// back lists.
            /// </summary>
            public List<string> modules = new List<string>();
            public string captain;
            public Vector3 pos;
            public float yaw;                 // degrees
            /// <summary>
            /// Ramped toward a target at 14 units per second squared in Step, so starts and stops
            /// are gradual.
            /// </summary>
            public float speed;               // current planar speed
            /// <summary>
            /// Only written for Publish; movement itself comes from yaw and speed.
            /// </summary>
            public Vector3 vel;
            public float hp, maxHp;
            public float dmg;                 // per second base
            public float rate;                // shots per second
            public float range;
            /// <summary>
            /// Countdown in seconds until the next volley; Shoot decreases it each frame.
            /// </summary>
            public float fireT;
            public St st = St.Hunt;
            /// <summary>
            /// End time of a timed state: Dodge, Retreat or Breather.
            /// </summary>
            public float stUntil;
            /// <summary>
            /// followUntil ends a Follow spell; huntUntil is the earliest time a follower may start
            /// a new one.
            /// </summary>
            public float followUntil, huntUntil;
            /// <summary>
            /// Next time Think may run, set reaction seconds ahead.
            /// </summary>
            public float thinkT;
            /// <summary>
            /// Rolled once at spawn: about 40% are followers and about 70% rush bosses.
            /// </summary>
            public bool follower, bossRusher;
            public float aggression;          // 0.5..1 push or hold
            public float noise;               // heading wobble, degrees
            public float reaction;            // seconds between decisions
            public float speedMul;
            public float seed;                // perlin offset
            /// <summary>
            /// -1 or +1, the side the bot circles toward when it strafes around a target or goal.
            /// </summary>
            public float strafeSign;
            /// <summary>
            /// Null while leaderIsHost is true, because the host is read from Proxies.RealVM and
            /// has no RemotePlayer here.
            /// </summary>
            public RemotePlayer leader;
            public bool leaderIsHost;
            /// <summary>
            /// Offset in the leader's own frame, turned by the leader's yaw in Think.
            /// </summary>
            public Vector3 followOffset;
            public Il2Cpp.Agent target;
            /// <summary>
            /// Point the movement code steers toward; Think sets it for each state.
            /// </summary>
            public Vector3 goal;
            public bool bleeding;
            /// <summary>
            /// Absolute unscaled time of bleed-out.
            /// </summary>
            public float bleedEnd;
            /// <summary>
            /// Seconds of revive progress; reaches ReviveTime to revive.
            /// </summary>
            public float reviveProg;
            public string reviver = "";
            /// <summary>
            /// levelT and tierT are the scheduled times of the next LevelUp and TierUp.
            /// </summary>
            public float levelT, tierT;
            /// <summary>
            /// lookT is the next look rebroadcast; stateT is the earliest next Publish.
            /// </summary>
            public float lookT, stateT;
            /// <summary>
            /// Effect end times from Fx and Push; lastHurtT delays health regeneration by six
            /// seconds.
            /// </summary>
            public float stunUntil, slowUntil, lastHurtT;
            public LegRig rig;
            /// <summary>
            /// Serialized appearance from Looks.LookFromTree, applied locally and rebroadcast every
            /// 20 seconds.
            /// </summary>
            public byte[] look;
            public Vector3 rescueAt;
            /// <summary>
            /// Set when the bot is more than 200 units from the meeting point and cleared under 70,
            /// so it does not flip back and forth at one distance.
            /// </summary>
            public bool regroup;
            public Il2Cpp.ResourceScriptV2 res;   // gathering target
            /// <summary>
            /// Earliest time of the next pickup attempt, 1.2 seconds apart.
            /// </summary>
            public float takeT;
            public float greed;                   // 0.2..1 how far they go for a prize
        }

        /// <summary>
        /// Think checks these in a fixed priority: Dodge, Rescue, Retreat, Boss, Follow, Breather
        /// when regrouping, Gather, Hunt, and otherwise Breather.
        /// </summary>
        enum St { Hunt, Follow, Retreat, Rescue, Dodge, Boss, Breather, Gather }
        /// <summary>
        /// Keyed by seat; the same keys appear in Session.Players for as long as the bot exists.
        /// </summary>
        static readonly Dictionary<byte, Bot> bots = new Dictionary<byte, Bot>();
        static readonly System.Random rng = new System.Random();
        /// <summary>
        /// Unscaled time before which Tick will not spawn; Bleed, YieldSlot and each spawn push it
        /// forward.
        /// </summary>
        static float nextSpawnT;
        static float enemyT, zoneT;
        /// <summary>
        /// Height every bot is pinned to; Tick copies it from the host's real castle when it can
        /// read it.
        /// </summary>
        static float groundY = 0.4f;
        static bool prefabsReady;
        static float prefabT;
        /// <summary>
        /// Castle prefabs keyed by kind plus rank, such as "Tower0"; the first match for a key is
        /// kept.
        /// </summary>
        static readonly Dictionary<string, GameObject> vps = new Dictionary<string, GameObject>();
        static readonly List<GameObject> tops = new List<GameObject>(), fronts = new List<GameObject>();
        static readonly List<GameObject> sides = new List<GameObject>(), backs = new List<GameObject>();
        static readonly List<GameObject> captains = new List<GameObject>();
        static readonly string[] Kinds = { "Tower", "Spider", "Tank" };
        static readonly string[] BotNames = { "Ada", "Brock", "Cora", "Dax", "Edda", "Finn", "Greta", "Hugo",
                                              "Ivy", "Jory", "Kesa", "Lenz", "Mira", "Odo", "Pia", "Rurik", "Sela", "Tamm" };

        /// <summary>
        /// Uniform float from a up to but not including b, drawn from the shared rng.
        /// </summary>
        static float Rand(float a, float b) { return a + (float)rng.NextDouble() * (b - a); }

        // cross-class counters
        public static float DmgTaken; public static int HitsTaken;
        /// <summary>
        /// Counters only ever incremented in this class; Report prints them.
        /// </summary>
        public static int Spawned, Shots, Kills, Downs, Revived, Outs, Rescues, Follows, Dodges, BossRushes, Gathered;
        public static bool testNoBots;  // hidden test switch

        public static int Count { get { return bots.Count; } }

        public static bool IsBot(byte id)
        {
            return bots.ContainsKey(id);
        }
        // True when the VM is the proxy standing in for one of the bots.
        public static bool IsBotVm(Il2Cpp.VM vm)
        {
            // Compares native pointers, so two managed wrappers of the same native object still
            // count as a match.
            if (vm == null) return false;
            foreach (byte id in bots.Keys) { Il2Cpp.VM o = Proxies.Of(id); if (o != null && o.Pointer == vm.Pointer) return true; }
            return false;
        }

        static bool Active
        {
            // Bots run only on the host, in Endless, in the main scene, after the round has
            // started and been entered, and while the team is not out; Tick clears them as soon as
            // any of these fails.
            get
            {
                return Session.IsHost && GameModes.IsEndless && Sync.Scene == "MAIN SCENE"
                    && Il2Cpp.GM.gm != null && Il2Cpp.GM.gm.gameplayRoundStarted
                    && GameModes.Entered && !Down.TeamIsOver;
            }
        }

        public static void OnSceneLoaded()
        {
            // ringDone false makes the first active Tick place everyone on the ring again, and
            // prefabsReady false forces a reload from the new scene's assets.
            RemoveAll();
            ringDone = false;
            nextSpawnT = 0f;
            prefabsReady = false;
        }

        /// <summary>Somebody wants the seat.</summary>
        public static void YieldSlot()
        {
            // Frees a seat by removing the bot with the highest id, then holds spawning for three
            // seconds so the freed seat can be taken first.
            if (bots.Count == 0) return;
            byte pick = 0;
            foreach (byte id in bots.Keys) if (id > pick) pick = id;
            Remove(pick, "made room for a player");
            Session.SendRoster();
            nextSpawnT = Time.unscaledTime + 3f;
        }

        static void RemoveAll()
        {
            if (bots.Count == 0) return;
            // Iterates a copy of the keys because Remove deletes from the dictionary.
            foreach (byte id in new List<byte>(bots.Keys)) Remove(id, null);
            if (Session.IsHost && Session.Active) Session.SendRoster();
        }

        static void Remove(byte id, string why)
        {
            Bot b;
            // Unknown ids are ignored, so removing twice does nothing.
            if (!bots.TryGetValue(id, out b)) return;
            bots.Remove(id);
            RemotePlayer rp;
            // The roster entry is dropped only while it is still marked as a bot, which leaves
            // alone a human who may already hold the same id.
            if (Session.Players.TryGetValue(id, out rp) && rp.bot) { Ghosts.Destroy(rp); Session.Players.Remove(id); Looks.Forget(id); Gate.ForgetPlayer(id); }
            if (b.rig != null) { b.rig.Dispose(); b.rig = null; }
            // Passing null for why removes quietly; RemoveAll uses that.
            if (why != null) Session.L(b.p.name + " " + why);
        }

        // ---------------- host brain ----------------

        public static void Tick()
        {
            // The flag stops all bot work, including the cleanup below.
            if (testNoBots) return;
            if (!Active) { if (bots.Count > 0 && Session.IsHost) RemoveAll(); return; }
            Il2Cpp.GM gm = Il2Cpp.GM.gm;
            float now = Time.unscaledTime;
            try
            {
                Il2Cpp.VM vm = Proxies.RealVM != null ? Proxies.RealVM : gm.vm;
                // Uses the real castle and skips proxies, because a proxy may be standing in for a
                // bot and would report a bot's height.
                if (vm != null && !vm.WasCollected && !Proxies.IsProxy(vm)) groundY = vm.transform.position.y;
            }
            catch { }
            // Runs once per scene, on the first tick when bots are active.
            if (!ringDone) { ringDone = true; PlaceRing(); }
            if (!prefabsReady) LoadPrefabs();

            // every castle that no human holds gets a bot
            int want = Mathf.Max(0, GameModes.Castles - 1 - Session.HumanCount);

            // want is every castle minus one minus the human count, floored at zero; for example
            // Castles 4 and HumanCount 1 give 2 bots. An excess bot is removed one per tick,
            // highest id first.
            if (bots.Count > want)
            {
                byte pick = 0;
                foreach (byte id in bots.Keys) if (id > pick) pick = id;
                Remove(pick, "left");
                Session.SendRoster();
            }
            else if (bots.Count < want && now >= nextSpawnT && prefabsReady)
            {
                // Bots spawned in the first 15 seconds of the round start on the ring beside the
                // humans; later ones appear near a human. Spawns come at least 0.4 seconds apart.
                bool onRing = now - GameModes.RoundStartT < 15f;
                Spawn(onRing);
                nextSpawnT = now + 0.4f;
            }

            Perf.Begin(Perf.S.BotRefresh);
            // The enemy and zone caches are shared by all bots and are up to 0.5 and 0.4 seconds
            // old.
            if (now >= enemyT) { enemyT = now + 0.5f; RefreshEnemies(gm); }
            if (now >= zoneT) { zoneT = now + 0.4f; RefreshZones(); }
            Perf.End(Perf.S.BotRefresh);

            float dt = Time.deltaTime;
            // Walks a copy because Step can remove a bot through Bleed. An exception is logged per
            // bot so the other bots still run.
            foreach (Bot b in new List<Bot>(bots.Values))
            {
                try { Step(b, gm, now, dt); }
                catch (Exception e) { Mod.Log.Warning("bot " + b.id + ": " + e.Message); }
                try { if (b.rig != null && b.p.ghost != null) b.rig.Tick(b.p.ghost.transform, now); }
                catch (Exception e) { Mod.Log.Warning("bot legs " + b.id + ": " + e.Message); if (b.rig != null) b.rig.Dispose(); b.rig = null; }
            }
        }

        // ---------------- placement ----------------

        static Vector3 RingPos(int slot, out float yaw)
        {
            // Seats inside the castle count share the circle equally; others use ten divisions.
            // With Castles 4, seat 2 gets 180 degrees and lands at (0, groundY, -30), facing away
            // from the centre.
            int n = slot >= GameModes.Castles ? Slots : GameModes.Castles;
            float a = slot * (360f / n);
            yaw = a;
            Vector3 d = Quaternion.Euler(0, a, 0) * Vector3.forward;
            return new Vector3(d.x * RingRadius, groundY, d.z * RingRadius);
        }
        static bool ringDone;

        /// <summary>Everyone goes to the ring around the centre.</summary>
        static void PlaceRing()
        {
            // The host moves itself to seat 0 and tells each human peer its own seat; bots are
            // left out because Spawn places them.
            float ang;
            Vector3 p = RingPos(0, out ang);
            Teleport(p, ang);
            foreach (RemotePlayer rp in Session.Players.Values)
            {
                if (rp.bot) continue;
                Vector3 q = RingPos(rp.id, out ang);
                // Payload is the position followed by the yaw as a float, the order ClientSpawnAt
                // reads them in.
                W w = new W(Msg.SpawnAt, 0);
                w.V3(q);
                w.b.Write(ang);
                byte[] bytes = w.Bytes();
                Net.Send(rp.peer, true, bytes, bytes.Length);
            }
            Session.L("Endless: everyone placed on the ring around the centre");
        }

        public static void ClientSpawnAt(R r)
        {
            // Both fields are read before the scene check, so the message is consumed even when it
            // is ignored.
            Vector3 p = r.V3();
            float yaw = r.b.ReadSingle();
            if (Sync.Scene != "MAIN SCENE" || Il2Cpp.GM.gm == null) return;
            Teleport(p, yaw);
        }

        static void Teleport(Vector3 pos, float yaw)
        {
            try
            {
                Il2Cpp.VM vm = Il2Cpp.GM.gm != null ? Il2Cpp.GM.gm.vm : null;
                if (vm == null || Proxies.IsProxy(vm)) return;
                // Keeps the castle's current height and only moves it across the plane.
                pos.y = vm.transform.position.y;
                Quaternion rot = Quaternion.Euler(0, yaw, 0);
                vm.transform.SetPositionAndRotation(pos, rot);
                if (vm.rb != null)
                {
                    // The rigidbody is set as well and its velocity cleared, so physics does not
                    // carry old motion past the teleport.
                    vm.rb.position = pos; vm.rb.rotation = rot; vm.rb.linearVelocity = Vector3.zero;
                    vm.rb.angularVelocity = Vector3.zero;
                }
                Session.L("Placed at " + pos + " facing " + yaw.ToString("0"));
            }
            catch (Exception e) { Mod.Log.Warning("ring place: " + e.Message); }
        }

        // ---------------- meshes ----------------

        /// <summary>Castle and module prefabs out of the loaded assets, at most every three seconds.</summary>
        static void LoadPrefabs()
        {
            // Retries every three seconds until Tower0 is found, because Tick calls this each
            // frame while prefabsReady is false.
            if (Time.unscaledTime < prefabT) return;
            prefabT = Time.unscaledTime + 3f;
            vps.Clear(); tops.Clear(); fronts.Clear(); sides.Clear(); backs.Clear(); captains.Clear();
            foreach (Il2Cpp.VP vp in Resources.FindObjectsOfTypeAll<Il2Cpp.VP>())
            {
                // Skips objects that belong to a loaded scene, so only prefab assets are
                // collected.
                if (vp == null || vp.gameObject.scene.IsValid()) continue;
                string n = vp.gameObject.name;
                foreach (string k in Kinds)
                    for (int i = 0; i < 4; i++)
                        if (n.StartsWith("PV_" + k + "_Rank_[" + i + "]") && !vps.ContainsKey(k + i)) vps[k + i] = vp.gameObject;
            }
            foreach (Il2Cpp.Module2 m in Resources.FindObjectsOfTypeAll<Il2Cpp.Module2>())
            {
                if (m == null || m.gameObject.scene.IsValid()) continue;
                string n = m.gameObject.name;
                if (m.captainSlot) captains.Add(m.gameObject);
                else if (!m.crewSlot && !n.Contains("Crew") && !n.StartsWith("MOD_"))
                {
                    if (n.Contains("Top")) tops.Add(m.gameObject);
                    else if (n.Contains("Front")) fronts.Add(m.gameObject);
                    else if (n.Contains("Side")) sides.Add(m.gameObject);
                    else if (n.Contains("Back")) backs.Add(m.gameObject);
                }
            }
            // Tower0 alone is enough, because BuildLook falls back to it for any missing kind or
            // rank.
            prefabsReady = vps.ContainsKey("Tower0");
            Session.L("Bots: castles " + vps.Count + ", modules top " + tops.Count + " front " + fronts.Count
                      + " side " + sides.Count + " back " + backs.Count + ", captains " + captains.Count);
        }

        /// <summary>
        /// Puts every FastIK leg of a spider in its resting stance: initialise it, move its root to the
        /// default root position and resolve the chain.
        /// </summary>
        public static int PoseLegs(GameObject inst)
        {
            // Returns how many legs were posed. A failing leg is skipped, and its error is logged
            // only while none has succeeded yet.
            int ok = 0;
            foreach (FastIKFabric fab in inst.GetComponentsInChildren<FastIKFabric>(true))
            {
                try
                {
                    if (fab == null || fab.Target == null || fab.defaulRootPosition == null) continue;
                    fab.TryInitialize();
                    Transform root = LegRig.RootOf(fab);
                    if (root != null) root.position = fab.defaulRootPosition.position;
                    fab.ResolveIK();
                    ok++;
                }
                catch (Exception e) { if (ok == 0) Mod.Log.Warning("spider legs: " + e.Message); }
            }
            return ok;
        }

        /// <summary>
        /// Builds two spider castles and reports their leg controllers, skinned meshes and IK chains.
        /// </summary>
        public static string SpiderDiag()
        {
            // Instances go under the inactive holder and are destroyed in the finally block, so
            // nothing stays alive after the report.
            LoadPrefabs();
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (string k in new string[] { "Spider0", "Spider2" })
            {
                GameObject prefab;
                if (!vps.TryGetValue(k, out prefab)) { sb.Append(" " + k + "=missing"); continue; }
                if (holder == null)
                {
                    holder = new GameObject("WN_BotParts");
                    holder.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(holder);
                }
                GameObject inst = UnityEngine.Object.Instantiate(prefab, holder.transform);
                try
                {
                    inst.transform.localPosition = Vector3.zero; inst.transform.localRotation = Quaternion.identity;
                    Transform root = inst.transform;
                    string PosText(Transform t)
                    {
                        if (t == null) return "null";
                        // Positions are given relative to the instance root, so they do not depend
                        // on where the holder sits.
                        Vector3 d = root.InverseTransformPoint(t.position);
                        return t.name + "(" + d.x.ToString("0.0") + "," + d.y.ToString("0.0") + "," + d.z.ToString("0.0") + ")";
                    }
                    string Path(Transform t)
                    {
                        List<string> bits = new List<string>();
                        // Lists at most six names, walking up to but not including the instance
                        // root.
                        for (int g = 0; t != null && t != root && g < 6; g++, t = t.parent) bits.Add(t.name);
                        bits.Reverse(); return string.Join("/", bits);
                    }
                    sb.Append("\n  " + k + " " + prefab.name + ": legCtl=" + inst.GetComponentsInChildren<Il2Cpp.SpiderLegController>(true).Length
                        + " legCtl2=" + inst.GetComponentsInChildren<Il2Cpp.SpiderLegController2>(true).Length
                        + " ikLeg=" + inst.GetComponentsInChildren<Il2Cpp.IKLeg>(true).Length);
                    foreach (Il2Cpp.SpiderLegController2 c in inst.GetComponentsInChildren<Il2Cpp.SpiderLegController2>(true))
                    {
                        sb.Append("\n   ctl2 at " + Path(c.transform) + " body=" + PosText(c.body)
                            + " legs=" + (c.myLegs?.Count)
                            + " parents=" + (c.myLegsObjParents?.Count)
                            + " step=" + c.stepLength + " maxSpeed=" + c.maxSpeed);
                        if (c.myLegsObjParents != null)
                            foreach (GameObject lp in c.myLegsObjParents)
                                if (lp != null) sb.Append("\n    legParent " + Path(lp.transform) + " " + PosText(lp.transform) + " active=" + lp.activeSelf + " rot=" + lp.transform.localEulerAngles);
                    }
                    foreach (SkinnedMeshRenderer sm in inst.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                        sb.Append("\n   skinned " + Path(sm.transform) + " mesh=" + (sm.sharedMesh != null ? sm.sharedMesh.name : "-")
                            + " bones=" + (sm.bones?.Length)
                            + " root=" + (sm.rootBone != null ? sm.rootBone.name : "-") + " on=" + sm.enabled);
                    int q = 0;
                    // Stops after 13 leg-like mesh paths to keep the report short.
                    foreach (MeshRenderer m in inst.GetComponentsInChildren<MeshRenderer>(true))
                    {
                        string pn = Path(m.transform);
                        if (pn.Contains("Leg") || pn.Contains("Bone") || pn.Contains("Armature")) { sb.Append("\n   legMesh " + pn); if (++q > 12) break; }
                    }
                    int posed = PoseLegs(inst);
                    sb.Append("\n   posed " + posed + " legs");
                    foreach (FastIKFabric fab in inst.GetComponentsInChildren<FastIKFabric>(true))
                    {
                        sb.Append("\n   fab " + Path(fab.transform) + " chain=" + fab.ChainLength + " target=" + PosText(fab.Target) + " pole=" + PosText(fab.Pole) + " defRoot=" + PosText(fab.defaulRootPosition) + " bones:");
                        Transform t = fab.transform;
                        // Walks from the IK end up ChainLength + 1 transforms, printing each bone
                        // and marking those that carry a mesh.
                        for (int g = 0; g <= fab.ChainLength && t != null; g++, t = t.parent) { sb.Append(" " + PosText(t)); if (t.GetComponent<MeshRenderer>() != null) sb.Append("[mesh]"); }
                    }
                }
                catch (Exception e) { sb.Append(" err " + e.Message); }
                finally { UnityEngine.Object.Destroy(inst); }
            }
            return sb.ToString();
        }

        /// <summary>The leg rig of the first bot that has one.</summary>
        public static string LegDiag()
        {
            // Reports only the first bot that has both a rig and a ghost.
            foreach (Bot b in bots.Values)
                if (b.rig != null && b.p.ghost != null)
                    return b.p.name + " " + b.kind + b.tier + " moving " + b.vel.magnitude.ToString("0.0") + " m/s" + b.rig.Diag(b.p.ghost.transform);
            return "no spider bot";
        }

        /// <summary>
        /// Returns null for an empty list, which callers check before use.
        /// </summary>
        static GameObject Pick(List<GameObject> l) { return l.Count > 0 ? l[rng.Next(l.Count)] : null; }

        static GameObject ByName(List<GameObject> l, string n)
        {
            foreach (GameObject g in l) if (g != null && g.name == n) return g;
            return null;
        }

        static void AddRandomModule(Bot b)
        {
            // The category is chosen uniformly first, so an empty category adds nothing and the
            // bot ends up with fewer modules.
            int roll = rng.Next(4);
            List<GameObject> src = roll == 0 ? tops : (roll == 1 ? fronts : (roll == 2 ? sides : backs));
            GameObject g = Pick(src);
            if (g != null) b.modules.Add(g.name);
        }

        static void BuildLook(Bot b)
        {
            int tier = b.tier;
            GameObject prefab = null;
            // Falls back rank by rank, then to Tower0; for example a missing Spider2 tries
            // Spider1, then Spider0, then Tower0. The local tier keeps the rank actually used, for
            // the log line.
            for (; tier >= 0; tier--) if (vps.TryGetValue(b.kind + tier, out prefab)) break;
            if (prefab == null) vps.TryGetValue("Tower0", out prefab);
            if (prefab == null) return;

            // Instances live under an inactive holder that survives scene loads, so their
            // components stay inactive while the parts are read.
            if (holder == null)
            {
                holder = new GameObject("WN_BotParts");
                holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(holder);
            }
            GameObject inst = null;
            try
            {
                inst = UnityEngine.Object.Instantiate(prefab, holder.transform);
                inst.transform.localPosition = Vector3.zero;
                inst.transform.localRotation = Quaternion.identity;
                Il2Cpp.VP vp = inst.GetComponent<Il2Cpp.VP>();
                int ti = 0, fi = 0, si = 0, bi = 0;
                if (vp != null)
                {
                    GameObject cap = ByName(captains, b.captain);
                    if (cap != null && vp.captainSlot != null && vp.captainSlot.Count > 0) Attach(cap, vp.captainSlot[0]);
                    foreach (string m in b.modules)
                    {
                        GameObject g;
                        // Modules take slots in turn, wrapping with the modulo. Side modules are
                        // mirrored onto the left and right lists at the same index, and names
                        // found in no list are skipped.
                        if ((g = ByName(tops, m)) != null) { if (vp.topSlot != null && vp.topSlot.Count > 0) Attach(g, vp.topSlot[ti++ % vp.topSlot.Count]); }
                        else if ((g = ByName(fronts, m)) != null) { if (vp.frontSlot != null && vp.frontSlot.Count > 0) Attach(g, vp.frontSlot[fi++ % vp.frontSlot.Count]); }
                        else if ((g = ByName(sides, m)) != null)
                        {
                            if (vp.sideSlotLeft != null && vp.sideSlotLeft.Count > 0) Attach(g, vp.sideSlotLeft[si % vp.sideSlotLeft.Count]);
                            if (vp.sideSlotRight != null && vp.sideSlotRight.Count > 0) Attach(g, vp.sideSlotRight[si % vp.sideSlotRight.Count]);
                            si++;
                        }
                        else if ((g = ByName(backs, m)) != null) { if (vp.backSlot != null && vp.backSlot.Count > 0) Attach(g, vp.backSlot[bi++ % vp.backSlot.Count]); }
                    }
                }
                PoseLegs(inst);
                List<Transform> mounts = new List<Transform>();
                int n;
                // The finished tree is serialized into the bot's look and applied locally through
                // the same reader path used for received looks.
                b.look = Looks.LookFromTree(b.id, inst.transform, out n, mounts);
                Looks.Handle(b.id, new R(b.look), b.look);
                if (b.rig != null) b.rig.Dispose();
                b.rig = LegRig.Make(b.id, inst, mounts);
                // A rig that was built keeps the instance, so it is cleared here to stop the
                // finally block destroying it.
                if (b.rig != null) inst = null;
                b.lookT = Time.unscaledTime + 20f;
                // Only the first three spawns are logged, because Spawned is incremented before
                // this call.
                if (Spawned <= 3) Session.L(b.p.name + ": " + b.kind + " rank " + tier + ", " + b.modules.Count + " modules, " + n + " parts");
            }
            catch (Exception e) { Mod.Log.Warning("bot look: " + e.Message); }
            finally { if (inst != null) UnityEngine.Object.Destroy(inst); }
        }

        static void Attach(GameObject prefab, Transform slot)
        {
            if (slot == null) return;
            GameObject g = UnityEngine.Object.Instantiate(prefab, slot);
            g.transform.localPosition = Vector3.zero;
            g.transform.localRotation = Quaternion.identity;
        }

        /// <summary>Takes the lowest free slot after the host's.</summary>
        static void Spawn(bool onRing)
        {
            // Takes the lowest seat from 1 that no player, human or bot, holds; when all nine are
            // taken nothing spawns.
            byte slot = 1;
            while (slot < Slots && Session.Players.ContainsKey(slot)) slot++;
            if (slot >= Slots) return;

            Dictionary<string, bool> used = new Dictionary<string, bool>();
            foreach (Bot o in bots.Values) used[o.p.name] = true;
            string name = "Bot " + BotNames[rng.Next(BotNames.Length)];
            int tries;
            // Redraws up to 30 times to avoid a name another bot uses; after that the last draw is
            // kept as it is.
            for (tries = 0; tries < 30 && used.ContainsKey(name); tries++) name = "Bot " + BotNames[rng.Next(BotNames.Length)];

            RemotePlayer rp = new RemotePlayer { id = slot, name = name, peer = -1, bot = true, ready = true, loReady = true,
                                                 scene = "MAIN SCENE", inRound = true };
            Il2Cpp.GM gm = Il2Cpp.GM.gm;
            Il2Cpp.VM vm = Proxies.RealVM != null ? Proxies.RealVM : gm.vm;
            // Bot rank follows the game tier minus one, clamped to 0..3, and 40% of bots are one
            // rank lower. Game tier 3 gives rank 2, or 1 on the lower roll.
            int tier = 0; try { tier = Mathf.Clamp(gm.currentTier - 1, 0, 3); } catch { }

            Bot b = new Bot { id = slot, p = rp };
            b.kind = Kinds[rng.Next(Kinds.Length)];
            b.tier = Mathf.Clamp(tier - (rng.NextDouble() < 0.4 ? 1 : 0), 0, 3);
            GameObject cap = Pick(captains);
            b.captain = cap != null ? cap.name : "";
            // One module plus one per rank plus zero or one, before empty categories drop some;
            // rank 2 asks for 3 or 4.
            int modules = 1 + b.tier + rng.Next(2);
            for (int i = 0; i < modules; i++) AddRandomModule(b);

            float hp = 60f;
            try { if (vm != null && !vm.WasCollected) hp = Mathf.Max(40f, vm.maxHP); } catch { }
            // Health starts from the host's max HP, at least 40 or 60 if it cannot be read,
            // jittered and raised 30% per rank. For example, 100 at rank 2 with a factor of 1
            // gives 160.
            b.maxHp = hp * Rand(0.85f, 1.1f) * (1f + 0.3f * b.tier);
            b.hp = b.maxHp;
            b.dmg = 8f * Rand(0.85f, 1.15f);
            b.rate = Rand(0.9f, 1.3f);
            b.range = Rand(24f, 32f);
            b.follower = rng.NextDouble() < 0.4;
            b.bossRusher = rng.NextDouble() < 0.7;
            b.greed = Rand(0.2f, 1f);
            b.aggression = Rand(0.55f, 1f);
            b.noise = Rand(8f, 25f);
            b.reaction = Rand(0.3f, 1f);
            b.speedMul = Rand(0.85f, 1.1f);
            b.seed = Rand(0f, 1000f);
            b.strafeSign = rng.NextDouble() < 0.5 ? -1 : 1;
            float now = Time.unscaledTime;
            b.levelT = now + Rand(35f, 60f);
            b.tierT = now + Rand(240f, 360f);
            b.huntUntil = now + Rand(10f, 30f);

            if (onRing) b.pos = RingPos(slot, out b.yaw);
            else
            {
                // A position 25 to 40 units from a live human, or from the map centre when
                // AnyHuman finds no one, clamped inside the arena.
                Vector3 at = AnyHuman(out _);
                float yaw = Rand(0f, 360f);
                b.pos = at + Quaternion.Euler(0, yaw, 0) * Vector3.forward * Rand(25f, 40f);
                b.yaw = yaw;
                b.pos = KeepInside(b.pos);
            }
            b.pos.y = groundY;

            // The bot is registered in both dictionaries and the gate before the first Publish and
            // roster send, and its look is built last.
            bots[slot] = b;
            Session.Players[slot] = rp;
            Gate.SetBotState(slot);
            Spawned++;
            Publish(b, now);
            Session.SendRoster();
            BuildLook(b);
            Session.L(name + " filled slot P" + (slot + 1) + " (" + b.kind + ", tier " + (b.tier + 1)
                      + (b.follower ? ", follower" : "") + ")");
        }

        /// <summary>
        /// Snapshot from RefreshEnemies; pos is where the enemy stood at that refresh.
        /// </summary>
        struct Foe { public Il2Cpp.Agent a; public Vector3 pos; public bool boss; }
        static readonly List<Foe> enemies = new List<Foe>();
        static readonly List<(Vector3 pos, float r)> zones = new List<(Vector3, float)>();

        static void RefreshEnemies(Il2Cpp.GM gm)
        {
            enemies.Clear();
            try
            {
                Il2CppSystem.Collections.Generic.List<Il2Cpp.Agent> all = gm.am != null ? gm.am.allEnemiesInGame : null;
                if (all == null) return;
                for (int i = 0; i < all.Count; i++)
                {
                    Il2Cpp.Agent a = all[i];
                    // Skips collected, dead, allied and inactive agents.
                    if (a == null || a.WasCollected || a.currentHP <= 0f || a.ally || !a.gameObject.activeInHierarchy) continue;
                    enemies.Add(new Foe { a = a, pos = a.transform.position, boss = a.isBoss });
                }
            }
            catch { }
        }
        /// <summary>
        /// On failure the list is emptied, so bots do not dodge zones that may be gone.
        /// </summary>
        static void RefreshZones() { try { WanderNet.Shots.LiveZones(zones); } catch { zones.Clear(); } }

        static Vector3 AnyHuman(out RemotePlayer who)
        {
            who = null;
            Il2Cpp.VM vm = Proxies.RealVM;
            // Prefers the host's own castle while it stands; otherwise uses the first remote human
            // with state who is in the round and alive. It returns Vector3.zero with who null when
            // none qualifies, and callers treat that as the map centre.
            if (vm != null && !vm.WasCollected && !vm.dead && !Down.MyDown && !Revive.Bleeding) return vm.transform.position;
            foreach (RemotePlayer rp in Session.Players.Values)
                if (!rp.bot && rp.hasState && rp.inRound && rp.hp > 0f) { who = rp; return rp.targetPos; }
            return Vector3.zero;
        }

        static Vector3 KeepInside(Vector3 p)
        {
            // Clamps only the horizontal distance to 85% of the map radius; with a radius of 450
            // the limit is 382.5, so (500, y, 0) becomes (382.5, y, 0).
            float lim = MapR() * 0.85f;
            Vector3 flat = new Vector3(p.x, 0, p.z);
            if (flat.magnitude > lim) flat = flat.normalized * lim;
            return new Vector3(flat.x, p.y, flat.z);
        }

        static float mapR = -1f;
        static float MapR()
        {
            // Cached after the first read; a failed read or a value of 10 or less becomes 450 and
            // is cached too.
            if (mapR > 0f) return mapR;
            try { mapR = (Proxies.RealVM != null ? Proxies.RealVM : Il2Cpp.GM.gm.vm).GetMapHardRadius(); } catch { }
            if (mapR <= 10f) mapR = 450f;
            return mapR;
        }

        static void Step(Bot b, Il2Cpp.GM gm, float now, float dt)
        {
            // A downed bot does nothing but bleed and publish.
            if (b.bleeding) { Bleed(b, now, dt); Publish(b, now); return; }
            // After six seconds without damage, health returns at 1.5% of max per second; a bot
            // with 200 max regains 3 per second.
            if (now - b.lastHurtT > 6f && b.hp < b.maxHp) b.hp = Mathf.Min(b.maxHp, b.hp + b.maxHp * 0.015f * dt);

            if (now >= b.levelT) LevelUp(b, now);
            int gmTier = 0;
            try { gmTier = Mathf.Clamp(gm.currentTier - 1, 0, 3); } catch { }
            // Normally ranks up at tierT, but a bot behind the game tier may rank up once tierT is
            // within 200 seconds.
            if (b.tier < 3 && (now >= b.tierT || b.tier < gmTier && now >= b.tierT - 200f)) TierUp(b, now);

            // resend the look now and then
            if (now >= b.lookT && b.look != null) { b.lookT = now + 20f; Session.Broadcast(b.look, true, 255, false); }

            // Decisions run every reaction seconds, while movement below runs every frame toward
            // the last goal.
            if (now >= b.thinkT)
            {
                b.thinkT = now + b.reaction;
                Perf.Begin(Perf.S.BotThink);
                Think(b, now);
                Perf.End(Perf.S.BotThink);
            }

            // ----- movement -----
            Vector3 want = Vector3.zero;
            // urge scales the top speed for the state; it is clamped to 0..1.2 before use.
            float urge = 1f;
            Vector3 g = b.goal - b.pos; g.y = 0;
            float gd = g.magnitude;
            switch (b.st)
            {
                case St.Hunt:
                case St.Boss:
                {
                    if (b.target != null && !b.target.WasCollected)
                    {
                        // Keeps a standoff of range times aggression. With range 30 and aggression
                        // 0.8 the bot closes beyond 24, backs off below 13.2, and strafes in
                        // between.
                        float hold = b.range * b.aggression;
                        if (gd > hold) want = g.normalized;
                        else if (gd < hold * 0.55f) { want = -g.normalized; urge = 0.8f; }
                        else { want = Vector3.Cross(Vector3.up, g.normalized) * b.strafeSign; urge = 0.6f; }
                    }
                    else { want = gd > 6f ? g.normalized : Vector3.zero; urge = 0.5f; }
                    break;
                }
                case St.Follow:
                {
                    if (gd > 4f) want = g.normalized;
                    // Speeds up with distance: 10 units gives 0.75, 20 gives 1.25, which is
                    // clamped to 1.2, and beyond 25 gives 1.1.
                    urge = gd > 25f ? 1.1f : Mathf.Clamp01(gd / 20f) + 0.25f;
                    break;
                }
                case St.Retreat:
                    want = gd > 3f ? g.normalized : Vector3.zero;
                    urge = 1.05f;
                    break;
                case St.Rescue:
                    want = gd > 5f ? g.normalized : Vector3.zero;
                    urge = gd > 20f ? 1.1f : 0.5f;
                    break;
                case St.Gather:
                    want = gd > 4f ? g.normalized : Vector3.zero;
                    urge = gd > 15f ? 0.9f : 0.45f;
                    // Within seven units it tries a pickup every 1.2 seconds. Success brings the
                    // next level-up three seconds closer and heals 3%. The resource is dropped
                    // either way and thinkT set to now so the next Think picks again.
                    if (gd < 7f && now >= b.takeT && b.res != null)
                    {
                        b.takeT = now + 1.2f;
                        if (Res.BotTake(b.res)) { Gathered++; b.levelT -= 3f; b.hp = Mathf.Min(b.maxHp, b.hp + b.maxHp * 0.03f); }
                        b.res = null;       // look again next think
                        b.thinkT = now;
                    }
                    break;
                case St.Dodge:
                    want = gd > 1f ? g.normalized : Vector3.zero;
                    urge = 1.15f;
                    break;
                case St.Breather:
                    // Near its goal the bot circles it; the small forward term keeps the cross
                    // product non-zero when the bot is exactly on the goal.
                    want = gd > 8f ? g.normalized : Vector3.Cross(Vector3.up, g.normalized + Vector3.forward * 0.01f) * b.strafeSign;
                    urge = b.regroup ? 1.05f : 0.4f;
                    break;
            }
            // heading wobble
            float wob = (Mathf.PerlinNoise(b.seed, now * 0.25f) - 0.5f) * 2f * b.noise;
            if (want.sqrMagnitude > 0.01f && b.st != St.Dodge && b.st != St.Rescue)
                want = Quaternion.Euler(0, wob, 0) * want;

            // spacing: do not walk through other castles
            want += Separation(b) * 1.5f;

            // stay in the arena
            Vector3 flat = new Vector3(b.pos.x, 0, b.pos.z);
            // Past 85% of the map radius the inward pull grows by one for every ten units of
            // overshoot, on top of a base of one.
            float lim = MapR() * 0.85f;
            if (flat.magnitude > lim) want += -flat.normalized * ((flat.magnitude - lim) / 10f + 1f);

            bool stunned = now < b.stunUntil;
            // Base speed 9 times speedMul, halved while slowed, plus 4% per rank.
            float speed = 9f * b.speedMul * (now < b.slowUntil ? 0.5f : 1f) * (1f + 0.04f * b.tier);
            float target = stunned || want.sqrMagnitude < 0.01f ? 0f : speed * Mathf.Clamp(urge, 0f, 1.2f);
            if (want.sqrMagnitude > 0.01f && !stunned)
            {
                float desired = Mathf.Atan2(want.x, want.z) * Mathf.Rad2Deg;
                // Turns at most 110 degrees per second; while still more than 70 degrees off, the
                // speed target drops to 45%.
                b.yaw = Mathf.MoveTowardsAngle(b.yaw, desired, 110f * dt);
                // being turned away from the goal costs most of the push
                if (Mathf.Abs(Mathf.DeltaAngle(b.yaw, desired)) > 70f) target *= 0.45f;
            }
            b.speed = Mathf.MoveTowards(b.speed, target, 14f * dt);
            Vector3 fwd = Quaternion.Euler(0, b.yaw, 0) * Vector3.forward;
            b.vel = dt > 0 ? fwd * b.speed : Vector3.zero;
            // Moves along the current heading rather than along want, so the bot turns and drives
            // like a vehicle.
            b.pos += fwd * b.speed * dt;
            b.pos.y = groundY;

            // Shoot runs while moving in every state, so a bot fights on while fleeing or
            // gathering.
            Shoot(b, now);
            Publish(b, now);
        }

        static Vector3 Separation(Bot b)
        {
            // Sums a push away from the host and every other player with state, bots included. It
            // fades linearly to zero at ten units, so a neighbour four units away adds 0.6.
            Vector3 push = Vector3.zero;
            void Add(Vector3 o)
            {
                Vector3 d = b.pos - o; d.y = 0;
                float m = d.magnitude;
                if (m < 10f && m > 0.01f) push += d / m * (10f - m) / 10f;
            }
            Il2Cpp.VM vm = Proxies.RealVM;
            if (vm != null && !vm.WasCollected) Add(vm.transform.position);
            foreach (RemotePlayer rp in Session.Players.Values) if (rp.id != b.id && rp.hasState) Add(rp.targetPos);
            return push;
        }

        static void Think(Bot b, float now)
        {
            // danger first
            foreach ((Vector3 pos, float r) z in zones)
            {
                // Distances are flat. A bot inside a zone heads four units past its edge along the
                // line from the centre, using +x if it sits exactly on the centre.
                Vector3 d = b.pos - z.pos; d.y = 0;
                if (d.magnitude < z.r)
                {
                    if (b.st != St.Dodge) Dodges++;
                    b.st = St.Dodge; b.stUntil = now + 1.2f;
                    b.goal = z.pos + (d.sqrMagnitude > 0.01f ? d.normalized : Vector3.right) * (z.r + 4f);
                    return;
                }
            }
            // A dodge holds for 1.2 seconds after the last zone check that found the bot inside.
            if (b.st == St.Dodge && now < b.stUntil) return;

            // someone to revive
            Vector3 rescueSpot;
            if (FindRescue(b, out rescueSpot))
            {
                if (b.st != St.Rescue) Rescues++;
                b.st = St.Rescue; b.goal = rescueSpot;
                // While rescuing it still keeps a target within weapon range for Shoot.
                b.target = NearestEnemy(b.pos, b.range, out _);
                return;
            }

            if (b.st == St.Retreat)
            {
                // Retreat ends above 60% health or after 15 seconds; it starts again only below
                // 30%.
                if (b.hp > b.maxHp * 0.6f || now > b.stUntil) b.st = St.Hunt;
            }
            if (b.hp < b.maxHp * 0.3f && b.st != St.Retreat) { b.st = St.Retreat; b.stUntil = now + 15f; }

            if (b.st == St.Retreat)
            {
                Il2Cpp.Agent danger = NearestEnemy(b.pos, 60f, out _);
                Vector3 mate = NearestMate(b, out _);
                Vector3 away = danger != null ? (b.pos - danger.transform.position).normalized : Vector3.zero;
                // Heads 15 units past the nearest mate, directly away from the nearest enemy
                // within 60. With no mate it backs off from its own spot, and with no enemy it
                // goes straight to the mate.
                b.goal = (mate == Vector3.zero ? b.pos : mate) + away * 15f;
                b.target = NearestEnemy(b.pos, b.range, out _);
                return;
            }

            // a boss close to a castle is not ignored
            Foe boss = default; bool haveBoss = false;
            // Takes the first boss in list order within 260 units, not the nearest one.
            foreach (Foe e in enemies)
            {
                if (!e.boss) continue;
                Vector3 off = e.pos - b.pos; off.y = 0;
                if (off.magnitude < 260f) { boss = e; haveBoss = true; break; }
            }
            if (haveBoss && b.bossRusher)
            {
                if (b.st != St.Boss) BossRushes++;
                b.st = St.Boss; b.target = boss.a; b.goal = boss.pos;
                return;
            }

            // a follower sticks to someone, but not forever
            if (b.follower)
            {
                // A follow ends on timeout or when the leader is lost, and the bot must hunt for
                // 25 to 45 seconds before it may follow again. Spells last 17 to 23 seconds.
                if (b.st == St.Follow && (now > b.followUntil || !LeaderOk(b))) { b.st = St.Hunt; b.huntUntil = now + Rand(25f, 45f); }
                if (b.st != St.Follow && now > b.huntUntil && PickLeader(b)) { b.st = St.Follow; b.followUntil = now + Rand(17f, 23f); Follows++; }
                if (b.st == St.Follow)
                {
                    Vector3 lp; float lyaw;
                    if (b.leaderIsHost)
                    {
                        Il2Cpp.VM vm = Proxies.RealVM;
                        lp = vm.transform.position; lyaw = vm.transform.eulerAngles.y;
                    }
                    else { lp = b.leader.targetPos; lyaw = b.leader.targetRotY; }
                    b.goal = lp + Quaternion.Euler(0, lyaw, 0) * b.followOffset;
                    b.target = NearestEnemy(b.pos, b.range, out _);
                    return;
                }
            }

            // too far from the humans is no good
            {
                // Regroups toward the meeting point when farther than 200 units from it; the flag
                // clears under 70.
                Vector3 meet = AnyHuman(out _);
                Vector3 dd = meet - b.pos; dd.y = 0;
                if (dd.magnitude > 200f) b.regroup = true;
                else if (dd.magnitude < 70f) b.regroup = false;
                if (b.regroup)
                {
                    b.st = St.Breather; b.stUntil = now + 6f;
                    b.goal = meet;
                    b.target = NearestEnemy(b.pos, b.range, out _);
                    return;
                }
            }

            // nothing close: go for a resource nearby
            if (NearestEnemy(b.pos, 35f, out _) == null)
            {
                // Keeps the current resource while it still exists and is active. Otherwise it
                // searches a radius of 20 + 25 × greed; greed 0.6 searches within 35.
                if (b.res == null || b.res.WasCollected || b.res.destructionRequested || !b.res.gameObject.activeInHierarchy)
                    b.res = Res.Nearest(b.pos, 20f + 25f * b.greed);
                if (b.res != null)
                {
                    b.st = St.Gather;
                    b.goal = b.res.transform.position;
                    b.target = NearestEnemy(b.pos, b.range, out _);
                    return;
                }
            }
            else b.res = null;

            // Hunts the nearest enemy within 160 units, otherwise idles at a random point 20 to 50
            // units from a human and picks a new one every 4 to 9 seconds.
            Il2Cpp.Agent anyone = NearestEnemy(b.pos, 160f, out _);
            if (anyone != null) { b.st = St.Hunt; b.target = anyone; b.goal = anyone.transform.position; return; }
            if (b.st != St.Breather || now > b.stUntil)
            {
                b.st = St.Breather; b.stUntil = now + Rand(4f, 9f);
                Vector3 meet = AnyHuman(out _);
                b.goal = KeepInside(meet + Quaternion.Euler(0, Rand(0f, 360f), 0) * Vector3.forward * Rand(20f, 50f));
            }
            b.target = null;
        }

        static bool LeaderOk(Bot b)
        {
            // The host counts while alive, not downed and not bleeding; a remote leader must still
            // be in the roster, alive and reporting state.
            if (b.leaderIsHost)
            {
                Il2Cpp.VM vm = Proxies.RealVM;
                return vm != null && !vm.WasCollected && !vm.dead && !Down.MyDown && !Revive.Bleeding;
            }
            return b.leader != null && Session.Players.ContainsKey(b.leader.id) && b.leader.hp > 0f && b.leader.hasState;
        }

        /// <summary>Whoever is still alive, weighted toward humans.</summary>
        static bool PickLeader(Bot b)
        {
            // Weighted draw: the host and humans weigh 3 and bots 1. With the host, one human and
            // one bot the total is 7; a draw of 5 passes the host (2 left) and stops at the human
            // (-1).
            List<(RemotePlayer rp, bool host, float w)> pool = new List<(RemotePlayer, bool, float)>();
            Il2Cpp.VM hv = Proxies.RealVM;
            if (hv != null && !hv.WasCollected && !hv.dead && !Down.MyDown && !Revive.Bleeding)
                pool.Add((null, true, 3f));
            foreach (RemotePlayer rp in Session.Players.Values)
                if (rp.id != b.id && rp.hasState && rp.hp > 0f)
                    pool.Add((rp, false, rp.bot ? 1f : 3f));
            if (pool.Count == 0) return false;
            float total = 0;
            foreach (var p in pool) total += p.w;
            float x = Rand(0f, total);
            foreach (var p in pool)
            {
                x -= p.w;
                if (x <= 0) { b.leader = p.rp; b.leaderIsHost = p.host; break; }
            }
            if (b.leader == null && !b.leaderIsHost) { b.leader = pool[0].rp; b.leaderIsHost = pool[0].host; }
            // Places the follower 10 to 18 units to one side and 8 to 15 units behind, in the
            // leader's frame.
            b.followOffset = new Vector3(Rand(10f, 18f) * (rng.NextDouble() < 0.5 ? -1 : 1), 0, -Rand(8f, 15f));
            return true;
        }

        static Il2Cpp.Agent NearestEnemy(Vector3 at, float within, out float dist)
        {
            Il2Cpp.Agent best = null;
            // Compares squared flat distances; when nothing is found, dist comes back as within.
            float bd = within * within;
            foreach (Foe e in enemies)
            {
                Vector3 d = e.pos - at; d.y = 0;
                float m = d.sqrMagnitude;
                if (m < bd) { bd = m; best = e.a; }
            }
            dist = Mathf.Sqrt(bd);
            return best;
        }

        static Vector3 NearestMate(Bot b, out float dist)
        {
            Vector3 best = Vector3.zero;
            float bd = float.MaxValue;
            Il2Cpp.VM vm = Proxies.RealVM;
            // The host is included unless dead or downed; remote players include other bots.
            // Returns Vector3.zero when no one qualifies, which Retreat treats as no mate.
            if (vm != null && !vm.WasCollected && !vm.dead && !Down.MyDown)
            { Vector3 d = vm.transform.position - b.pos; d.y = 0; bd = d.sqrMagnitude; best = vm.transform.position; }
            foreach (RemotePlayer rp in Session.Players.Values)
            {
                if (rp.id == b.id || !rp.hasState || rp.hp <= 0f) continue;
                Vector3 d = rp.targetPos - b.pos; d.y = 0;
                if (d.sqrMagnitude < bd) { bd = d.sqrMagnitude; best = rp.targetPos; }
            }
            dist = Mathf.Sqrt(bd);
            return best;
        }

        /// <summary>The nearest downed player within reach that no other standing bot is closer to.</summary>
        static bool FindRescue(Bot b, out Vector3 at)
        {
            Vector3 best = Vector3.zero;
            // Only downed players within 120 units count. A candidate is skipped when another
            // standing bot is closer, apart from the downed one itself, so each downed player
            // draws only its nearest bot.
            float bd = 120f * 120f;
            bool found = false;
            void Consider(Vector3 p, byte who)
            {
                Vector3 d = p - b.pos; d.y = 0;
                if (d.sqrMagnitude > bd) return;
                foreach (Bot o in bots.Values)
                {
                    if (o == b || o.bleeding || o.id == who) continue;
                    Vector3 od = p - o.pos; od.y = 0;
                    if (od.sqrMagnitude < d.sqrMagnitude) return;
                }
                bd = d.sqrMagnitude;
                best = p;
                found = true;
            }
            if (Revive.Bleeding)
            {
                Il2Cpp.VM hv = Proxies.RealVM;
                // The host is a candidate only while bleeding, and is passed with id 0.
                if (hv != null && !hv.WasCollected) Consider(hv.transform.position, 0);
            }
            foreach (RemotePlayer rp in Session.Players.Values)
                if (rp.id != b.id && rp.hasState && Revive.Revivable(rp))
                    Consider(rp.targetPos, rp.id);
            at = best;
            return found;
        }

        // ---------------- combat ----------------

        static void Shoot(Bot b, float now)
        {
            b.fireT -= Time.deltaTime;
            if (b.fireT > 0f || now < b.stunUntil) return;
            // Rank 2 and above fire two shots per volley. took holds native pointers so the second
            // shot goes to a different enemy.
            int shots = b.tier >= 2 ? 2 : 1;
            HashSet<nint> took = new HashSet<nint>();
            bool fired = false;
            for (int s = 0; s < shots; s++)
            {
                Il2Cpp.Agent pick = null;
                float bd = b.range * b.range;
                // The first shot prefers the current target while it is alive and in range;
                // otherwise, and for later shots, the nearest enemy in range is used.
                if (s == 0 && b.target != null && !b.target.WasCollected && b.target.currentHP > 0f)
                {
                    Vector3 d = b.target.transform.position - b.pos; d.y = 0;
                    if (d.sqrMagnitude < bd) pick = b.target;
                }
                if (pick == null)
                {
                    foreach (Foe e in enemies)
                    {
                        if (took.Contains(e.a.Pointer)) continue;
                        Vector3 d = e.pos - b.pos; d.y = 0;
                        if (d.sqrMagnitude < bd && e.a.currentHP > 0f) { bd = d.sqrMagnitude; pick = e.a; }
                    }
                }
                if (pick == null) break;
                took.Add(pick.Pointer);

                int level = 0;
                try { level = Il2Cpp.GM.gm.currentLevel; } catch { }
                // Damage grows 35% per rank and 5% per game level. Base 8 at rank 2 and level 4
                // gives 8 × 1.7 × 1.2 = 16.32.
                float dmg = b.dmg * (1f + 0.35f * b.tier) * (1f + 0.05f * level);
                Vector3 hit = pick.transform.position;
                Enemies.BotHit(pick, dmg, b.id);
                BotFx.Shot(b.id, b.pos, hit);
                Shots++;
                fired = true;
            }
            // After a volley the next waits 1/rate with ±15% jitter; with nothing to hit it checks
            // again in 0.2 seconds.
            b.fireT = fired ? 1f / b.rate * Rand(0.85f, 1.15f) : 0.2f;
        }

        static void LevelUp(Bot b, float now)
        {
            b.level++;
            b.levelT = now + Rand(35f, 60f);
            // Each level-up raises one stat at random. Range is capped at 45, and health keeps its
            // fraction of max.
            switch (rng.Next(4))
            {
                case 0: b.dmg *= 1.15f; break;
                case 1: b.rate *= 1.12f; break;
                case 2: b.range = Mathf.Min(45f, b.range * 1.08f); break;
                default:
                    float mult = 1.15f;
                    b.maxHp *= mult; b.hp *= mult;
                    break;
            }
        }

        static void TierUp(Bot b, float now)
        {
            b.tier++;
            b.tierT = now + Rand(240f, 360f);
            b.maxHp *= 1.3f;
            // Max health grows 30% and current health gains 30% plus a fifth of the new max. Max
            // 100 and hp 50 become 130 and min(130, 65 + 26) = 91.
            b.hp = Mathf.Min(b.maxHp, b.hp * 1.3f + b.maxHp * 0.2f);
            AddRandomModule(b);
            BuildLook(b);
            Session.L(b.p.name + " upgraded to tier " + (b.tier + 1));
        }

        public static void Hurt(byte id, float dmg)
        {
            Bot b;
            // Unknown ids and bots already down ignore damage.
            if (!bots.TryGetValue(id, out b) || b.bleeding) return;
            HitsTaken++;
            DmgTaken += dmg;
            b.hp -= dmg;
            b.lastHurtT = Time.unscaledTime;
            if (b.hp > 0f) return;

            // At zero health the bot goes down for BleedTime seconds instead of being removed at
            // once.
            b.bleeding = true;
            b.bleedEnd = Time.unscaledTime + BleedTime;
            b.reviveProg = 0f;
            b.speed = 0f;
            b.hp = 0f;
            Downs++;
            Session.L(b.p.name + " is down");
            Note(b.p.name + " is down - park next to it to revive");
        }

        public static void Fx(byte id, byte kind, float v)
        {
            Bot b;
            if (!bots.TryGetValue(id, out b)) return;
            float now = Time.unscaledTime;
            switch (kind)
            {
                // Kind 0 stuns half a second, 1 stuns v seconds within 0.2..3, 2 slows v seconds
                // within 0.5..5, and 3 deals v damage within 0..5. Max keeps the longer of an old
                // and a new effect, and other kinds are ignored.
                case 0: b.stunUntil = Mathf.Max(b.stunUntil, now + 0.5f); break;
                case 1: b.stunUntil = Mathf.Max(b.stunUntil, now + Mathf.Clamp(v, 0.2f, 3f)); break;
                case 2: b.slowUntil = Mathf.Max(b.slowUntil, now + Mathf.Clamp(v, 0.5f, 5f)); break;
                case 3: Hurt(id, Mathf.Clamp(v, 0f, 5f)); break;
            }
        }

        public static void Push(byte id, Vector3 impulse)
        {
            Bot b;
            if (!bots.TryGetValue(id, out b) || b.bleeding) return;
            Vector3 flat = impulse; flat.y = 0;
            // Applies 40% of the flat impulse as an instant shift, clamped inside the arena, then
            // stops the bot and stuns it for 0.4 seconds.
            b.pos = KeepInside(b.pos + flat * 0.4f);
            b.speed = 0;
            b.stunUntil = Mathf.Max(b.stunUntil, Time.unscaledTime + 0.4f);
        }

        static void Bleed(Bot b, float now, float dt)
        {
            b.speed = 0; b.vel = Vector3.zero;
            string near = null;
            Il2Cpp.VM vm = Proxies.RealVM;
            // The host is checked first and wins. Otherwise the first remote player in range who
            // is alive and has state becomes the reviver, other bots included.
            if (vm != null && !vm.WasCollected && !vm.dead && !Down.MyDown && !Revive.Bleeding)
            {
                Vector3 d = vm.transform.position - b.pos; d.y = 0;
                if (d.magnitude <= ReviveRange) near = Mod.PlayerName;
            }
            if (near == null)
                foreach (RemotePlayer rp in Session.Players.Values)
                {
                    if (rp.id == b.id || !rp.hasState || rp.hp <= 0f) continue;
                    Vector3 d = rp.targetPos - b.pos; d.y = 0;
                    if (d.magnitude <= ReviveRange) { near = rp.name; break; }
                }
            // While someone is near, progress grows one per second and the deadline moves by the
            // same amount, so the bleed clock pauses. Alone, progress decays at half rate; six
            // seconds near and then four away leaves 4.
            if (near != null) { b.reviveProg += dt; b.reviver = near; b.bleedEnd += dt; }
            else b.reviveProg = Mathf.Max(0, b.reviveProg - dt * 0.5f);

            if (b.reviveProg >= ReviveTime)
            {
                b.bleeding = false;
                // Revives with a fraction of max health set by Revive.ReviveHealth.
                b.hp = b.maxHp * Revive.ReviveHealth;
                b.reviveProg = 0;
                Revived++;
                Session.L(b.reviver + " revived " + b.p.name);
                Note(b.reviver + " revived " + b.p.name);
                return;
            }
            if (now >= b.bleedEnd)
            {
                Outs++;
                // Tick walks a copy of the bots, so removing here during Step does not disturb the
                // loop.
                Remove(b.id, "is out");
                Session.SendRoster();
                nextSpawnT = now + RespawnDelay;
            }
        }

        static void Note(string s)
        {
            float now = Time.unscaledTime;
            // At most one toast every four seconds; messages in between are dropped.
            if (now < toastT) return;
            toastT = now + 4f;
            Mod.Toast(s, 3f);
        }
        static float toastT;

        // ---------------- state out ----------------

        static void Publish(Bot b, float now)
        {
            // Limits each bot to ten state messages per second.
            if (now < b.stateT) return;
            b.stateT = now + 0.1f;
            W w = new W(Msg.PState, b.id);
            Quaternion rot = Quaternion.Euler(0, b.yaw, 0);
            w.V3(b.pos);
            w.b.Write(b.yaw);
            w.V3(b.vel);
            // While down, the health field carries Revive.DownHp of the seconds left, not the
            // bot's own hp.
            w.b.Write(b.bleeding ? Revive.DownHp(b.bleedEnd - Time.unscaledTime) : b.hp);
            w.b.Write(b.maxHp);
            w.S("MAIN SCENE");
            w.b.Write(b.level);
            w.b.Write(true);
            w.b.Write(false);
            w.b.Write(rot.x);
            w.b.Write(rot.y);
            w.b.Write(rot.z);
            w.b.Write(rot.w);
            byte[] bytes = w.Bytes();
            R r = new R(bytes);
            // The same bytes are read into the bot's own roster entry through Sync.ReadPState, so
            // the host sees the bot through the path used for received state, then relayed to the
            // others.
            Sync.ReadPState(b.p, r);
            Session.RelayPState(bytes, b.id);
        }

        static readonly System.Text.StringBuilder reportB = new System.Text.StringBuilder();
        public static string Report()
        {
            // Reuses one builder and clears it first; ranks are shown one-based.
            reportB.Length = 0;
            reportB.Append(" || bots n=").Append(bots.Count)
                .Append(" spawned=").Append(Spawned).Append(" shots=").Append(Shots)
                .Append(" downs=").Append(Downs).Append(" revived=").Append(Revived)
                .Append(" outs=").Append(Outs).Append(" rescues=").Append(Rescues)
                .Append(" hitsTaken=").Append(HitsTaken).Append(" dmgTaken=").Append(DmgTaken.ToString("0"))
                .Append(" follows=").Append(Follows).Append(" gathered=").Append(Gathered).Append(" dodges=").Append(Dodges).Append(" bossRushes=").Append(BossRushes);
            foreach (Bot b in bots.Values)
                reportB.Append(" [").Append(b.p.name).Append(' ').Append(b.kind).Append(b.tier + 1).Append(' ').Append(b.st)
                    .Append(" hp=").Append(b.hp.ToString("0")).Append('/').Append(b.maxHp.ToString("0"))
                    .Append(" lv=").Append(b.level).Append(" at=(").Append(b.pos.x.ToString("0")).Append(',')
                    .Append(b.pos.z.ToString("0")).Append(")]");
            return reportB.ToString();
        }

        /// <summary>
        /// Inactive container for bot part instances, created on first use and kept across scene
        /// loads.
        /// </summary>
        static GameObject holder;
    }
}
