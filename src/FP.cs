/*
 * Places the camera at a first-person eye point on the player's vehicle and sets the nearby
 * modules to render shadows only. Place re-finds the captain module and its height through
 * Measure, and refreshes the hidden renderers through Hide, at most about once a second. Between
 * refreshes it eases yaw, eye height and position towards the vehicle's heading and the top of the
 * captain module. Keys sets an extra head yaw from the arrow keys, and turning the head past 15
 * degrees runs Hide again. Exit restores each saved shadow mode and clears the shared state, so
 * the next entry starts fresh.
 */
using System;
using System.Collections.Generic;
using Il2Cpp;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;

namespace WanderNet;

/// <summary>
/// In-vehicle first-person, client-side and cosmetic. Eye above the captain module, facing the
/// vehicle's heading; arrow keys turn the head (down looks behind). Captain, crew and top modules
/// render shadows only, and on spiders the steering wheels near the captain as well.
/// </summary>
public static class FP
{
    public static bool On;

    /// <summary>
    /// The eye sits 0.56 of the captain height above the module and 0.30 of it behind, before the
    /// Tune offsets; with the default height of 4.2 that is about 2.35 up and 1.26 back.
    /// </summary>
    private const float EyeHeightFrac = 0.56f;
    private const float BackFrac = 0.30f;
    /// <summary>
    /// Used negated in Quaternion.Euler, because a positive x rotation in Unity tilts the view
    /// down.
    /// </summary>
    private const float PitchUp = 3f;
    private const float LookSide = 70f, LookBack = 150f;
    /// <summary>NaN = keyboard, test harness sets degrees.</summary>
    public static float TestWant = float.NaN;

    private static float headYaw, yaw;
    /// <summary>
    /// Default eye basis until Measure finds renderers; measured values are clamped to the range 2
    /// to 8.
    /// </summary>
    private static float capHeight = 4.2f;
    private static bool yawSet;
    private static Vector3 smoothPos, smoothVel;
    private static bool posSet;
    private static float smoothHeight;
    private static float measureT, capFeet;
    private static Module2 captain;
    /// <summary>
    /// Keyed by native pointer; holds each renderer with the shadow mode it had before it was set
    /// to shadows-only, so Hide and Exit can put that mode back.
    /// </summary>
    private static readonly Dictionary<nint, (Renderer r, ShadowCastingMode m)> hidden = new();
    private static bool crewHidden;

    /// <summary>Eye offset (up, forward) per tower tier; other kinds get none.</summary>
    private static Vector2 Tune(string kind, int tier) => kind == "Tower"
        ? tier switch
        {
            1 => new Vector2(0.5f, 0.5f),
            2 => new Vector2(0.33f, 0.33f),
            3 => new Vector2(0f, 0.5f),
            >= 4 => new Vector2(1f, 1.5f),
            _ => Vector2.zero
        }
        : Vector2.zero;

    /// <summary>Vehicle kind from the VariantPackage prefab name.</summary>
    public static string Kind(VM vm)
    {
        // Starts empty, so a missing or throwing vp gives an empty kind; names are tested in this
        // order, so a name containing both Spider and Tank counts as Spider, and an unmatched name
        // is returned whole.
        string n = "";
        try { if (vm.vp != null) n = vm.vp.gameObject.name; } catch { }
        if (n.Contains("Spider")) return "Spider";
        if (n.Contains("Tank")) return "Tank";
        if (n.Contains("Train")) return "Train";
        if (n.Contains("Tower")) return "Tower";
        return n;
    }

    /// <summary>
    /// Clears only the head and heading easing; the position smoothing and the hidden renderers are
    /// left as they are.
    /// </summary>
    public static void Reset() { headYaw = 0f; yawSet = false; }

    /// <summary>Left/right = 70 deg (with down 150), eased towards the target each frame.</summary>
    public static void Keys(Keyboard kb, float dt)
    {
        bool l = kb.leftArrowKey.isPressed, r = kb.rightArrowKey.isPressed, dn = kb.downArrowKey.isPressed;
        float want = 0f;
        // Holding both arrows, or neither, gives 0; down changes the target only together with one
        // side, so left plus down aims at -150.
        if (l && !r) want = dn ? -LookBack : -LookSide;
        else if (r && !l) want = dn ? LookBack : LookSide;
        // Any value other than NaN overrides the keys.
        if (!float.IsNaN(TestWant)) want = TestWant;
        // Easing that does not depend on frame rate: at 60 fps (dt 0.0167) the factor is about
        // 0.14, and after a third of a second about 95 percent of the gap is closed.
        headYaw = Mathf.LerpAngle(headYaw, want, 1f - Mathf.Exp(-9f * dt));
    }

    /// <summary>False when no captain module was found.</summary>
    public static bool Place(Camera cam)
    {
        var vm = GM.gm.vm;
        // Re-measures once per second of unscaled time, or at once when the captain is unset or
        // its native object has been collected.
        if (Time.unscaledTime > measureT || captain == null || captain.WasCollected)
        {
            measureT = Time.unscaledTime + 1f;
            Measure(vm);
            Hide(vm);
        }
        if (captain == null) return false;
        var cap = captain.transform;
        Vector3 f = vm.transform.forward; f.y = 0;
        // A heading that points nearly straight up or down falls back to world forward instead of
        // normalizing a near-zero vector.
        if (f.sqrMagnitude < 1e-4f) f = Vector3.forward;
        f.Normalize();
        float targetYaw = Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg;
        // The first frame snaps to the heading; later frames ease at rate 14, faster than the head
        // keys.
        if (!yawSet) { yaw = targetYaw; yawSet = true; }
        yaw = Mathf.LerpAngle(yaw, targetYaw, 1f - Mathf.Exp(-14f * Time.unscaledDeltaTime));
        Vector3 fwd = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;

        // Height changes are eased so the eye point doesn't jitter
        smoothHeight = smoothHeight <= 0 ? capHeight : Mathf.Lerp(smoothHeight, capHeight, 1f - Mathf.Exp(-2f * Time.unscaledDeltaTime));
        // The tier stays 1 if reading it throws.
        int tier = 1;
        try { tier = GM.gm.currentTier; } catch { }
        var tune = Tune(Kind(vm), tier);
        // Example: a tier-2 Tower of height 4.2 puts the eye 4.2*0.56+0.33 = 2.68 above the
        // captain and 4.2*0.30-0.33 = 0.93 behind it along fwd.
        Vector3 at = new Vector3(cap.position.x, cap.position.y + smoothHeight * EyeHeightFrac + tune.x, cap.position.z) - fwd * (smoothHeight * BackFrac - tune.y);
        // A jump of more than 10 units (a squared distance of 100) snaps to the new point and
        // zeroes the velocity instead of damping across it.
        if (!posSet || (smoothPos - at).sqrMagnitude > 100f) { smoothPos = at; smoothVel = Vector3.zero; posSet = true; }
        // Uses unscaled delta time, so the smoothing keeps running when the game's time scale
        // changes.
        smoothPos = Vector3.SmoothDamp(smoothPos, at, ref smoothVel, 0.06f, float.PositiveInfinity, Time.unscaledDeltaTime);

        cam.orthographic = false;
        cam.fieldOfView = CamSettings.Vertical(cam);
        cam.nearClipPlane = 0.05f;
        cam.transform.position = smoothPos;
        cam.transform.rotation = Quaternion.Euler(-PitchUp, yaw + headYaw, 0f);

        // Crossing 15 degrees in either direction runs Hide at once instead of waiting for the
        // next one-second refresh.
        bool want = Mathf.Abs(headYaw) > 15f;
        if (want != crewHidden) { crewHidden = want; Hide(vm); }
        return true;
    }

    /// <summary>First active captain-slot module, eye height from the top of its renderers. Default height when it has none.</summary>
    private static void Measure(VM vm)
    {
        // Cleared first, so that without an active captain-slot module Place returns false.
        captain = null;
        try
        {
            foreach (var m in vm.allModules2)
            {
                if (m == null || !m.captainSlot || !m.gameObject.activeInHierarchy) continue;
                captain = m;
                bool any = false;
                Bounds b = new(m.transform.position, Vector3.zero);
                foreach (var r in m.GetComponentsInChildren<Renderer>(false))
                {
                    // Disabled renderers and those whose names end in _DamageCopy are left out of
                    // the bounds.
                    if (r == null || !r.enabled || r.name.EndsWith("_DamageCopy")) continue;
                    if (!any) { b = r.bounds; any = true; } else b.Encapsulate(r.bounds);
                }
                capFeet = m.transform.position.y;
                // Height is the top of the renderer bounds minus the module's y, clamped to 2..8:
                // a top 10 units above gives 8, and a module with no usable renderers gives 4.2.
                capHeight = any ? Mathf.Clamp(b.max.y - capFeet, 2f, 8f) : 4.2f;
                break;
            }
        }
        catch (Exception e) { Mod.Log.Warning("captain: " + e.Message); }
    }

    /// <summary>Captain, crew and top-slot modules go shadow-only, plus spider steering wheels near the captain.
    /// Renderers no longer wanted get their shadow mode back.</summary>
    private static void Hide(VM vm)
    {
        try
        {
            // Collects every renderer that should be shadows-only in this pass; any entry in
            // hidden that is not collected here is restored at the end.
            var want = new HashSet<nint>();
            foreach (var m in vm.allModules2)
            {
                if (m == null || !(m.captainSlot || m.crewSlot || IsTop(m))) continue;
                foreach (var r in m.GetComponentsInChildren<Renderer>(true))
                {
                    if (r == null) continue;
                    want.Add(r.Pointer);
                    // The original mode is saved only on first sighting, so shadows-only is never
                    // recorded as a renderer's original; later passes set shadows-only again if
                    // something changed it.
                    if (!hidden.ContainsKey(r.Pointer))
                    {
                        hidden[r.Pointer] = (r, r.shadowCastingMode);
                        r.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
                    }
                    else if (r.shadowCastingMode != ShadowCastingMode.ShadowsOnly)
                        r.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
                }
            }
            if (Kind(vm) == "Spider")
            {
                // A wheel counts only if its bounds centre is within 8 units of the captain, or of
                // the vehicle when there is no captain.
                Vector3 head = captain != null ? captain.transform.position : vm.transform.position;
                Transform root = null;
                try { root = vm.vp != null ? vm.vp.transform : null; } catch { }
                // Without vp, the search root is the captain's parent, or the vehicle itself.
                if (root == null) root = captain != null ? captain.transform.parent : vm.transform;
                foreach (var r in root.GetComponentsInChildren<Renderer>(true))
                {
                    if (r == null || !IsWheel(r.transform, root)) continue;
                    if ((r.bounds.center - head).magnitude > 8f) continue;
                    want.Add(r.Pointer);
                    if (!hidden.ContainsKey(r.Pointer)) { hidden[r.Pointer] = (r, r.shadowCastingMode); r.shadowCastingMode = ShadowCastingMode.ShadowsOnly; }
                }
            }
            // Loops over a copy of the keys because entries are removed inside the loop.
            foreach (var k in new List<nint>(hidden.Keys))
            {
                if (want.Contains(k)) continue;
                var (r, m) = hidden[k];
                // A collected renderer is dropped without restoring its mode.
                try { if (r != null && !r.WasCollected) r.shadowCastingMode = m; } catch { }
                hidden.Remove(k);
            }
        }
        catch (Exception e) { Mod.Log.Warning("hide: " + e.Message); }
    }

    private static bool IsTop(Module2 m)
    {
        // Falls back to topSlot alone if reading the slot kind throws.
        try { return m.topSlot || m.mountedSlotKind.ToString().Contains("Top"); }
        catch { return m.topSlot; }
    }

    /// <summary>Steering wheel by name, on the renderer's transform or up to three parents below the root.</summary>
    private static bool IsWheel(Transform t, Transform root)
    {
        // Covers four transforms at most, so a renderer four levels below a STEERING node is not
        // matched.
        for (int i = 0; i < 4 && t != null && t != root; i++, t = t.parent)
        {
            string n = t.name.ToUpperInvariant();
            if (n.Contains("STEERING") || n.Contains("LENKRAD") || n.Contains("WHEEL ANIMATION") || n.Contains("STEERWHEEL")) return true;
        }
        return false;
    }

    public static void Exit()
    {
        // Restores every saved mode, not only those Hide would release, and skips collected
        // renderers.
        foreach (var (r, m) in hidden.Values) { try { if (r != null && !r.WasCollected) r.shadowCastingMode = m; } catch { } }
        hidden.Clear();
        crewHidden = false;
        captain = null;
        yawSet = false;
        posSet = false;
        smoothHeight = 0f;
        headYaw = 0f;
    }

    public static string Probe()
    {
        // Reports off also while on if no captain has been found yet.
        if (!On || captain == null) return "fp=off";
        return $"fp=on kind={Kind(GM.gm.vm)} tier={GM.gm.currentTier} captain={captain.name} feet={capFeet:F2} height={capHeight:F2} headYaw={headYaw:F0} hidden={hidden.Count} crewHidden={crewHidden}";
    }
}
