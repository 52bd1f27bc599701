using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using Unity.AI.Navigation;
using Il2Cpp;

namespace WanderNet
{
    // Bigger survival arenas: we take the game's normal random map and stretch it out.
    // The generator scatters special spots ("spawners") around the map while it's being built; we
    // push the originals out over the new bigger map and spread copies of each across it. The ground
    // planes, fog and edge walls are scaled to match. This happens while the map is still being
    // generated, so the game's own code places its content over the big map.
    public static class BigMap
    {
        public static bool Applied;
        public static int Added;
        public static int Grounds;
        public static int Walls;
        static float genT0; static bool genLogged;

        // Resets the per-scene state and starts timing the map build.
        public static void OnSceneLoaded()
        {
            queuedGo = false;
            Applied = false;
            Added = 0; Grounds = 0;
            genT0 = Time.realtimeSinceStartup;
            genLogged = false;
        }

        static MapGenerator mg;

        public static void WatchGeneration()
        {
            // Reports once per scene, only in the main scene, after the generator has been found
            // and has stopped running.
            if (genLogged || Sync.Scene != "MAIN SCENE")
                return;
            if (mg == null || mg.WasCollected)
            {
                mg = UnityEngine.Object.FindObjectOfType<MapGenerator>();
                if (mg == null)
                    return;
            }
            if (mg.generationRunning)
                return;
            genLogged = true;
            Session.L($"Map generated in {Time.realtimeSinceStartup - genT0:0.0} s (big={Applied}, navmesh ok={mg.navMeshBuildSucceeded})");
        }

        public static float Scale
        {
            get { return Mathf.Sqrt(Area); }
        }

        public static bool Enabled
        {
            get { return Area > 1.01f; }
        }

        // Only in survival mode.
        static bool Wanted
        {
            get { return Enabled && GameModes.IsEndless; }
        }

        static void Spread()
        {
            var spawners = MapGenerator.spawners;
            if (spawners == null)
                return;

            var all = new List<PrefabSpawner>();
            for (int i = 0; i < spawners.Count; i++)
            {
                var s = spawners[i];
                if (s != null && !s.WasCollected)
                    all.Add(s);
            }
            if (all.Count == 0)
                return;

            // How far apart the scattered spots are - the median distance to each one's neighbour - so
            // the grid copies land between them instead of on top of the originals.
            var gaps = new List<float>();
            foreach (var a in all)
            {
                float best = float.MaxValue;
                var pa = a.transform.position;
                foreach (var b in all)
                {
                    if (a == b) continue;
                    var d = b.transform.position - pa;
                    d.y = 0;
                    float dd = d.magnitude;
                    // Neighbours within 1 m are ignored so stacked or duplicate spots don't pull
                    // the gap to zero.
                    if (dd > 1f && dd < best)
                        best = dd;
                }
                if (best < float.MaxValue)
                    gaps.Add(best);
            }
            gaps.Sort();
            // The median of the nearest-neighbour gaps; with no neighbour pairs at all (a single
            // spot, or all within 1 m) it falls back to 60 m, and the clamp keeps it within 20 to
            // 200 m.
            float gap = gaps.Count > 0 ? gaps[gaps.Count / 2] : 60f;
            gap = Mathf.Clamp(gap, 20f, 200f);

            float baseHalf = 500f * Scale;
            float limit = baseHalf * 0.97f;  // copies beyond this are not made
            // Grid size and spacing grow with the scale; one copy per extra map area.
            int n = Mathf.CeilToInt(Scale - 0.01f);
            float step = gap * Scale / n;
            // One copy per extra unit of area: Area 4 makes 3 copies of each spot, Area 1.5 rounds
            // to 2 and makes 1.
            int copies = Mathf.Max(0, Mathf.RoundToInt(Area) - 1);

            // Grid offsets, the origin cell left out.
            var grid = new List<Vector3>();
            for (int ix = 0; ix < n; ix++)
                for (int iz = 0; iz < n; iz++)
                {
                    if (ix == 0 && iz == 0)
                        continue;
                    grid.Add(new Vector3(ix * step, 0, iz * step));
                }
            // The offsets used for the copies, spread over the grid in a fixed order.
            var picks = new List<Vector3>();
            for (int i = 0; i < copies && grid.Count > 0; i++)
                picks.Add(grid[Mathf.Min(grid.Count - 1, i * grid.Count / copies)]);

            // Move every original out to its scaled anchor, then drop a copy on each offset, turned
            // by the anchor's direction from the centre, that's still inside the edge.
            foreach (var s in all)
            {
                var t = s.transform;
                var p0 = t.position;
                var anchor = new Vector3(p0.x * Scale, p0.y, p0.z * Scale);
                t.position = anchor;

                foreach (var off in picks)
                {
                    var flat = new Vector3(anchor.x, 0, anchor.z);
                    // The offset grid is rotated to face the anchor's direction from the centre,
                    // so copies of spots on opposite sides fan out away from each other; spots
                    // within 1 m of the centre keep the unrotated grid.
                    float deg = flat.sqrMagnitude > 1f ? Mathf.Atan2(flat.x, flat.z) * Mathf.Rad2Deg : 0f;
                    var p = anchor + Quaternion.Euler(0, deg, 0) * off;
                    if (new Vector2(p.x, p.z).magnitude > limit)
                        continue;
                    var go = UnityEngine.Object.Instantiate(s.gameObject, p, t.rotation, t.parent);
                    var psp = go.GetComponent<PrefabSpawner>();
                    // A copy without a PrefabSpawner, or one already in the list, is not counted
                    // or registered with the generator.
                    if (psp != null && !spawners.Contains(psp))
                    {
                        spawners.Add(psp);
                        Added++;
                    }
                }
            }

            // The ground planes and fog are scaled to the new map size.
            foreach (var r in UnityEngine.Object.FindObjectsOfType<Renderer>())
            {
                if (r == null) continue;
                string nm = r.gameObject.name;
                if (nm.StartsWith("BaseGround") || nm == "MainFog")
                {
                    // The scale multiplies whatever scale the object has, so running this twice in
                    // one scene would grow the ground twice; Applied guards against that.
                    r.transform.localScale = r.transform.localScale * Scale;
                    Grounds++;
                }
            }
            try
            {
                if (GM.gm != null)
                    GM.gm.mapSize = 500f * Scale;
            }
            catch { }

            // The edge wall is made of corner pieces: move and widen every one out to the new edge.
            Walls = 0;
            try
            {
                foreach (var tr in UnityEngine.Object.FindObjectsOfType<Transform>())
                {
                    if (tr == null || tr.name != "Corner_Boxcollider")
                        continue;
                    var p = tr.position;
                    tr.position = new Vector3(p.x * Scale, p.y, p.z * Scale);
                    var scale = tr.localScale;
                    tr.localScale = new Vector3(scale.x * Scale, scale.y, scale.z * Scale);
                    Walls += tr.GetComponentsInChildren<Collider>(true).Length;
                }
            }
            catch (Exception ex) { Mod.Log.Warning("map walls: " + ex.Message); }

            // Navmesh voxel size: the current size (the override or the agent's own) times VoxelX.
            try
            {
                var mgen = UnityEngine.Object.FindObjectOfType<MapGenerator>();
                var ns = mgen != null ? mgen.navmesh : null;
                if (ns != null)
                {
                    var st = NavMesh.GetSettingsByID(ns.agentTypeID);
                    // An existing override is multiplied too, so the factor always applies to the
                    // size in use.
                    float wasVoxel = ns.overrideVoxelSize ? ns.voxelSize : st.voxelSize;
                    ns.overrideVoxelSize = true;
                    ns.voxelSize = wasVoxel * VoxelX;
                    Session.L($"Survival map: navmesh detail {wasVoxel:0.000} -> {ns.voxelSize:0.000} m");
                }
            }
            catch (Exception ex) { Mod.Log.Warning("navmesh detail: " + ex.Message); }
            Session.L($"Survival map: {Area:0.#}x area ({Scale:0.00}x wide), " +
                      $"{all.Count} chunk spots spread out, {Added} added (gap {gap:0} m), {Grounds} ground planes scaled, {Walls} edge walls moved out, edge {baseHalf:0} m");
        }

        public static float Area = 1f;

        // Factor applied to the navmesh voxel size on a big map.
        public static float VoxelX = 3f;

        public static bool StillBuilding
        {
            get
            {
                try
                {
                    if (mg == null || mg.WasCollected)
                        mg = UnityEngine.Object.FindObjectOfType<MapGenerator>();
                    return mg != null && mg.generationRunning;
                }
                catch { return false; }
            }
        }

        static bool queuedGo, releasing;

        // The run starts automatically once the stretched map has built.
        static void ReleaseGo()
        {
            // Waits until a start was held and the generator has finished; queuedGo is cleared
            // before calling Go so a failure doesn't retry every frame.
            if (!queuedGo || StillBuilding)
                return;
            queuedGo = false;
            var lo = UnityEngine.Object.FindObjectOfType<Loadout>();
            if (lo == null)
                return;
            // Set around the call so the Go prefix lets this start through instead of holding it
            // again.
            releasing = true;
            try { lo.Go(); Session.L("Big map ready - starting the run"); }
            catch (Exception ex) { Mod.Log.Warning("start after map: " + ex.Message); }
            finally { releasing = false; }
        }

        // Called every frame: logs the build time, starts a held run once the map is ready and keeps
        // the game's map size at the enlarged value.
        public static void Tick()
        {
            try { WatchGeneration(); ReleaseGo(); } catch { }
            if (!Applied || !Wanted)
                return;
            try
            {
                var gm = GM.gm;
                // The 1 m slack stops rewriting the value over float noise; any smaller map size
                // set by the game is pushed back up every frame.
                if (gm != null && gm.mapSize < 500f * Scale - 1f)
                    gm.mapSize = 500f * Scale;
            }
            catch { }
        }

        // Spread the spots over the map once, as soon as the generator gathers them, while the map is
        // still being built. Runs once per scene.
        [HarmonyPatch(typeof(MapGenerator), "BuildValidSpawnerSnapshot")]
        static class Patch_Spread
        {
            static void Prefix()
            {
                // Applied is set before Spread runs, so an exception part-way still keeps this
                // from running twice in the scene.
                if (!Wanted || Applied || Sync.Scene != "MAIN SCENE")
                    return;
                Applied = true;
                try { Spread(); }
                catch (Exception ex) { Mod.Log.Warning("big map: " + ex); }
            }
        }

        // Starting is held on the host until the stretched map has built; Tick releases it.
        [HarmonyPatch(typeof(Loadout), "Go")]
        static class Patch_WaitForMap
        {
            static bool Prefix()
            {
                // Only the host is held, and only while a big map was applied and is still
                // building; every other start passes straight through.
                if (releasing || !Applied || !Session.IsHost || !StillBuilding)
                    return true;
                if (!queuedGo)
                {
                    queuedGo = true;
                    Session.L("Start pressed while the big map is still being built - starting as soon as it's ready");
                }
                // The toast repeats on every press while held, the log line only once.
                Mod.Toast("Building the big map... the run starts as soon as it's ready", 3f);
                return false;
            }
        }
    }
}
