/*
 * Builds the F1 key-list panel once a UI font is available, then keeps it in step each frame. Tick
 * toggles the Open flag on F1 and shows or hides the panel to match it. It also posts a single
 * toast pointing at F1 once a round has been running for a few seconds.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using Il2Cpp;
using Il2CppTMPro;

namespace WanderNet;

// The F1 key list, built once the UI font is available.
public static class Help {
    /// <summary>
    /// Tick copies this flag to the panel, so setting it from other code shows or hides the list on
    /// the next Tick.
    /// </summary>
    public static bool Open;
    private static GameObject canvas, panel;
    /// <summary>
    /// Static and never reset here, so the F1 hint is attempted at most once per run.
    /// </summary>
    private static bool hinted;

    private const string Left =
@"<b>CAMERA</b>
V        normal / over the shoulder / first person
F9       cinematic camera on/off
T        reset camera
H        hide HUD

<b>OVER THE SHOULDER</b>
Up/Down     camera height
Left/Right  tap to zoom in/out (or scroll)

<b>FIRST PERSON</b>
Left/Right       look to the side
+ hold Down      look back over that shoulder

<b>CINEMATIC CAMERA</b>
Left/Right  orbit     Up/Down  height
PgUp/PgDn or scroll  zoom";

    private const string Right =
@"<b>CO-OP</b>
F7       co-op panel (host / join)
F8       minimap on/off
-  /  +  minimap zoom out / in
F        ready (host: hold 2 s to start anyway)
P        vote Pro Mode (no pause on picks)
Space    while down: watch the next teammate

<b>GAME KEYS</b>
Boost  either Shift     Modules  Q / E / R / Space

F10      performance readout (fps, what takes time)
F1       show / hide this list";

    /// <summary>
    /// The panel is 1400 by 800 with two 640-wide columns at x 60 and x 720, and it starts hidden.
    /// </summary>
    private static void Build() {
        canvas = G.Canvas("WanderNet Help", 980, true);
        panel = G.Node(canvas, "HelpPanel", 260f, 140f, 1400f, 800f);
        G.Box(panel, 0f, 0f, 1400f, 800f, G.PanelCol);
        G.Text(panel, 0f, 22f, 1400f, 50f, "MOD KEYS  ·  " + Mod.Display,
            34f, G.AccentHi, TextAlignmentOptions.Center, true);
        G.Text(panel, 60f, 100f, 640f, 660f, Left, 22f, Color.white, TextAlignmentOptions.TopLeft, false);
        G.Text(panel, 720f, 100f, 640f, 660f, Right, 22f, Color.white, TextAlignmentOptions.TopLeft, false);
        G.Text(panel, 0f, 752f, 1400f, 30f, "press F1 to close", 18f, G.Muted, TextAlignmentOptions.Center, false);
        panel.SetActive(false);
    }

    public static void Tick() {
        if (canvas == null) {
            // Waits until G.Font exists. A Build failure is logged and this Tick ends early.
            if (G.Font == null) return;
            try { Build(); } catch (System.Exception e) { Mod.Log.Error("help ui: " + e); return; }
        }
        G.FitAspect(canvas);
        // The keyboard is read only while the game window has focus, so F1 pressed in another
        // window does nothing.
        var kb = Application.isFocused ? Keyboard.current : null;
        if (kb != null && kb.f1Key.wasPressedThisFrame) Open = !Open;
        if (panel.activeSelf != Open) panel.SetActive(Open);
        if (!hinted && Sync.Scene == "MAIN SCENE" && GM.gm != null && GM.gm.gameplayRoundStarted
            && Time.timeSinceLevelLoad > 6f) {
            hinted = true;
            // If another toast is already showing, the hint is skipped for good, because hinted is
            // set first.
            if (Mod.CurrentToast == null) Mod.Toast("F1: list of mod keys", 5f);
        }
    }
}
