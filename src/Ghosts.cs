using System.Collections.Generic;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;
using Il2Cpp;
using Il2CppTMPro;

namespace WanderNet;

// Shows other co-op players. In the main scene each one gets a look built for them; on the Overworld
// they get a copy of the map visual.
public static class Ghosts {
    // per-id earliest time for the next look build attempt after a failed one
    private static readonly Dictionary<byte, float> retryAt = new();
    // bot-player part renderers, found once at spawn; the distance cull below flips enabled on these
    // instead of searching the hierarchy every frame
    private static readonly Dictionary<byte, Renderer[]> botParts = new();
    /// <summary>
    /// Tracks whether each bot's renderers are currently on, so the cull only writes enabled when
    /// the wanted state changes.
    /// </summary>
    private static readonly Dictionary<byte, bool> botDrawn = new();
    private static float cullT;
    public const float BotDrawDistance = 230f;

    /// <summary>
    /// A null component counts as a keeper so the strip loop skips it instead of destroying it.
    /// </summary>
    private static bool IsKeeper(Component c) {
        if (c == null) return true;
        string n = c.GetIl2CppType().Name;
        return n == "Transform" || n == "MeshFilter" || n == "MeshRenderer" || n == "SkinnedMeshRenderer" || n == "RectTransform";
    }

    public static void Retry(byte id) {
        retryAt.Remove(id);
    }

    public static Transform LocalVisual() {
        GM gm = GM.gm;
        if (gm == null || gm.vm == null) return null;
        VS vs = gm.vm.vs;
        return vs != null && vs.skinHolder != null ? vs.skinHolder : gm.vm.transform;
    }

    /// <summary>
    /// The copy is parented to nothing and given the source's world scale, so it keeps its size
    /// once detached from a scaled parent.
    /// </summary>
    private static GameObject CloneVisual(Transform src, string name) {
        // Instantiate on one root keeps GameObject references between the visual's parts intact.
        // Everything but transforms and mesh parts is then disabled and destroyed so the copy only draws.
        GameObject root = UnityEngine.Object.Instantiate(src.gameObject);
        root.name = name;
        foreach (Component c in root.GetComponentsInChildren<Component>(true)) {
            if (IsKeeper(c)) continue;
            // Behaviours are disabled first so their scripts stop running during the rest of this
            // frame, since Destroy only takes effect at the end of it.
            try { if (c.TryCast<Behaviour>() != null) c.TryCast<Behaviour>().enabled = false; } catch { }
            try { UnityEngine.Object.Destroy(c); } catch { }
        }
        root.transform.SetParent(null, true);
        root.transform.localScale = src.lossyScale;
        return root;
    }

    /// <summary>
    /// Returns the name-tag height above basePos: the top of all renderer bounds plus 0.5, at least
    /// 2.5 from the start value, then clamped to 1..30. A 4 m tall body at y=0 gives 4.5.
    /// </summary>
    private static float HeightOf(GameObject g, Vector3 basePos) {
        float top = basePos.y + 2f;
        foreach (Renderer r in g.GetComponentsInChildren<Renderer>(true))
            try { top = Mathf.Max(top, r.bounds.max.y); } catch { }
        return Mathf.Clamp(top - basePos.y + 0.5f, 1f, 30f);
    }

    public static void Ensure(RemotePlayer p, string scene) {
        if (p.ghost != null && p.ghostScene == scene) return;
        // A ghost built for another scene is thrown away before building the one for this scene.
        if (p.ghost != null) Destroy(p);
        GameObject g = null;
        if (scene == "Overworld") {
            var vis = Sync.OverworldVisual();
            if (vis == null) return; // retried in Tick until it shows up
            g = CloneVisual(vis, "WN_MapTower_" + p.id);
            g.transform.position = p.targetPos;
            g.transform.rotation = p.targetRot;
        } else {
            // retries are built once a second; a failing id must not rebuild its whole look every frame
            float at;
            if (retryAt.TryGetValue(p.id, out at) && Time.unscaledTime < at) return;
            try { g = Looks.Build(p.id); } catch (System.Exception e) { Mod.Log.Warning("look build: " + e.Message); }
            if (g == null) { retryAt[p.id] = Time.unscaledTime + 1f; return; }
            retryAt.Remove(p.id);
            g.transform.position = p.targetPos;
            g.transform.rotation = p.targetRot;
        }
        g.SetActive(true);
        p.ghost = g; p.ghostScene = scene;
        if (p.bot) {
            // bot bodies cast no shadows
            var rs = g.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer r in rs) try { r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; } catch { }
            // Stored now so the cull can toggle these exact renderers without searching the
            // hierarchy again.
            botParts[p.id] = (Renderer[])rs;
            botDrawn[p.id] = true;
        }
        // Snaps the interpolated state to the target so a new ghost does not slide in from an old
        // position.
        p.pos = p.targetPos; p.rotY = p.targetRotY; p.rot = p.targetRot;
        p.tagHeight = HeightOf(g, p.targetPos);
        Session.L($"Showing {p.name}'s {(scene == "Overworld" ? "map tower" : "vehicle")}");
    }

    // On a busy server only the nearby bots are drawn. Every 0.3 s bot bodies are enabled/disabled
    // by distance (real players are never touched).
    private static void CullBots() {
        if (Time.unscaledTime < cullT) return;
        cullT = Time.unscaledTime + 0.3f;
        var cam = Camera.main;
        if (cam == null) return;
        Vector3 camPos = cam.transform.position;
        const float R2 = BotDrawDistance * BotDrawDistance;
        foreach (RemotePlayer p in Session.Players.Values) {
            Renderer[] rs;
            if (!p.bot || p.ghost == null || !botParts.TryGetValue(p.id, out rs)) continue;
            // Height is ignored, so a bot is culled by ground distance only.
            Vector3 d = p.ghost.transform.position - camPos; d.y = 0f;
            bool want = d.sqrMagnitude < R2;
            bool had;
            // Skips bots whose drawn state already matches, so renderers are only written on a
            // change.
            if (botDrawn.TryGetValue(p.id, out had) && had == want) continue;
            botDrawn[p.id] = want;
            foreach (Renderer r in rs) try { if (r != null) r.enabled = want; } catch { }
        }
    }

    public static void Destroy(RemotePlayer p) {
        // Cull entries are dropped with the ghost so a stale renderer array is never toggled.
        botParts.Remove(p.id); botDrawn.Remove(p.id);
        if (p.ghost != null) try { UnityEngine.Object.Destroy(p.ghost); } catch { }
        p.ghost = null; p.ghostScene = "";
    }

    // per frame interpolation
    public static void Tick(float dt) {
        try { CullBots(); } catch { }
        string scene = Sync.Scene;
        bool inMain = scene == "MAIN SCENE" && GM.gm != null && GM.gm.vm != null && GM.gm.gameplayRoundStarted;
        bool onMap = scene == "Overworld" && Sync.OverworldVisual() != null;
        foreach (RemotePlayer p in Session.Players.Values) {
            // A player with no packet for 15 s counts as gone, and their ghost is destroyed rather
            // than hidden.
            bool live = p.hasState && Time.unscaledTime - p.lastRecv < 15f;
            bool show = live && ((onMap && p.scene == "Overworld") ||
                        (inMain && p.scene == "MAIN SCENE" && p.inRound && (!Down.IsDown(p) || Revive.Revivable(p))));
            if (!show) {
                // A scene change or a timeout destroys the ghost; otherwise it is only hidden so
                // it can reappear without a rebuild.
                if (p.ghost != null && (p.ghostScene != scene || !live || p.scene != scene)) Destroy(p);
                else if (p.ghost != null && p.ghost.activeSelf) p.ghost.SetActive(false);
                continue;
            }
            Ensure(p, scene);
            if (p.ghost == null) continue;
            // On reactivation the pose snaps to the target so the ghost does not glide from where
            // it was hidden.
            if (!p.ghost.activeSelf) { p.ghost.SetActive(true); p.pos = p.targetPos; p.rot = p.targetRot; p.rotY = p.targetRotY; }
            // Frame-rate independent smoothing factor: at 60 fps dt is about 0.0167, so k is about
            // 0.21.
            float k = 1f - Mathf.Exp(-14f * dt);
            float now = Time.unscaledTime;
            float t = p.dur > 0f ? (now - p.t0) / p.dur : 1f;
            Vector3 target;
            if (t < 1f) target = Vector3.Lerp(p.from, p.targetPos, t);
            else {
                // Past the end of the segment, motion is extrapolated along horizontal velocity
                // for at most 0.12 s to cover a late packet.
                float e = Mathf.Min(now - (p.t0 + p.dur), 0.12f);
                var fv = p.vel; fv.y = 0f;
                target = onMap ? p.targetPos : p.targetPos + fv * e;
            }
            // A jump of more than 20 m (400 squared) snaps straight to the target instead of
            // lerping across the map.
            if ((p.from - p.targetPos).sqrMagnitude > 400f) target = p.targetPos;
            p.pos = target;
            p.ghost.transform.position = p.pos;
            if (onMap) {
                p.rot = Quaternion.Slerp(p.rot, p.targetRot, k);
                p.ghost.transform.rotation = p.rot;
            } else {
                // rotY follows the segment progress, while the ghost's actual rotation is smoothed
                // with k.
                p.rotY = Mathf.LerpAngle(p.fromRotY, p.targetRotY, Mathf.Clamp01(t));
                p.rot = Quaternion.Slerp(p.rot, p.targetRot, k);
                p.ghost.transform.rotation = p.rot;
            }
        }
    }
}
