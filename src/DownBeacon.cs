/*
 * Marks revivable remote players with a pulsing beam and a coloured floor disc, and logs what this
 * client shows of them. Tick gathers the ids of players who are down this call, triggers a
 * one-time look rebuild for each fresh human down, and builds or moves a marker per id. It then
 * hides markers whose id went unseen and, at most every five seconds, logs a view report. Markers
 * live in a dictionary keyed by player id until Hide or Clear destroys them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WanderNet
{
    // Marks every remote Wanderer who is down and still revivable with a red light column and a ring at their
    // logical spot, so the spot can be found across the map. The marker is its own object, nothing is added to the
    // game's objects, and it goes away as soon as the player is no longer revivable.
    public static class DownBeacon
    {
        /// <summary>
        /// Template material, built once on the first successful Build; every renderer gets its own
        /// copy of it.
        /// </summary>
        static Material mat;
        sealed class Beacon { public GameObject root; public Renderer beam, ring; }
        static readonly Dictionary<byte, Beacon> beacons = new Dictionary<byte, Beacon>();
        /// <summary>
        /// Ids that were down at the end of the last Tick, so a down counts as fresh only on the
        /// change from not down.
        /// </summary>
        static readonly HashSet<byte> wasDown = new HashSet<byte>();
        static float logT;
        public static int Rebuilds;
        /// <summary>
        /// Bots never count here, though Tick still gives revivable bots a marker.
        /// </summary>
        public static bool IsDownNow(byte id) => Session.Players.TryGetValue(id, out var p) && !p.bot && Revive.Revivable(p);

        public static void Tick()
        {
            // When this is false, seen stays empty, so the cleanup below hides every marker.
            bool ingame = Sync.Scene == "MAIN SCENE" && Il2Cpp.GM.gm != null && Il2Cpp.GM.gm.gameplayRoundStarted;
            float now = Time.unscaledTime;
            var seen = new List<byte>();
            if (ingame)
                foreach (var p in Session.Players.Values)
                    if (p.hasState && now - p.lastRecv < 15f && p.scene == "MAIN SCENE" && p.inRound && Revive.Revivable(p))
                    {
                        seen.Add(p.id);
                        // HashSet.Add returns false when the id is already present, so the rebuild
                        // runs once per down period and never for bots.
                        if (!p.bot && wasDown.Add(p.id))
                        {
                            // On a fresh down, rebuild their look once.
                            Ghosts.Destroy(p);
                            Ghosts.Retry(p.id);
                            Rebuilds++;
                            Session.L($"{p.name} is down - showing their castle and a revive marker at {p.targetPos}");
                        }
                        Show(p, now);
                    }

            // Copies the keys because Hide removes entries while the loop runs.
            foreach (var id in new List<byte>(beacons.Keys))
                if (!seen.Contains(id)) Hide(id);
            // Dropping players who got up means a later down is treated as fresh again.
            wasDown.RemoveWhere(id => !seen.Contains(id));

            // For example, a log at now = 12.3 sets the next one for 17.3 or later.
            if (seen.Count > 0 && now >= logT) { logT = now + 5f; LogState(seen); }
        }

        static void Show(RemotePlayer p, float now)
        {
            // Unity's == null is also true for a destroyed object, so a marker destroyed elsewhere
            // is rebuilt here.
            if (!beacons.TryGetValue(p.id, out var b) || b.root == null)
            {
                b = Build();
                // If Build fails, no marker is shown this call; the next Tick tries again.
                if (b == null) return;
                beacons[p.id] = b;
            }
            if (!b.root.activeSelf) b.root.SetActive(true);
            // Their logical spot.
            b.root.transform.position = p.targetPos;
            // Beam alpha swings between 0.15 and 0.55 with a period of about 1.57 seconds (2π /
            // 4).
            float pulse = 0.35f + 0.2f * Mathf.Sin(now * 4f);
            var c = Session.ColorOf(p.id);
            try
            {
                b.beam.material.color = new Color(1f, 0.3f, 0.25f, pulse);
                b.ring.material.color = new Color(c.r, c.g, c.b, 0.35f);
            }
            catch { }
        }

        static Beacon Build()
        {
            try
            {
                if (mat == null)
                {
                    var sh = Shader.Find("Sprites/Default");
                    // Without the shader, no marker can be made, and Build returns null.
                    if (sh == null) return null;
                    mat = new Material(sh);
                    // The transparent queue lets the pulsing alpha blend with the scene.
                    mat.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
                }
                var root = new GameObject("WN_DownBeacon");
                // The marker survives scene loads; only Hide or Clear removes it.
                UnityEngine.Object.DontDestroyOnLoad(root);

                // The beam: a tall thin column.
                var beam = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                beam.name = "beam";
                // Removing the collider keeps the marker out of physics and raycasts.
                UnityEngine.Object.Destroy(beam.GetComponent<Collider>());
                beam.transform.SetParent(root.transform, false);
                // The primitive cylinder is 2 units tall, so a y scale of 40 makes it 80 tall, and
                // centring it at 40 puts its base at the root.
                beam.transform.localPosition = new Vector3(0f, 40f, 0f);
                beam.transform.localScale = new Vector3(2.5f, 40f, 2.5f);

                // A wide flat disc on the ground under it, in the person's colour, so which column is whose is clear
                // when two people are down at once.
                var ring = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                ring.name = "ring";
                UnityEngine.Object.Destroy(ring.GetComponent<Collider>());
                ring.transform.SetParent(root.transform, false);
                float r = 24f;
                ring.transform.localPosition = new Vector3(0f, 0.15f, 0f);
                // A diameter of 24 and a thickness of 0.1 leave the disc spanning heights 0.1 to
                // 0.2 above the spot.
                ring.transform.localScale = new Vector3(r, 0.05f, r);

                var b = new Beacon
                {
                    root = root,
                    beam = beam.GetComponent<Renderer>(),
                    ring = ring.GetComponent<Renderer>(),
                };
                // Separate copies let each marker take its own colour without changing the others.
                b.beam.material = new Material(mat);
                b.ring.material = new Material(mat);
                // The marker casts no shadows.
                b.beam.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                b.ring.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                return b;
            }
            catch (Exception e) { Mod.Log.Warning("down marker: " + e.Message); return null; }
        }

        static void Hide(byte id)
        {
            // Materials are not freed along with a GameObject, so the per-renderer copies are
            // destroyed as well; the entry is removed in any case.
            if (beacons.TryGetValue(id, out var b) && b.root != null)
                try { UnityEngine.Object.Destroy(b.beam.sharedMaterial); UnityEngine.Object.Destroy(b.ring.sharedMaterial); UnityEngine.Object.Destroy(b.root); } catch { }
            beacons.Remove(id);
        }

        public static void Clear()
        {
            foreach (var id in new List<byte>(beacons.Keys)) Hide(id);
            // Emptying wasDown makes the next down after a clear count as fresh.
            wasDown.Clear();
        }

        // Logs what this client has of each down player's copy: how many parts are on, how far they spread, their
        // height range and scale, and where the camera is.
        static void LogState(List<byte> ids)
        {
            try
            {
                var cam = Camera.main;
                Vector3 me = Il2Cpp.GM.gm != null && Il2Cpp.GM.gm.vm != null ? Il2Cpp.GM.gm.vm.transform.position : Vector3.zero;
                foreach (var id in ids)
                {
                    if (!Session.Players.TryGetValue(id, out var p) || p.bot) continue;
                    int on = 0, parts = 0;
                    // With no ghost or no renderers, low and high keep their start values and the
                    // height prints as 999.0..-999.0.
                    float spread = 0f, low = 999f, high = -999f;
                    if (p.ghost != null)
                    {
                        // Passing true includes inactive children, so parts counts every renderer
                        // while on counts only those enabled and active.
                        foreach (var r in p.ghost.GetComponentsInChildren<Renderer>(true))
                        {
                            parts++;
                            if (r.enabled && r.gameObject.activeInHierarchy) on++;
                            spread = Mathf.Max(spread, (r.bounds.center - p.ghost.transform.position).magnitude);
                            low = Mathf.Min(low, r.bounds.min.y);
                            high = Mathf.Max(high, r.bounds.max.y);
                        }
                    }
                    // The distance is measured from the camera to the logical spot, not to the
                    // ghost.
                    string cs = cam != null ? $"cam {(cam.orthographic ? "top-down" : "3D")} far={cam.farClipPlane:0} dist={(cam.transform.position - p.targetPos).magnitude:0}" : "no camera";
                    Session.L($"DOWN-VIEW {p.name}: hp={p.hp:0.00} at {p.targetPos} {(me - p.targetPos).magnitude:0} m from me; castle copy {(p.ghost == null ? "MISSING" : p.ghost.activeSelf ? "shown" : "hidden")} at {(p.ghost != null ? p.ghost.transform.position.ToString() : "-")}, parts {on}/{parts} on, spread {spread:0.0} m, height {low:0.0}..{high:0.0}, scale {(p.ghost != null ? p.ghost.transform.lossyScale.x : 0f):0.00}; {cs}; look rebuilds on down {Rebuilds}");
                }
            }
            catch (Exception e) { Mod.Log.Warning("down view log: " + e.Message); }
        }
    }
}
