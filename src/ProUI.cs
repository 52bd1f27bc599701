/*
 * Builds an overlay lazily, on the first Tick after a font is available: a PRO MODE button with a
 * caption, and a corner badge. Each frame the button shows only while the player is alone in the
 * main scene, choosing an upgrade, and Pro Mode is still off. Clicking it, or pressing P while it
 * shows, sets both Gate flags. From then on, the badge shows in the run whenever the HUD is
 * visible.
 */
using UnityEngine;
using UnityEngine.UI;
using Il2CppTMPro;

namespace WanderNet;

/// Solo = choosing an upgrade pauses the world, and it drags.
/// This skips the pause for the rest of the run - same flag the lobby vote writes.
public static class ProUI
{
    static GameObject canvas, box;
    static Button btn;
    static TextMeshProUGUI badge;

    static void Build()
    {
        canvas = G.Canvas("WanderNet ProMode", 950, true);

        box = G.Node(canvas, "ProSolo", 1540, 90, 360, 110);
        G.Box(box, 0, 0, 360, 110, G.PanelCol);
        btn = G.Btn(box, 20, 12, 320, 56, "PRO MODE", 30, () =>
        {
            Gate.ProMode = true; Gate.MyProVote = true;
            Session.L("Pro Mode on - picks no longer pause the game this run");
            Mod.Toast("PRO MODE - picks won't pause the game this run", 3f);
        });
        G.Text(box, 0, 74, 360, 26, "disable auto pause on select screen", 16, G.Muted,
               TextAlignmentOptions.Center, false);

        badge = G.Text(canvas, 1600, 46, 300, 30, "PRO MODE", 20, G.AccentHi,
                       TextAlignmentOptions.Right, true);
        // Both start hidden, and Tick decides their visibility every frame.
        box.SetActive(false); badge.gameObject.SetActive(false);
    }

    public static void Tick()
    {
        if (canvas == null)
        {
            if (G.Font == null) return;
            // A failed build destroys any half-made canvas and clears the field, so the next Tick
            // retries from scratch.
            try { Build(); } catch (System.Exception e) { Mod.Log.Error("pro ui: " + e); if (canvas != null) Object.Destroy(canvas); canvas = null; return; }
        }
        G.FitAspect(canvas);

        bool inRun = Sync.Scene == "MAIN SCENE" && Il2Cpp.GM.gm != null;
        bool show = inRun && Gate.Alone && Gate.MyPicking && !Gate.ProMode;
        // Toggles only on change, so SetActive is not called every frame.
        if (box.activeSelf != show) box.SetActive(show);
        if (show)
        {
            var kb = UnityEngine.InputSystem.Keyboard.current;
            if (kb != null && kb.pKey.wasPressedThisFrame) btn.onClick.Invoke();
        }

        bool badgeOn = inRun && Gate.ProMode && !Cam.HudHidden;
        if (badge.gameObject.activeSelf != badgeOn) badge.gameObject.SetActive(badgeOn);
    }
}
