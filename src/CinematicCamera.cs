using System;
using System.IO.Compression;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.InputSystem;
using Il2Cpp;

namespace WanderNet
{
    /// <summary>Extra views on top of the game's orthographic follow camera: a free follow camera, an
    /// over-the-shoulder chase and first person, plus a key that hides the HUD. The rig camera's own
    /// settings are saved before the first change and put back when the views are off.</summary>
    public static class Cam
    {
        public static bool CameraOn = false;
        public static bool HudHidden = false;
        private static float elevation = 6f;
        private static float zoom = 1f;
        /// <summary>Over the shoulder (V): a chase camera from behind and above the vehicle.</summary>
        public static bool Shoulder = false;
        private static float lastHeight = 10f;
        private static float fpStart = -1f;
        // The over-the-shoulder position, kept apart from the free camera's so that switching between
        // them and back resumes exactly where each was parked rather than jumping to a new default.
        private static float sZoom = 1f;
        private static float sHeight = 0f;
        private static bool shoulderSet = false;
        private static float yawOffset = 0f;
        private static float heading = 0f;
        private static float heightOff = 0f;
        private static bool headingSet = false;
        private static float probeT = 0f;
        private static bool warnedOld = false;
        /// <summary>Background colour behind the perspective views.</summary>
        private static readonly Color Sky = new Color(0.62f, 0.78f, 0.9f);
        public static bool InRun
        {
            get { return GM.gm != null && GM.gm.vm != null && GM.gm.am != null && Sync.Scene == "MAIN SCENE"; }
        }

        /// <summary>Whether the camera keys are in use right now. They yield while the gate panel is
        /// showing, except in its pick mode.</summary>
        private static bool Usable { get { return InRun && !Down.MyDown
            && (!Gate.PanelVisible || Gate.GateMode == Gate.Mode.Pick); } }

        /// <summary>
        /// A new scene drops every per-scene view: headings re-snap, first person and the chase
        /// end, and the rig camera's settings are put back.
        /// </summary>
        public static void OnSceneLoaded() { headingSet = false; FP.Exit(); FP.On = false; shoulderSet = false; Restore(); StageView.OnSceneLoaded(); }

        public static void Tick()
        {
            var kb = Keyboard.current;
            var mouse = Mouse.current;
            // This check runs once, 20 s after start, presumably so all mods are registered by
            // then.
            if (!warnedOld && Time.unscaledTime > 20f)
            {
                warnedOld = true;
                try
                {
                    foreach (var m in MelonLoader.MelonTypeBase<MelonLoader.MelonMod>.RegisteredMelons)
                        if (m.Info.Name == "Cinematic Wanderburg")
                        {
                            Mod.Toast("Remove Mods\\CinematicWanderburg.dll - its camera is built into this version now", 10f);
                            Mod.Log.Warning("The old Cinematic Wanderburg mod is installed too - remove it.");
                        }
                }
                catch { }
            }
            if (!Application.isFocused) kb = null;
            if (kb != null)
            {
                float dt = Time.unscaledDeltaTime;
                // F9 turns the free camera on and off.
                if (kb.f9Key.wasPressedThisFrame)
                {
                    CameraOn = !CameraOn;
                    // First person still owns the camera when it is on, so the settings are
                    // restored only when neither view remains.
                    if (!CameraOn && !FP.On) Restore();
                    Mod.Toast(CameraOn ? "Cinematic camera on (F9)" : "Cinematic camera off (F9)", 2f);
                }
                if (kb.hKey.wasPressedThisFrame && InRun)
                {
                    HudHidden = !HudHidden;
                    ApplyHud();
                }
                // V walks the views in a row - normal, over the shoulder, first person, and back.
                if (kb.vKey.wasPressedThisFrame && Usable)
                {
                    // Clearing shoulderSet makes the chase snap to the chassis heading on entry
                    // rather than swinging round from an old one.
                    if (!Shoulder && !FP.On) { Shoulder = true; shoulderSet = false; Mod.Toast("Over the shoulder (V)", 2f); }
                    else if (Shoulder) { Shoulder = false; FP.On = true; Mod.Toast("First person (V)", 2f); }
                    else { FP.On = false; FP.Exit(); if (!CameraOn) Restore(); Mod.Toast("Normal view (V)", 2f); }
                }
                if (FP.On)
                {
                    FP.Keys(kb, dt);
                }
                else if (Shoulder)
                {
                    // Only height and zoom - the chase follows the vehicle's heading.
                    float step = Mathf.Max(4f, lastHeight * 0.6f);
                    if (kb.upArrowKey.isPressed) sHeight = Mathf.Min(lastHeight * 3f, sHeight + step * dt);
                    if (kb.downArrowKey.isPressed) sHeight = Mathf.Max(-lastHeight * 0.8f, sHeight - step * dt);
                    // Each press scales by 0.85. The shown percentage is 100/sZoom, so one press
                    // in from 1 reads 118%, and the limits 0.4 to 3 read 250% to 33%.
                    if (kb.leftArrowKey.wasPressedThisFrame) { sZoom = Mathf.Max(0.4f, sZoom * 0.85f); Mod.Toast("Zoom " + Mathf.RoundToInt(100f / sZoom) + "%", 1f); }
                    if (kb.rightArrowKey.wasPressedThisFrame) { sZoom = Mathf.Min(3f, sZoom / 0.85f); Mod.Toast("Zoom " + Mathf.RoundToInt(100f / sZoom) + "%", 1f); }
                }
                else if (CameraOn)
                {
                    // Camera keys: left and right orbit, up and down lift and lower the position,
                    // PageUp and PageDown zoom.
                    if (kb.leftArrowKey.isPressed) yawOffset += 90f * dt;
                    if (kb.rightArrowKey.isPressed) yawOffset -= 90f * dt;
                    float step = Mathf.Max(4f, lastHeight * 0.6f);
                    if (kb.upArrowKey.isPressed) heightOff = Mathf.Min(lastHeight * 3f, heightOff + step * dt);
                    if (kb.downArrowKey.isPressed) heightOff = Mathf.Max(-lastHeight, heightOff - step * dt);
                    // A smaller zoom means a shorter distance, so PageUp moves closer. At 0.6 per
                    // second it takes about 1.2 s from 1 to 0.3.
                    if (kb.pageUpKey.isPressed) zoom = Mathf.Max(0.3f, zoom - 0.6f * dt);
                    if (kb.pageDownKey.isPressed) zoom = Mathf.Min(3f, zoom + 0.6f * dt);
                }
                // T puts every view's offsets back to their starting values. It only works while
                // some view is active.
                if (kb.tKey.wasPressedThisFrame && (CameraOn || FP.On || Shoulder)) { yawOffset = 0f; heightOff = 0f; zoom = 1f; elevation = 6f; FP.Reset(); sHeight = 0f; sZoom = 1f; }
            }
            if (!Application.isFocused) mouse = null;
            if (mouse != null && Shoulder && !FP.On && Usable)
            {
                // Scroll zooms in and out within a band.
                float sw = mouse.scroll.ReadValue().y;
                // Scroll is counted in 120-unit notches, with at least one step per event. An
                // upward 240 gives 0.9^2 = 0.81, which is closer.
                if (Mathf.Abs(sw) > 0.01f) sZoom = Mathf.Clamp(sZoom * Mathf.Pow(0.9f, Mathf.Sign(sw) * Mathf.Max(1, Mathf.Abs(sw) / 120f)), 0.4f, 3f);
            }
            else if (mouse != null && CameraOn && !FP.On && Usable)
            {
                // Scroll zooms in and out - up is closer, down is further.
                float sw = mouse.scroll.ReadValue().y;
                if (Mathf.Abs(sw) > 0.01f)
                    zoom = Mathf.Clamp(zoom * Mathf.Pow(0.9f, Mathf.Sign(sw) * Mathf.Max(1, Mathf.Abs(sw) / 120f)), 0.3f, 3f);
            }
            // The arrows steer the shot while a camera is in use, and drive the vehicle as usual otherwise.
            ArrowAim((CameraOn || FP.On || Shoulder) && Usable);
        }

        private static Il2CppSystem.Action onArrow;
        private static Il2CppSystem.Action onPageUp;
        private static Il2CppSystem.Action onPageDown;
        private static bool arrowsBlocked = false;
        private static UnityEngine.InputSystem.InputAction blockedAim;

        /// <summary>Takes the arrow keys off the vehicle's aim action while a camera is in use, and gives
        /// them back afterwards.</summary>
        private static void ArrowAim(bool block)
        {
            // Nothing to do while the state matches and the blocked action is still the vehicle's own.
            if (block == arrowsBlocked && (!block || (blockedAim != null && GM.gm != null && GM.gm.vm != null
                && blockedAim.Pointer == GM.gm.vm.aim.Pointer)))
                return;
            try
            {
                // Overrides are removed from the old action only if its native object still
                // exists.
                if (blockedAim != null && !blockedAim.WasCollected)
                    blockedAim.RemoveAllBindingOverrides();
                blockedAim = null;
                arrowsBlocked = false;
                if (!block) return;
                var aim = GM.gm.vm.aim;
                if (aim == null) return;
                // Blank every binding whose path names an arrow key.
                for (int i = 0; i < aim.bindings.Count; i++)
                    if (aim.bindings[i].path != null && aim.bindings[i].path.Contains("Arrow"))
                        aim.ApplyBindingOverride(i, "");
                blockedAim = aim;
                arrowsBlocked = true;
            }
            catch (Exception e) { Mod.Log.Warning("arrow aim: " + e.Message); arrowsBlocked = block; }
        }

        private class Saved
        {
            public Transform cam; public Vector3 lp; public Quaternion lr; public bool ortho;
            public float near, far, fov; public CameraClearFlags clear; public Color bg;
            public bool fog; public Color fogColor; public FogMode fogMode; public float fogStart, fogEnd;
        }
        private static Saved saved;

        public static void Restore()
        {
            // With nothing saved, no camera setting was ever changed.
            if (saved == null) return;
            try
            {
                if (saved.cam != null && !saved.cam.WasCollected)
                {
                    saved.cam.localPosition = saved.lp;
                    saved.cam.localRotation = saved.lr;
                    var c = saved.cam.GetComponent<Camera>();
                    if (c != null)
                    {
                        c.orthographic = saved.ortho; c.nearClipPlane = saved.near; c.farClipPlane = saved.far;
                        c.fieldOfView = saved.fov; c.clearFlags = saved.clear; c.backgroundColor = saved.bg;
                    }
                }
                RenderSettings.fog = saved.fog; RenderSettings.fogColor = saved.fogColor; RenderSettings.fogMode = saved.fogMode;
                RenderSettings.fogStartDistance = saved.fogStart; RenderSettings.fogEndDistance = saved.fogEnd;
            }
            catch { }
            // Clearing the snapshot makes the next change take a fresh one from the camera as it
            // is then.
            saved = null;
        }

        private const float FarClip = 720f;
        private static Bounds box;
        private static float boxT;

        public static void AfterRig(CameraRig rig)
        {
            // The test reads as (no view on) || !Usable. Losing Usable also ends first person.
            if (!CameraOn && !FP.On && !Shoulder || !Usable)
            {
                if (!Usable) FP.Exit();
                Restore();
                if (InRun && !Down.MyDown) StageView.Normal(rig.mainCamera != null ? rig.mainCamera : Camera.main);
                else StageView.HideAll();
                return;
            }
            Camera cam = rig.mainCamera != null ? rig.mainCamera : Camera.main;
            if (cam == null) return;
            // This is read before the camera is switched to perspective, while it still holds the
            // game's framed size.
            float liveOrthoSize = cam.orthographicSize;
            var gm = GM.gm; var vs = gm.vm.vs;
            Transform veh = (vs != null && vs.skinHolder != null) ? vs.skinHolder : gm.vm.transform;
            // The snapshot is taken before any change, and taken again if the rig's camera
            // transform is replaced.
            if (saved == null || saved.cam != cam.transform)
            {
                saved = new Saved {
                    cam = cam.transform, lp = cam.transform.localPosition, lr = cam.transform.localRotation,
                    ortho = cam.orthographic, near = cam.nearClipPlane, far = cam.farClipPlane,
                    fov = cam.fieldOfView, clear = cam.clearFlags, bg = cam.backgroundColor,
                    fog = RenderSettings.fog, fogColor = RenderSettings.fogColor, fogMode = RenderSettings.fogMode,
                    fogStart = RenderSettings.fogStartDistance, fogEnd = RenderSettings.fogEndDistance };
                headingSet = false;
            }
            // The game's follow camera is an orthographic rig whose framed size sets the perspective
            // camera's distance; keep that framing so turning the camera on leaves the same amount onscreen.
            float orthoWidth = saved.ortho ? cam.orthographicSize : 22f;
            cam.orthographic = false;
            cam.fieldOfView = 50f;
            cam.nearClipPlane = 0.3f;
            // A fixed far plane with the sky colour behind it, and no fog.
            cam.farClipPlane = FarClip;
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = Sky;
            RenderSettings.fog = false;
            if (FP.On && FP.Place(cam)) { StageView.Wall(cam, true, liveOrthoSize, saved.ortho); return; }
            if (Shoulder) { PlaceShoulder(cam, veh, vs); StageView.Wall(cam, false, liveOrthoSize, saved.ortho); return; }
            // The ortho width sets the distance: tan(half of the 50 degree vertical FOV) is 0.466, so the
            // distance that frames width w is w / (0.466 * 2).
            float distX = orthoWidth / (Mathf.Tan(50f * 0.5f * Mathf.Deg2Rad)) * 0.5f * zoom;
            // The body's bounds are measured once a second rather than every frame.
            if (Time.unscaledTime > boxT)
            {
                boxT = Time.unscaledTime + 1f;
                // With no enabled renderer, the box falls back to a 1-unit cube at the vehicle.
                bool have = false; Bounds bb = new Bounds(veh.position, Vector3.one);
                foreach (var r in (vs != null ? vs.transform : veh).GetComponentsInChildren<MeshRenderer>(false))
                {
                    if (!r.enabled) continue;
                    if (!have) { bb = r.bounds; have = true; } else bb.Encapsulate(r.bounds);
                }
                box = bb;
            }
            // Height is held between 2 and 60, so tiny or huge bodies still give a workable frame.
            float height = Mathf.Clamp(box.size.y, 2f, 60f);
            float groundY = box.min.y;
            Vector3 target = new Vector3(veh.position.x, groundY + height * 0.45f, veh.position.z);
            Vector3 chassisFwd = gm.vm.transform.forward; chassisFwd.y = 0f;
            // A chassis pointing almost straight up or down has no usable flat heading, so the
            // last heading is kept.
            float chassisHeading = chassisFwd.sqrMagnitude > 0.01f ? Mathf.Atan2(chassisFwd.x, chassisFwd.z) * Mathf.Rad2Deg : heading;
            if (!headingSet) { heading = chassisHeading; headingSet = true; }
            // The turn is frame-rate independent. At 60 fps about 4% of the gap closes each frame.
            heading = Mathf.LerpAngle(heading, chassisHeading, 1f - Mathf.Exp(-2.5f * Time.unscaledDeltaTime));
            Vector3 fwdH = Quaternion.Euler(-elevation, heading + yawOffset, 0f) * Vector3.forward;
            Vector3 dest = target + fwdH * distX;
            lastHeight = height;
            // However far the camera is lowered, it stays at least 1.2 units above the body's
            // lowest point.
            dest.y = Mathf.Max(dest.y + heightOff, groundY + 1.2f);
            cam.transform.position = dest;
            cam.transform.rotation = Quaternion.LookRotation(target - dest, Vector3.up);
            StageView.Wall(cam, false, liveOrthoSize, saved.ortho);
        }

        private static float sHeading = 0f;

        /// <summary>A chase from behind and above the body, turning with the chassis; the look goes
        /// ahead of it along the chassis's heading.</summary>
        /// <param name="cam">The camera being placed.</param>
        /// <param name="veh">The body the follow camera frames.</param>
        /// <param name="vs">Its VS component.</param>
        private static void PlaceShoulder(Camera cam, Transform veh, Il2Cpp.VS vs)
        {
            if (Time.unscaledTime > boxT)
            {
                boxT = Time.unscaledTime + 1f;
                bool have = false; Bounds bb = new Bounds(veh.position, Vector3.one);
                foreach (var r in (vs != null ? vs.transform : veh).GetComponentsInChildren<MeshRenderer>(false))
                {
                    if (!r.enabled) continue;
                    if (!have) { bb = r.bounds; have = true; } else bb.Encapsulate(r.bounds);
                }
                box = bb;
            }
            float height = Mathf.Clamp(box.size.y, 2f, 60f);
            lastHeight = height;
            float groundY = box.min.y;
            Vector3 chassisFwd = GM.gm.vm.transform.forward; chassisFwd.y = 0f;
            float chassisHeading = chassisFwd.sqrMagnitude > 0.01f ? Mathf.Atan2(chassisFwd.x, chassisFwd.z) * Mathf.Rad2Deg : sHeading;
            if (!shoulderSet) { sHeading = chassisHeading; shoulderSet = true; }
            // Quicker than the free camera's turn so the chase stays behind the body.
            sHeading = Mathf.LerpAngle(sHeading, chassisHeading, 1f - Mathf.Exp(-5f * Time.unscaledDeltaTime));
            Vector3 fwd = Quaternion.Euler(0f, sHeading, 0f) * Vector3.forward;
            Vector3 right = Quaternion.Euler(0f, sHeading + 90f, 0f) * Vector3.forward;
            Vector3 target = new Vector3(veh.position.x, groundY, veh.position.z);
            // For example, a height of 10 at sZoom 1 puts the camera 16 back, 11.5 up and 1.5 to
            // the right of the ground point.
            Vector3 dest = target - fwd * (height * 1.6f * sZoom) + Vector3.up * (height * 1.15f + sHeight) + right * (height * 0.15f);
            dest.y = Mathf.Max(dest.y, groundY + 1.2f);
            // Looking ahead along the chassis rather than at its middle.
            Vector3 look = target + fwd * (height * 2.2f) + Vector3.up * (height * 0.55f);
            cam.fieldOfView = 60f;
            cam.transform.position = dest;
            cam.transform.rotation = Quaternion.LookRotation(look - dest, Vector3.up);
        }

        private static void ApplyHud()
        {
            foreach (var c in UnityEngine.Object.FindObjectsOfType<UnityEngine.Canvas>())
            {
                // Only root screen-space canvases are toggled. World-space ones in the scene stay
                // visible.
                if (c == null || !c.isRootCanvas || c.renderMode == RenderMode.WorldSpace) continue;
                c.enabled = !HudHidden;
            }
        }
    }

    [HarmonyPatch(typeof(CameraRig), "LateUpdate")]
    internal static class Patch_CinematicCamera
    {
        private static void Postfix(CameraRig __instance)
        {
            // The view runs after the rig has placed the camera each frame, so it overrides that
            // placement. Errors are caught so the rig keeps updating.
            try { Cam.AfterRig(__instance); } catch (Exception e) { Mod.Log.Warning("camera: " + e.Message); }
        }
    }
}
