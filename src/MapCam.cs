/*
 * Drives the overworld vehicle camera in the views chosen with V, and otherwise leaves the camera
 * to the game while drawing a sky-coloured ring or disc that ends the visible map. Tick reads keys
 * and scroll each frame and undoes the take-over when the map is left or no view applies.
 * AfterMapCamera runs after the game has aimed its camera: while inactive it measures the game's
 * view to size the wall and shows the top-down disc; while active it snapshots the game's camera
 * and fog once, then overwrites them every frame. Zones builds a grid of the map's ground tiles
 * that bends the wall ring to where the zones end, and its Version tells the wall when to rebuild
 * its mesh. Restore puts the snapshot back and clears it.
 */
using System.Collections.Generic;
using System.Text;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;
using UnityEngine.InputSystem;
using UI = UnityEngine.UI;
using Unity.AI.Navigation;
using Il2Cpp;
using Object = UnityEngine.Object;

namespace WanderNet;

/// <summary>View modes for the overworld map's vehicle camera: the game's own view, over the shoulder or first person. The game's settings are saved when a view takes over and put back when it hands back.</summary>
public static class MapCam
{
    /// <summary>
    /// V cycles Normal, Shoulder, First and back to Normal.
    /// </summary>
    public enum View { Normal, Shoulder, First }
    public static View Mode = View.Normal;
    /// <summary>
    /// Multiplier on camera distance in the shoulder and orbit views and on the look-down tilt in
    /// first person; held between 0.4 and 3, and set back to 1 by T.
    /// </summary>
    private static float zoom = 1f;
    /// <summary>
    /// Smoothed yaw in degrees, where 0 faces +Z and 90 faces +X.
    /// </summary>
    private static float heading;
    /// <summary>
    /// Angle in degrees added by the orbit view at 8 per second; only T sets it back to 0.
    /// </summary>
    private static float orbit;
    /// <summary>
    /// While false, the next AfterMapCamera snaps the heading to its target instead of easing
    /// towards it.
    /// </summary>
    private static bool headingSet;
    /// <summary>
    /// Cached bounds of the car's visible meshes, refreshed only once boxT has passed.
    /// </summary>
    private static Bounds box;
    private static float boxT;
    /// <summary>
    /// Non-null only while a view has taken over the camera; it holds the game's settings from
    /// before that.
    /// </summary>
    private static Saved saved;

    /// <summary>
    /// Resetting Zones bumps its Version, so the wall is reshaped once the new scene's grid is
    /// built.
    /// </summary>
    public static void OnSceneLoaded() { Restore(); MapCam.TopDown.Hide(); headingSet = false; MapCam.Zones.Reset(); }

    public static void Tick()
    {
        // Off the map the disc is hidden every frame, and the snapshot is put back once.
        if (!OnMap) { if (saved != null) Restore(); MapCam.TopDown.Hide(); return; }
        var kb = Application.isFocused ? Keyboard.current : null;
        if (kb != null)
        {
            if (kb.vKey.wasPressedThisFrame)
            {
                // Each press moves one step along the cycle.
                Mode = Mode == View.Normal ? View.Shoulder : Mode == View.Shoulder ? View.First : View.Normal;
                Mod.Toast(Mode == View.Shoulder ? "Over the shoulder (V)" : Mode == View.First ? "First person (V)" : "Map view (V)", 2f);
                headingSet = false;
                // Going to Normal while Cam.CameraOn is false leaves no active view, so the game's
                // settings come back at once.
                if (!Active) Restore();
            }
            // T only acts while a view is active, and the next frame snaps the heading again.
            if (kb.tKey.wasPressedThisFrame && Active) { zoom = 1f; orbit = 0f; headingSet = false; }
        }
        var m = Application.isFocused ? Mouse.current : null;
        if (m != null && Active)
        {
            float scroll = m.scroll.ReadValue().y;
            // Each scroll counts as at least one step. A scroll of +120 gives 0.9^1, so the camera
            // comes 10% closer; -240 gives 0.9^-2, about 1.23 times further out.
            if (Mathf.Abs(scroll) > 0.01f) zoom = Mathf.Clamp(zoom * Mathf.Pow(0.9f, Mathf.Sign(scroll) * Mathf.Max(1f, Mathf.Abs(scroll) / 120f)), 0.4f, 3f);
        }
        // Also covers Active turning false without a key press, such as Cam.CameraOn going off.
        if (!Active && saved != null) Restore();
    }

    private static bool OnMap => Sync.Scene == "Overworld";
    /// <summary>
    /// With Cam.CameraOn set, Normal mode also counts as active and takes the orbit branch in
    /// AfterMapCamera.
    /// </summary>
    private static bool Active => OnMap && (Mode != View.Normal || Cam.CameraOn);
    private static readonly Color Sky = new Color(0.62f, 0.78f, 0.9f);

    /// <summary>Puts the camera and fog settings back the way the game had them.</summary>
    public static void Restore()
    {
        // With no snapshot this returns at once, so later calls after the first do nothing.
        if (saved == null) return;
        try
        {
            var cam = saved.cam;
            // If the camera's native object is gone, only the fog settings are put back.
            if (cam != null && !cam.WasCollected)
            {
                cam.orthographic = saved.ortho;
                cam.nearClipPlane = saved.near;
                cam.farClipPlane = saved.far;
                cam.fieldOfView = saved.fov;
                cam.clearFlags = saved.clear;
                cam.backgroundColor = saved.bg;
                cam.transform.position = saved.pos;
                cam.transform.rotation = saved.rot;
            }
            RenderSettings.fog = saved.fog;
            RenderSettings.fogColor = saved.fogColor;
            RenderSettings.fogMode = saved.fogMode;
            RenderSettings.fogStartDistance = saved.fogStart;
            RenderSettings.fogEndDistance = saved.fogEnd;
        }
        catch { }
        // Cleared even if putting the settings back threw, so the next take-over takes a fresh
        // snapshot.
        saved = null;
        MapCam.Wall.Hide();
    }

    /// <summary>Just after the game has aimed the map camera: take it over for the chosen view, or leave it to the game and only measure it and show the top-down circle.</summary>
    public static void AfterMapCamera(OverworldVehicleController ctl)
    {
        // Without a controller, any take-over is undone.
        if (ctl == null) { if (saved != null) Restore(); return; }
        var cam = ctl.overWorldCam != null ? ctl.overWorldCam : Camera.main;
        if (!Active)
        {
            if (saved != null) Restore();
            // Measured from the game's own rotation and projection, so the wall radius follows the
            // game's view. The disc is centred on the car's visual where one exists.
            if (cam != null) { MapCam.Wall.Measure(ctl, cam.transform.rotation, cam.orthographic, cam.fieldOfView); var v = Sync.OverworldVisual(); MapCam.TopDown.Show(cam, v != null ? v.position : ctl.transform.position, Sky); }
            return;
        }
        if (cam == null) return;
        MapCam.TopDown.Hide();

        // Snapshot only when none exists or the camera changed; Pointer compares the native
        // objects. Taking it on later frames would capture the values this method has just
        // written.
        if (saved == null || saved.cam == null || saved.cam.Pointer != cam.Pointer)
        {
            saved = new Saved { cam = cam, pos = cam.transform.position, rot = cam.transform.rotation, ortho = cam.orthographic, near = cam.nearClipPlane, far = cam.farClipPlane, fov = cam.fieldOfView, clear = cam.clearFlags, bg = cam.backgroundColor, fog = RenderSettings.fog, fogColor = RenderSettings.fogColor, fogMode = RenderSettings.fogMode, fogStart = RenderSettings.fogStartDistance, fogEnd = RenderSettings.fogEndDistance };
            // Uses the snapshot's rotation, which is the game's aim and not the view set here.
            MapCam.Wall.Measure(ctl, saved.rot, saved.ortho, saved.fov);
        }

        var car = Sync.OverworldVisual();
        if (car == null) car = ctl.transform;
        // At most once per second: the union of the enabled mesh bounds, or a 1 m box at the car
        // if there are none.
        if (Time.unscaledTime > boxT) { boxT = Time.unscaledTime + 1f; bool have = false; Bounds b = new Bounds(car.position, Vector3.one); foreach (var r in car.GetComponentsInChildren<MeshRenderer>(false)) if (r.enabled) { if (!have) { b = r.bounds; have = true; } else b.Encapsulate(r.bounds); } box = b; }
        // A car 3 m tall gives h = 3; ground is the underside of the bounds.
        float h = Mathf.Clamp(box.size.y, 1f, 40f), ground = box.min.y;
        // The direction of travel from the rigidbody while it moves, else the car's own forward; the heading follows it smoothly.
        Vector3 vel = Vector3.zero;
        // Only horizontal speeds over about 0.71 m/s count (squared 0.5); reading errors are
        // ignored.
        try { if (ctl.rb != null) { var raw = ctl.rb.linearVelocity; raw.y = 0; if (raw.sqrMagnitude > 0.5f) vel = raw; } } catch { }
        if (vel == Vector3.zero) { vel = car.forward; vel.y = 0f; }
        // A forward that points straight up or down gives no yaw, so the heading is kept.
        float targetHeading = vel.sqrMagnitude > 1e-4f ? Mathf.Atan2(vel.x, vel.z) * Mathf.Rad2Deg : heading;
        if (!headingSet) { heading = targetHeading; headingSet = true; }
        // Frame-rate independent easing that closes 1 - e^-3, about 95%, of the gap each second.
        // At 60 fps that is about 4.9% per frame.
        heading = Mathf.LerpAngle(heading, targetHeading, 1f - Mathf.Exp(-3f * Time.unscaledDeltaTime));

        // These are written every frame; the snapshot holds the game's values for Restore.
        cam.orthographic = false;
        cam.nearClipPlane = 0.05f;
        cam.clearFlags = CameraClearFlags.SolidColor;
        cam.backgroundColor = Sky;
        RenderSettings.fog = false;

        Quaternion frame = Quaternion.Euler(0, heading, 0);
        Vector3 f = frame * Vector3.forward;
        // The point on the ground under the car; all views are placed from it.
        Vector3 tower = new Vector3(car.position.x, ground, car.position.z);
        Vector3 pos, look;
        if (Mode == View.First)
        {
            cam.fieldOfView = CamSettings.Vertical(cam);
            // With h = 3 the eye is 3.06 m up and 0.15 m ahead.
            Vector3 eye = tower + Vector3.up * (h * 1.02f) + f * (h * 0.05f);
            pos = eye;
            // Zoom here changes pitch, not distance: with h = 3 and zoom 1 the gaze drops 1.05 m
            // over 20 m.
            look = eye + f * 20f - Vector3.up * (h * 0.35f) * zoom;
        }
        else if (Mode == View.Shoulder)
        {
            cam.fieldOfView = 60f;
            // With h = 3 and zoom 1 the camera is 6.6 m behind and 4.8 m up, looking at a point
            // 7.5 m ahead and 1.5 m up.
            pos = tower - f * (h * 2.2f * zoom) + Vector3.up * (h * 1.6f * zoom);
            look = tower + f * (h * 2.5f) + Vector3.up * (h * 0.5f);
        }
        else
        {
            // Circles slowly round the car, a little above it.
            cam.fieldOfView = 50f;
            orbit += 8f * Time.unscaledDeltaTime;
            // Starts 160 degrees round from the heading, near behind the car. The -10 pitch lifts
            // the outward vector above the horizon, so the camera looks down at the car.
            Vector3 outward = Quaternion.Euler(-10f, heading + 160f + orbit, 0) * Vector3.forward;
            Vector3 at = tower + Vector3.up * (h * 0.5f);
            pos = at + outward * (h * 4f * zoom);
            look = at;
        }
        // Keeps the camera at least 0.3 m above the underside of the car.
        if (pos.y < ground + 0.3f) pos.y = ground + 0.3f;
        cam.transform.position = pos;
        cam.transform.rotation = Quaternion.LookRotation(look - pos, Vector3.up);

        // The far plane reaches just past the wall ring, counting the camera's own distance and height.
        float R = MapCam.Wall.Radius / 0.5f * (Mode == View.First ? FirstPersonBonus : ThirdPersonBonus);
        float camDist = new Vector2(pos.x - tower.x, pos.z - tower.z).magnitude;
        // With R = 156, camDist 6.6 and height 4.8 the far plane is 172.4.
        cam.farClipPlane = R + camDist + Mathf.Max(0, pos.y - ground) + 5f;
        // Ticked before the wall so a grid finished this frame bumps Version and reshapes the ring
        // in the same Show.
        MapCam.Zones.Tick();
        MapCam.Wall.Show(tower, R, Sky, pos.y - ground, camDist);
    }

    /// <summary>How much further the wall ring stands out in the third-person views.</summary>
    public const float ThirdPersonBonus = 1.3f;

    /// <summary>How much further the wall ring stands out in first person.</summary>
    public const float FirstPersonBonus = 1.8f;

    /// <summary>
    /// Snapshot of the game's camera and fog settings, taken by AfterMapCamera and used by Restore.
    /// </summary>
    private class Saved
    {
        public Camera cam;
        public Vector3 pos;
        public Quaternion rot;
        public bool ortho;
        public float near;
        public float far;
        public float fov;
        public CameraClearFlags clear;
        public Color bg;
        public bool fog;
        public Color fogColor;
        public FogMode fogMode;
        public float fogStart;
        public float fogEnd;
    }

    public static class Wall
    {
        /// <summary>
        /// Ten nested bands, each split into 180 steps of 2 degrees.
        /// </summary>
        private const int Layers = 10, Segs = 180;
        /// <summary>
        /// Appears only in the measure log, as the share of the radius where fading starts.
        /// </summary>
        private const float FadeFrom = 0.5f;
        /// <summary>
        /// Keeps 60 until a measurement over 5 m replaces it.
        /// </summary>
        public static float Radius = 60f;

        private static GameObject go;
        private static Mesh mesh;
        /// <summary>
        /// The parameters the current mesh was built with; -1 forces a rebuild.
        /// </summary>
        private static float meshR = -1f, meshMin = -1f;
        private static Vector3 meshAt;
        private static int meshZones = -1;
        private static string logged = "";
        /// <summary>
        /// Outer radius for each step; the extra last entry repeats the first to close the ring.
        /// </summary>
        private static readonly float[] edge = new float[Segs + 1];

        /// <summary>Works out how far from the car the game's own map view reaches, from where the two side edges of the view meet the ground, and sets the wall's radius from it. Logged when it changes.</summary>
        public static void Measure(OverworldVehicleController ctl, Quaternion rot, bool ortho, float fov)
        {
            try
            {
                // The largest orthographic size plus any positive boost bonus.
                float viewSize = Mathf.Max(ctl.normalOrthoSize, ctl.zoomedOrthoSize) + Mathf.Max(0, ctl.boostCameraSizeBonus);
                // Offsets shorter than 1 are replaced by a point 50 units behind along the view's
                // rotation.
                Vector3 off = ctl.cameraOffset; if (off.sqrMagnitude < 1f) off = rot * Vector3.back * 50f;
                Vector3 fwd = rot * Vector3.forward, right = rot * Vector3.right, up = rot * Vector3.up;
                // The car's position against the camera, along the view's up and forward.
                float height = Vector3.Dot(-off, up), depth = Vector3.Dot(-off, fwd);
                float cross = 0;
                // One ray along each side edge of the view, left and then right.
                for (int s = 0; s < 2; s++)
                {
                    float dir = s == 0 ? -1f : 1f;
                    Vector3 origin, rayDir;
                    if (ortho)
                    {
                        // Orthographic rays run parallel to forward from the side edge, taking
                        // half the width as the size times 16/9.
                        origin = off + right * (dir * viewSize * 1.7777778f) + up * height;
                        rayDir = fwd;
                    }
                    else
                    {
                        float spread = Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad);
                        origin = off;
                        // Perspective rays pass through the side edge at the car's level in view,
                        // with the horizontal spread taken as the vertical one times 16/9.
                        rayDir = (fwd + right * (dir * spread * 1.7777778f) + up * (depth > 0.1f ? height / depth : 0)).normalized;
                    }
                    // Where the ray meets the ground plane, given as horizontal distance from the
                    // car. With origin y = 50 and ray y = -0.5 the hit is 100 units along the ray.
                    // Rays not pointing down by more than 0.02 count as 2000.
                    float reach = rayDir.y < -0.02f ? new Vector2(origin.x + rayDir.x * (-origin.y / rayDir.y), origin.z + rayDir.z * (-origin.y / rayDir.y)).magnitude : 2000f;
                    cross += reach * 0.5f;
                }
                // The radius is the average of the two reaches, capped at 2000, and tiny results
                // are ignored.
                if (cross > 5f) Radius = Mathf.Min(cross, 2000f);
                // Logged only when the rounded size or radius text changes.
                string line = $"{viewSize:0.#}/{Radius:0}"; if (line != logged) { logged = line; Mod.Log.Msg($"Map view wall: top-down view size {viewSize:0.#} (normal {ctl.normalOrthoSize:0.#}, zoomed {ctl.zoomedOrthoSize:0.#}, boost +{ctl.boostCameraSizeBonus:0.#}), ortho={ortho}, offset {off} -> wall at {Radius:0} m, fading from {Radius * FadeFrom:0} m"); }
            }
            catch (System.Exception e) { Mod.Log.Warning("map wall measure: " + e.Message); }
        }

        public static void Show(Vector3 at, float R, Color c, float camHeight, float camDist)
        {
            if (go == null || go.WasCollected) Build(c);
            if (go == null) return;
            // The ring never comes closer than 12 m past the camera's horizontal distance, and
            // never past R.
            float innerR = Mathf.Min(R, camDist + 12f);
            // Rebuilt only past these thresholds or when the zone grid changes. Between rebuilds
            // the ring is moved with the car as a whole.
            if (Mathf.Abs(meshR - R) > 0.5f || Mathf.Abs(meshMin - innerR) > 1f || (at - meshAt).sqrMagnitude > 4f || meshZones != MapCam.Zones.Version) Shape(at, R, innerR);
            go.transform.position = at;
            // The mesh spans -0.25 to 1 in y, so this scale sets the height. A camera height of
            // 4.8 gives 17.2, which is raised to the minimum of 20.
            go.transform.localScale = new Vector3(1f, Mathf.Clamp(camHeight * 1.5f + 10f, 20f, R), 1f);
            if (!go.activeSelf) go.SetActive(true);
        }

        public static void Hide() { try { if (go != null && !go.WasCollected && go.activeSelf) go.SetActive(false); } catch { } }

        private static void Build(Color c)
        {
            try
            {
                var shader = Shader.Find("Sprites/Default");
                if (shader == null) { Mod.Log.Warning("map wall: no Sprites/Default shader"); return; }
                // Queue 2990 draws just before the standard transparent queue at 3000, and the
                // vertex alphas give the fade.
                var mat = new Material(shader) { color = c, renderQueue = 2990 };
                go = new GameObject("WN_MapViewWall");
                // Kept across scene loads; it is hidden again through Restore.
                Object.DontDestroyOnLoad(go);
                mesh = new Mesh { name = "WN_MapViewWall" };
                var mf = go.AddComponent<MeshFilter>(); mf.sharedMesh = mesh;
                var mr = go.AddComponent<MeshRenderer>(); mr.sharedMaterial = mat; mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; mr.receiveShadows = false;
                // Makes the next Show build the mesh.
                meshR = -1f;
            }
            catch (System.Exception e) { Mod.Log.Warning("map wall: " + e.Message); go = null; }
        }

        /// <summary>Builds the ring as nested layers of upright bands, each fainter than the last, drawn inward from the edge.</summary>
        private static void Shape(Vector3 at, float R, float minR)
        {
            meshR = R; meshMin = minR; meshAt = at; meshZones = MapCam.Zones.Version;
            float fadeDepth = R * 0.5f;
            for (int i = 0; i <= Segs; i++)
            {
                if (i == Segs) { edge[i] = edge[0]; break; }
                float a = i * Mathf.PI * 2f / Segs;
                // Direction (sin a, 0, cos a) uses the same yaw convention as the heading.
                edge[i] = Mathf.Max(minR, MapCam.Zones.Reach(at, new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)), R));
            }
            float bottom = -0.25f, top = 1f;
            int ringSize = (Segs + 1) * 2;
            var verts = new Vector3[Layers * ringSize];
            var cols = new Color[verts.Length];
            int[] tris = new int[Layers * Segs * 6];
            int ti = 0;
            for (int k = 0; k < Layers; k++)
            {
                // The inset for layer k runs from 0.9 of the fade depth at k = 0 to 0 at k = 9, so
                // the last layer sits on the edge.
                float d = fadeDepth * (1f - (k + 1) / (float)Layers);
                float alpha = NetKit.Unity.ViewWall.ShellAlpha(k + 1, Layers);
                for (int i = 0; i <= Segs; i++)
                {
                    float a = i * Mathf.PI * 2f / Segs;
                    // Inset is capped at half the edge. With R = 156 the fade depth is 78, so at
                    // edge 156 layer 0 lies at 156 - 70.2 = 85.8. Never below minR or 1.
                    float radius = Mathf.Max(Mathf.Max(1f, minR), edge[i] - Mathf.Min(fadeDepth, edge[i] * 0.5f) * (d / Mathf.Max(0.001f, fadeDepth)));
                    float dx = Mathf.Sin(a) * radius, dz = Mathf.Cos(a) * radius;
                    // Each ring has two slots per step (bottom and top), Segs + 1 steps. Index
                    // v + 3 is only used while i < Segs, so it stays inside the layer.
                    int v = k * ringSize + i * 2;
                    verts[v] = new Vector3(dx, bottom, dz); verts[v + 1] = new Vector3(dx, top, dz);
                    cols[v] = cols[v + 1] = new Color(1f, 1f, 1f, alpha);
                    // Two triangles make the quad between this step and the next.
                    if (i < Segs) { tris[ti++] = v; tris[ti++] = v + 1; tris[ti++] = v + 2; tris[ti++] = v + 1; tris[ti++] = v + 3; tris[ti++] = v + 2; }
                }
            }
            mesh.Clear();
            mesh.vertices = verts; mesh.colors = cols; mesh.triangles = tris;
            // Set by hand with a 10% margin, in the mesh's own unscaled space.
            mesh.bounds = new Bounds(new Vector3(0, top * 0.4f, 0), new Vector3(R * 2.2f, top + 0.5f, R * 2.2f));
        }
    }

    /// <summary>While the game's own orthographic map view is showing, a flat sky-coloured disc with a faded inner edge, laid over the ground round the car so the view ends in a circle.</summary>
    public static class TopDown
    {
        /// <summary>
        /// The disc sits this far above the ground point, moved back along the view ray so it stays
        /// centred on screen.
        /// </summary>
        private const float Height = 60f;
        private static GameObject go;
        private static float logged;

        public static void Show(Camera cam, Vector3 tower, Color c)
        {
            try
            {
                // Only the game's orthographic view that points downward gets a disc.
                if (!cam.orthographic) { Hide(); return; }
                var t = cam.transform;
                Vector3 fwd = t.forward, up = t.up;
                if (fwd.y > -0.05f) { Hide(); return; }
                float halfWidth = cam.orthographicSize * cam.aspect;
                float along = Vector3.Dot(tower - t.position, up);
                Vector3 start = t.position + up * along;
                // The point at the car's height on the view's centre column, found by moving along
                // forward to the car's y.
                Vector3 centre = start + fwd * ((tower.y - start.y) / fwd.y);
                // Unit radii 0.5 to 1 scaled by the full view width fade from the side edges
                // outward. Ortho size 30 at 16:9 gives a fade from 53.3 to 106.7 m.
                float size = halfWidth / 0.5f;
                if (size < 5f || size > 3000f) { Hide(); return; }
                if (go == null || go.WasCollected) Build(c);
                if (go == null) return;
                // Moving back along forward by 60 / -fwd.y raises the disc exactly 60 units.
                go.transform.position = centre - fwd * (Height / -fwd.y);
                go.transform.localScale = new Vector3(size, 1f, size);
                if (!go.activeSelf) go.SetActive(true);
                if (Mathf.Abs(size - logged) > 2f)
                {
                    logged = size;
                    if (Mod.TestLog) Mod.Log.Msg($"MAPWALL top-down circle {size:0} m");
                }
            }
            catch (System.Exception e) { Mod.Log.Warning("map top-down circle: " + e.Message); Hide(); }
        }

        public static void Hide() { try { if (go != null && !go.WasCollected && go.activeSelf) go.SetActive(false); } catch { } }

        private static void Build(Color c)
        {
            var shader = Shader.Find("Sprites/Default");
            if (shader == null) return;
            // Queue 2995 draws after the wall's 2990.
            var mat = new Material(shader) { color = c, renderQueue = 2995 };
            go = new GameObject("WN_MapTopDownCircle");
            Object.DontDestroyOnLoad(go);
            var disc = new Mesh { name = "WN_MapTopDownCircle" };
            const int steps = 8, segs = 180, ring = segs + 1;
            var radii = new float[steps + 2];
            var alphas = new float[steps + 2];
            for (int s = 0; s <= steps; s++)
            {
                float u = (float)s / steps;
                radii[s] = 0.5f + 0.5f * u;
                // Eight fade rings between unit radii 0.5 and 1.
                alphas[s] = NetKit.Unity.ViewWall.Curve(u);
            }
            // The outer ring at 40 is fully opaque and covers everything past the fade.
            radii[steps + 1] = 40f;
            alphas[steps + 1] = 1f;
            int rings = radii.Length;
            var verts = new Vector3[rings * ring];
            var cols = new Color[verts.Length];
            var tris = new int[(rings - 1) * segs * 6];
            int ti = 0;
            for (int r = 0; r < rings; r++)
                for (int i = 0; i <= segs; i++)
                {
                    float a = i * Mathf.PI * 2f / segs;
                    verts[r * ring + i] = new Vector3(Mathf.Sin(a) * radii[r], 0f, Mathf.Cos(a) * radii[r]);
                    cols[r * ring + i] = new Color(1f, 1f, 1f, alphas[r]);
                }
            for (int r = 0; r < rings - 1; r++)
                for (int i = 0; i < segs; i++)
                {
                    int v = r * ring + i, w = v + ring;
                    tris[ti++] = v; tris[ti++] = w; tris[ti++] = v + 1;
                    tris[ti++] = v + 1; tris[ti++] = w; tris[ti++] = w + 1;
                }
            disc.vertices = verts; disc.colors = cols; disc.triangles = tris;
            // Sized to the outer ring of radius 40.
            disc.bounds = new Bounds(Vector3.zero, new Vector3(80f, 1f, 80f));
            go.AddComponent<MeshFilter>().sharedMesh = disc;
            var mr = go.AddComponent<MeshRenderer>(); mr.sharedMaterial = mat; mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; mr.receiveShadows = false;
        }
    }

    /// <summary>Where the map's zones lie, read once per scene from a picture of its ground tiles taken straight from above.</summary>
    public static class Zones
    {
        /// <summary>
        /// Each grid cell covers 2 × 2 m.
        /// </summary>
        private const float Cell = 2f;
        /// <summary>
        /// Bumped on reset and when a grid is ready; the wall compares it to decide whether to
        /// rebuild.
        /// </summary>
        public static int Version;
        private static bool ready;
        private static Bounds area;
        private static int nx, nz;
        private static bool[] mask;
        /// <summary>
        /// Time of the next try; at most five tries, two seconds apart.
        /// </summary>
        private static float findT;
        private static int tries;

        public static void Reset() { mask = null; ready = false; tries = 0; findT = 0; Version++; }

        public static void Tick()
        {
            if (ready || tries >= 5 || Time.unscaledTime < findT) return;
            findT = Time.unscaledTime + 2f; tries++;
            try { Build(); } catch (System.Exception e) { Mod.Log.Warning("map wall zones: " + e.Message); }
        }

        /// <summary>Draws the zone tiles white on black into a texture seen from straight above and reads it back into a grid. The level markers decide whether the picture is read as it is or flipped.</summary>
        private static void Build()
        {
            var tiles = new List<Renderer>();
            foreach (var m in Object.FindObjectsOfType<MeshRenderer>())
            {
                // Tiles are active meshes named starting with Cube whose parent is named Maptest4.
                if (m == null || !m.enabled || !m.gameObject.activeInHierarchy || m.transform.parent == null || m.transform.parent.name != "Maptest4" || !m.gameObject.name.StartsWith("Cube")) continue;
                var b = m.bounds;
                // Skips pieces narrower than 20 or wider than 300 across, and anything over 20
                // tall.
                if (b.size.x > 300 || b.size.z > 300 || b.size.x < 20 || b.size.y > 20) continue;
                if (tiles.Count == 0) area = b; else area.Encapsulate(b);
                tiles.Add(m);
            }
            if (tiles.Count == 0) return;
            // Expand adds to the size, so this leaves an 8 m margin on each side.
            area.Expand(new Vector3(16f, 0f, 16f));
            // A 400 m wide area gives 200 cells.
            nx = Mathf.CeilToInt(area.size.x / Cell);
            nz = Mathf.CeilToInt(area.size.z / Cell);
            var shader = Shader.Find("Sprites/Default");
            if (shader == null) return;
            var mat = new Material(shader) { color = Color.white };
            var rt = new RenderTexture(nx, nz, 16, UnityEngine.RenderTextureFormat.ARGB32);
            rt.Create();
            var cb = new UnityEngine.Rendering.CommandBuffer { name = "WN_ZoneMask" };
            cb.SetRenderTarget(rt);
            cb.ClearRenderTarget(true, true, Color.black);
            float high = area.max.y + 50f;
            var camPos = new Vector3(area.center.x, high, area.center.z);
            // Looking straight down from above the tiles.
            var view = Matrix4x4.TRS(camPos, Quaternion.Euler(90, 0, 0), Vector3.one);
            // Flips z to match Unity's view-space convention of looking down -Z.
            var V = Matrix4x4.Scale(new Vector3(1, 1, -1)) * view.inverse;
            // The projection covers the area exactly, down from 50 above its top.
            var P = Matrix4x4.Ortho(-area.size.x / 2f, area.size.x / 2f, -area.size.z / 2f, area.size.z / 2f, 0.1f, area.size.y + 200f);
            cb.SetViewProjectionMatrices(V, P);
            foreach (var r in tiles)
            {
                var mf = r.GetComponent<MeshFilter>();
                int subs = mf != null && mf.sharedMesh != null ? mf.sharedMesh.subMeshCount : 1;
                // Every submesh is drawn so no part of a tile is missed.
                for (int i = 0; i < subs; i++) cb.DrawRenderer(r, mat, i, 0);
            }
            Graphics.ExecuteCommandBuffer(cb);
            cb.Release();
            // ReadPixels reads from the active render texture, and the previous one is put back
            // afterwards.
            var prev = RenderTexture.active; RenderTexture.active = rt;
            var tex = new Texture2D(nx, nz, TextureFormat.RGBA32, false);
            tex.ReadPixels(new Rect(0, 0, nx, nz), 0, 0);
            tex.Apply();
            RenderTexture.active = prev;
            var px = tex.GetPixels32();
            Object.Destroy(tex); rt.Release(); Object.Destroy(rt); Object.Destroy(mat);
            var body = new bool[nx * nz];
            var flip = new bool[nx * nz];
            int n = 0;
            for (int z = 0; z < nz; z++) for (int x = 0; x < nx; x++)
            {
                // Red over 128 marks a tile cell.
                bool on = px[z * nx + x].r > 128;
                body[z * nx + x] = on;
                // The same picture mirrored in z.
                flip[(nz - 1 - z) * nx + x] = on;
                if (on) n++;
            }
            // Count the level markers that land on zone cells in each reading; the one with more wins.
            int inBody = 0, inFlip = 0;
            foreach (var col in Object.FindObjectsOfType<Collider>())
            {
                // Level markers are trigger colliders under Map Levelpoints.
                if (col == null || !col.isTrigger || col.transform.parent == null || col.transform.parent.name != "Map Levelpoints") continue;
                var c = col.bounds.center;
                int tx = Mathf.FloorToInt((c.x - area.min.x) / Cell), tz = Mathf.FloorToInt((c.z - area.min.z) / Cell);
                if (tx < 0 || tz < 0 || tx >= nx || tz >= nz) continue;
                if (body[tz * nx + tx]) inBody++;
                if (flip[tz * nx + tx]) inFlip++;
            }
            // An empty picture leaves ready false, so a later try runs again within the five.
            if (n == 0) { Mod.Log.Warning("map wall: zone picture came back empty"); return; }
            // A tie keeps the picture as read.
            mask = inFlip > inBody ? flip : body;
            ready = true; Version++;
            Mod.Log.Msg($"Map view wall: {tiles.Count} zone tiles, map {area.size.x:0} x {area.size.z:0} m, {n * Cell * Cell / 1000f:0}k m2 of zones (zone centres inside: {Mathf.Max(inBody, inFlip)}{(inFlip > inBody ? ", flipped" : "")})");
            if (Mod.TestLog)
            {
                // Every sixth cell, top row first.
                for (int z = nz - 1; z >= 0; z -= 6)
                {
                    var row = new StringBuilder();
                    for (int x = 0; x < nx; x += 6) row.Append(mask[z * nx + x] ? '#' : '.');
                    Mod.Log.Msg("MAPWALL " + row);
                }
            }
        }

        private static bool Inside(float x, float z)
        {
            // Until a grid exists, every point counts as inside.
            if (!ready) return true;
            int gx = Mathf.FloorToInt((x - area.min.x) / Cell), gz = Mathf.FloorToInt((z - area.min.z) / Cell);
            // Points off the grid are outside.
            if (gx < 0 || gz < 0 || gx >= nx || gz >= nz) return false;
            return mask[gz * nx + gx];
        }

        /// <summary>How far from a point the zones reach in a direction, stepping out until they end; gaps of up to ten metres are stepped over.</summary>
        public static float Reach(Vector3 from, Vector3 dir, float max)
        {
            if (!ready) return max;
            // Steps out from 8 m in 2 m steps.
            for (float d = 8f; d < max; d += 2f)
            {
                if (Inside(from.x + dir.x * d, from.z + dir.z * d)) continue;
                bool found = false;
                // Looks 2 to 10 m further for zone to step over a gap.
                for (float skip = 2f; skip <= 10f; skip += 2f)
                {
                    if (Inside(from.x + dir.x * (d + skip), from.z + dir.z * (d + skip))) { found = true; d += skip; break; }
                }
                // With zone up to 50 m and nothing from 52 to 60, the result is 54.
                if (!found) return Mathf.Min(max, d + 4f);
            }
            return max;
        }
    }
}
