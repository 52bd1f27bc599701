using System;
using Il2Cpp;
using Il2CppRNGNeeds;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;

namespace WanderNet;

/// <summary>
/// The camera's actual range on the stage floor, measured from the engine.
///
/// The distance comes from the camera's own transform and projection, via ViewWall.Measure. It grows at
/// once and shrinks slowly. An orthographic camera gets a ring at that range. The first- and third-person
/// walls are scaled from it.
/// </summary>
public static class StageView
{
    // Wall distances at the reference framing, per camera mode.
    public const float TopDownWall = 50f;
    public const float ThirdPersonWall = 65f;
    public const float FirstPersonWall = 90f;

    // Reference framing: the orthographic size and view radius that the walls are scaled from.
    private const float BaseOrtho = 16.3f;
    private const float BaseEdge = 29f;

    private static readonly Color Sky = new Color(0.62f, 0.78f, 0.9f);
    /// <summary>
    /// One shell set and one ring are shared across scenes; they are only hidden and shown, never
    /// rebuilt.
    /// </summary>
    private static readonly NetKit.Unity.ViewWall.Shells shells = new NetKit.Unity.ViewWall.Shells();
    private static readonly NetKit.Unity.ViewWall.TopDownRing ring = new NetKit.Unity.ViewWall.TopDownRing();
    /// <summary>
    /// Radius at the last log line; a new line is written only once the radius moves more than 10 m
    /// from it.
    /// </summary>
    private static float logged;

    /// <summary>World radius of visibility. 0 until measured once.</summary>
    public static float Radius = 0f;
    /// <summary>
    /// Orthographic size at the last accepted measurement, so Wall can rescale when the game zooms.
    /// 1 for perspective cameras.
    /// </summary>
    private static float sizeAtMeasure = 1f;

    public static void OnSceneLoaded()
    {
        // The radius belongs to one arena's geometry, so it must not carry over to the next match.
        Radius = 0f;
        HideAll();
    }

    public static void HideAll()
    {
        // Hiding can run while the scene is being torn down, so any failure here is ignored.
        try { shells.Hide(); ring.Hide(); } catch { }
    }

    private static Vector3 Ground(VM vm)
    {
        VS vs = vm.vs;
        // Prefers the skin holder's position and falls back to the player's own transform when
        // there is no skin holder.
        return (vs != null && vs.skinHolder != null ? vs.skinHolder : vm.transform).position;
    }

    /// <summary>Measures the view range from the live camera and shows the ring while the camera is orthographic.</summary>
    public static void Normal(Camera cam)
    {
        try
        {
            VM vm = GM.gm != null ? GM.gm.vm : null;
            if (vm == null || cam == null)
            {
                HideAll();
                return;
            }
            // The normal view never shows both at once, so the first- and third-person shells are
            // cleared first.
            shells.Hide();
            Vector3 ground = Ground(vm);
            Transform t = cam.transform;
            float d = NetKit.Unity.ViewWall.Measure(t.rotation, t.position - ground, cam.orthographic, cam.orthographicSize, cam.fieldOfView, 16f / 9f);
            // Readings of 5 m or less, or of 3000 m or more, are dropped and leave the previous
            // radius in place.
            if (d > 5f && d < 3000f)
            {
                // The first reading or any larger one is taken at once; smaller ones ease in
                // frame-rate independently. For example, a radius of 100 and a reading of 80 at 60
                // fps moves by 20 * (1 - e^-0.0083), about 0.17 m per frame.
                Radius = Radius <= 0f || d > Radius ? d : Mathf.Lerp(Radius, d, 1f - Mathf.Exp(-0.5f * Time.unscaledDeltaTime));
                sizeAtMeasure = cam.orthographic ? Mathf.Max(0.1f, cam.orthographicSize) : 1f;
            }
            if (Mathf.Abs(Radius - logged) > 10f)
            {
                logged = Radius;
                Mod.Log.Msg($"Stage view limit: {Radius:0} m (camera ortho={cam.orthographic}, size {cam.orthographicSize:0.#}, fov {cam.fieldOfView:0})");
            }
            // The ring's size per orthographic unit keeps the reference ratio: 50 / 16.3, about
            // 3.07.
            ring.PerSize = TopDownWall / BaseOrtho;
            if (cam.orthographic) ring.Show(cam, ground, Sky);
            else ring.Hide();
        }
        catch (Exception e)
        {
            Mod.Log.Warning("stage view: " + e.Message);
            HideAll();
        }
    }

    /// <summary>Shows the wall shells around the player for a first- or third-person camera and sets its far plane.</summary>
    public static void Wall(Camera cam, bool firstPerson, float liveOrthoSize, bool gameOrtho)
    {
        try
        {
            // In first or third person the top-down ring must not stay visible.
            ring.Hide();
            VM vm = GM.gm != null ? GM.gm.vm : null;
            if (vm == null || cam == null)
            {
                shells.Hide();
                return;
            }
            // The wall scales with the measured view against the reference radius of 29. A radius
            // of 58 gives 2, so the third-person wall sits at 130. Before any measurement the
            // scale stays 1.
            float scale = Radius > 0f ? Radius / BaseEdge : 1f;
            // If the game zoomed since the measurement, the scale follows the zoom within 0.5 to
            // 3. A live size of 32 against 16 at the measurement doubles it.
            if (Radius > 0f && gameOrtho && liveOrthoSize > 0.1f && sizeAtMeasure > 0.1f)
                scale *= Mathf.Clamp(liveOrthoSize / sizeAtMeasure, 0.5f, 3f);
            float dist = (firstPerson ? FirstPersonWall : ThirdPersonWall) * scale;
            Vector3 ground = Ground(vm);
            Vector3 eye = cam.transform.position;
            float edge = 0f;
            // A failed map radius read leaves 0, which turns into 0 below and so passes no map
            // edge to the shells.
            try { edge = vm.GetMapHardRadius(); } catch { }
            Func<Vector3, Vector3, float, float> clip = null;
            shells.Show(ground, dist, Sky, eye.y - ground.y, new Vector2(eye.x - ground.x, eye.z - ground.z).magnitude, clip, edge > 50f ? Mathf.RoundToInt(edge) : 0);
            // The far plane is derived from the same distance, so the camera stops drawing where
            // the wall stands.
            cam.farClipPlane = NetKit.Unity.ViewWall.FarPlane(eye, ground, dist);
        }
        catch (Exception e)
        {
            Mod.Log.Warning("stage wall: " + e.Message);
            shells.Hide();
        }
    }
}
