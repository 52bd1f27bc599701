// Stand-in for the game's own events as typed commands: each calls the game method the game itself would call; `world` prints the 3D view as text.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Il2Cpp;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace Host
{
    public static class GameEvents
    {
        public static void Register(Dictionary<string, Action<string>> t)
        {
            t["drive"] = Drive;
            t["pick"] = a => { Run(); var p = Object.FindObjectOfType<PickMenu>(true); if (Word(a, 0) == "close") p.Close(); else p.Open(Word(a, 1) ?? "relic"); };
            t["wave"] = a => MainSpawner().SpawnWave();
            t["hit"] = a => { var e = Nearest<Agent>(x => x.enemy); e.TakeDamage(Num(a, 0, 10f), false, 0, false); Console.WriteLine($"hit {e.name} for {Num(a, 0, 10f):0.#}"); };
            t["attack"] = a =>
            {
                // The last word picks the effect. attack 10 20 stun strikes with a stun from the
                // enemy nearest (10, 0, 20). attack stun uses the enemy nearest the vehicle.
                // attack 10 20 has no effect, since 20 is not one of the three.
                var fx = Word(a, a.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length - 1);
                if (fx != "stun" && fx != "slow" && fx != "knock") fx = null;
                var e = Nearest<AgentUnit>(x => x.enemy, At(a, 0));
                e.attackEffect = fx;
                e.Attack();
                e.attackEffect = null;
                Console.WriteLine($"{e.name} attacks at {P(e.transform.position)}{(fx != null ? " (" + fx + ")" : "")}");
            };
            t["fire"] = Fire;
            t["coin"] = a =>
            {
                Run();
                var v = Vehicle();
                var pos = a.Length > 0 ? new Vector3(Num(a, 0, 0f), 0f, Num(a, 1, 0f)) : v.position + v.forward * 4f;
                Object.Instantiate(GameScenes.Coin, pos, Quaternion.identity);   // it registers itself with AM (ItemV2.Start)
                Console.WriteLine($"coin at {P(pos)}");
            };
            t["pickup"] = a =>
            {
                var c = Nearest<ItemV2>(x => true);
                var vm = Run().vm;
                var col = vm.GetComponentInChildren<Harvester>().icv2;
                // The coin is collected at whatever distance it lies, so the vehicle need not
                // reach it.
                col.GetItemValue(c);
                c.OnCollect();
                Console.WriteLine($"picked up {c.name}");
            };
            t["crate"] = a => { var r = Nearest<ResourceScriptV2>(x => !x.destructionRequested); r.HarvestInternal(true, true); Console.WriteLine($"{r.name} broken at {P(r.transform.position)}"); };
            t["chest"] = a => { var c = Nearest<ArtifactChest>(x => !x.absorbed); c.Absorb(); Console.WriteLine($"{c.name} opened at {P(c.transform.position)}"); };
            t["levelup"] = a => { Run().AddProgress(100f); Console.WriteLine("level " + Run().currentLevel); };
            t["tier"] = a => { Run().AddVehicleUpgrade(false, false); Console.WriteLine("tier " + Run().currentTier); };
            t["swarm"] = a => { var mc = Run().mc; mc.OnSwarmEventWarning(); mc.OnSwarmEvent(); };
            t["boss"] = a => { var ws = MainSpawner(); ws.SpawnBoss(); Console.WriteLine("boss " + (ws.stageBoss != null ? ws.stageBoss.name : "none")); };
            t["die"] = a => Run().vm.Death();
            t["hazard"] = a =>
            {
                if (Word(a, 0) == "touch") { Touch(At(a, 1)); return; }
                var z = Object.FindObjectOfType<FlameZone>();
                var home = z.transform.position;
                // The zone is moved to the point for a single damage tick and then put back, so it
                // hurts only what is near that point at this moment.
                z.transform.position = At(a, 0) ?? Run().vm.transform.position;
                z.DamageTick();
                z.transform.position = home;
            };
            t["world"] = a => World();
        }

        static string Word(string a, int i) { var w = a.Split(' ', StringSplitOptions.RemoveEmptyEntries); return i < w.Length ? w[i].ToLowerInvariant() : null; }
        static float Num(string a, int i, float def) => float.TryParse(Word(a, i), NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : def;
        static string P(Vector3 v) => string.Format(CultureInfo.InvariantCulture, "({0:0.0}, {1:0.0}, {2:0.0})", v.x, v.y, v.z);

        static GM Run() => GM.gm != null ? GM.gm : throw new InvalidOperationException("not in a run");

        // The local vehicle: the run's VM, or the zone map's vehicle.
        static Transform Vehicle()
        {
            if (GM.gm != null && GM.gm.vm != null) return GM.gm.vm.transform;
            if (OverworldManager.OM != null && OverworldManager.OM.Vehicle != null) return OverworldManager.OM.Vehicle.transform;
            throw new InvalidOperationException("no vehicle here");
        }

        static WaveSpawner MainSpawner()
        {
            foreach (var w in Object.FindObjectsOfType<WaveSpawner>()) if (!w.endlessPhaseSpawner) return w;
            throw new InvalidOperationException("no wave spawner here");
        }

        // `X Z` given from word i on: that ground point.
        static Vector3? At(string a, int i) => Word(a, i + 1) != null ? new Vector3(Num(a, i, 0f), 0f, Num(a, i + 1, 0f)) : null;

        static T Nearest<T>(Func<T, bool> ok, Vector3? from = null) where T : Component
        {
            var at = from ?? Vehicle().position;
            T best = null; float bd = float.MaxValue;
            foreach (var c in Object.FindObjectsOfType<T>())
            {
                // Roots named WN_ are what World lists as bodies, ghosts and mod objects, so these
                // events pick only the scene's other objects.
                if (!ok(c) || (c.transform.root.name.StartsWith("WN_"))) continue;
                float d = (c.transform.position - at).sqrMagnitude;
                if (d < bd) { bd = d; best = c; }
            }
            return best != null ? best : throw new InvalidOperationException($"no {typeof(T).Name} here");
        }

        // `hazard touch`: the stage's touch hazard is touched by the stand-in body nearest the point, through that body's collider.
        static void Touch(Vector3? at)
        {
            var from = at ?? Vehicle().position;
            Collider best = null;
            foreach (var c in Object.FindObjectsOfType<Collider>())
                if (c.transform.root.name.StartsWith("WN_Proxy") && (best == null || (c.transform.position - from).sqrMagnitude < (best.transform.position - from).sqrMagnitude)) best = c;
            if (best == null) throw new InvalidOperationException("no body here");
            Object.FindObjectOfType<TriggerEnterDamage>().OnTriggerEnter(best);
            Console.WriteLine($"{best.transform.root.name} touched the spikes at {P(best.transform.position)}");
        }

        static void Drive(string a)
        {
            var v = Vehicle();
            var d = v.gameObject.GetComponent<Driver>() ?? v.gameObject.AddComponent<Driver>();
            d.target = new Vector3(Num(a, 0, v.position.x), v.position.y, Num(a, 1, v.position.z));
            // Speed is set so the trip takes about half a second. A target 20 units away gives 40
            // units a second. A target 3 units away gives max(10, 6) = 10 and arrives in 0.3 s.
            d.speed = Mathf.Max(10f, (d.target - v.position).magnitude / 0.5f);
            Console.WriteLine($"driving to {P(d.target)}");
        }

        // `fire`: the player's weapon shoots at the nearest enemy (or ahead); `fire enemy`: the nearest enemy shoots at the player.
        static void Fire(string a)
        {
            var vm = Run().vm;
            ProjectileV2 p;
            if (Word(a, 0) == "enemy")
            {
                // It shoots on its own next update, at the player it is after.
                var e = Nearest<AgentUnit>(x => x.enemy && x.shot != null, At(a, 1));
                e.shootNext = true;
                Console.WriteLine($"{e.name} shoots from {P(e.transform.position)}");
                return;
            }
            else
            {
                Transform from = vm.transform;
                foreach (var m in vm.allModules2) if (m != null && (m.frontSlot || m.sideSlot || m.backSlot || m.topSlot)) { from = m.transform; break; }
                Vector3 target = vm.transform.position + vm.transform.forward * 25f;
                // With no enemy, Nearest throws and the shot goes 25 units straight ahead of the
                // vehicle.
                try { target = Nearest<Agent>(x => x.enemy).transform.position; } catch (InvalidOperationException) { }
                p = Object.Instantiate(GameScenes.Bolt, from.position, Quaternion.identity).GetComponent<ProjectileV2>();
                p.StartSetup(target, null);
            }
            Console.WriteLine($"{p.name} fired from {P(p.transform.position)} to {P(p.targetPos)}");
        }

        static void World()
        {
            var sb = new StringBuilder("----- world -----\n");
            sb.Append("scene ").Append(SceneManager.GetActiveScene().name).Append('\n');
            var gm = GM.gm;
            if (gm != null && gm.vm != null)
            {
                var vm = gm.vm;
                sb.Append($"vehicle {vm.name} {P(vm.transform.position)} yaw {vm.transform.eulerAngles.y:0} hp {vm.currentHP:0.#}/{vm.maxHP:0.#}{(vm.dead ? " dead" : "")}{(vm.burningUntil > Time.time ? " burning" : "")}{(vm.stunnedUntil > Time.time ? " stunned" : "")}{(vm.slowedUntil > Time.time ? " slowed" : "")}{(vm.airborneUntil > Time.time ? " knocked-up" : "")}\n");
                sb.Append($"run round={(gm.gameplayRoundStarted ? "on" : "off")} paused={(gm.gamePaused ? "yes" : "no")} level {gm.currentLevel} tier {gm.currentTier} silver {gm.collectedSilver:0.#} timeScale {Time.timeScale:0.##}\n");
            }
            else if (OverworldManager.OM != null)
            {
                var om = OverworldManager.OM;
                if (om.Vehicle != null) sb.Append($"vehicle {om.Vehicle.name} {P(om.Vehicle.transform.position)} yaw {om.Vehicle.transform.eulerAngles.y:0}\n");
                sb.Append($"zone {(om.currentZone != null ? om.currentZone.biomeID : "-")}\n");
            }
            var cam = Camera.main;
            if (cam != null)
                sb.Append($"camera {P(cam.transform.position)} rot {P(cam.transform.eulerAngles)} {(cam.orthographic ? $"ortho {cam.orthographicSize:0.#}" : $"fov {cam.fieldOfView:0.#}")}\n");
            foreach (var a in Object.FindObjectsOfType<Agent>())
            {
                string kind = a.enemy ? (a.enabled || gm != null && gm.am != null && gm.am.gameOverState ? "enemy" : "puppet") : a.ally ? "ally" : "neutral";
                sb.Append($"{kind} {a.name} {P(a.transform.position)} hp {a.currentHP:0.#}/{a.maxHP:0.#}{(a.isBoss ? " boss" : "")}{(a is AgentUnit u && u.attackAnimations > 0 ? $" attacked {u.attackAnimations}x" : "")}\n");
            }
            foreach (var c in Object.FindObjectsOfType<ItemV2>()) sb.Append($"coin {c.name} {P(c.transform.position)}\n");
            foreach (var c in Object.FindObjectsOfType<ArtifactChest>()) sb.Append($"chest {c.name} {P(c.transform.position)}\n");
            foreach (var c in Object.FindObjectsOfType<ResourceScriptV2>()) sb.Append($"crate {c.name} {P(c.transform.position)}\n");
            foreach (var p in Object.FindObjectsOfType<ProjectileV2>()) sb.Append($"shot {p.name} {P(p.transform.position)} -> {P(p.targetPos)}\n");
            foreach (var go in SceneManager.GetActiveScene().GetRootGameObjects())
            {
                if (!go.name.StartsWith("WN_") || go.GetComponent<RectTransform>() != null) continue;
                var vm = go.GetComponent<VM>();
                sb.Append($"{(go.name.StartsWith("WN_Proxy") ? "body" : go.name.StartsWith("WN_Ghost") || go.name.StartsWith("WN_MapTower") ? "ghost" : "mod")} {go.name} {P(go.transform.position)} yaw {go.transform.eulerAngles.y:0}{(go.activeSelf ? "" : " hidden")}{(vm != null ? $" hp {vm.currentHP:0.#}/{vm.maxHP:0.#}" : "")}\n");
            }
            sb.Append("----- end of world -----");
            Console.WriteLine(sb.ToString());
        }
    }

    // Drives the local vehicle to a point on the ground, as the player's steering would (about half a second).
    public class Driver : MonoBehaviour
    {
        public Vector3 target;
        public float speed = 20f;

        void Update()
        {
            var rb = GetComponent<Rigidbody>();
            Vector3 p = transform.position, d = target - p;
            d.y = 0f;
            float step = speed * Time.deltaTime;
            if (d.magnitude <= step)
            {
                transform.position = new Vector3(target.x, p.y, target.z);
                if (rb != null) rb.linearVelocity = Vector3.zero;
                Destroy(this);
                return;
            }
            var dir = d.normalized;
            // The vehicle is placed along the line each frame rather than steered through input,
            // and its body's velocity is set to match.
            transform.position = p + dir * step;
            transform.rotation = Quaternion.LookRotation(dir);
            if (rb != null) rb.linearVelocity = dir * speed;
        }
    }
}
