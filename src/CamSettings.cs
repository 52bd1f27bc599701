using MelonLoader;
using UnityEngine;
using UnityEngine.UI;
using Il2CppTMPro;

namespace WanderNet;

// The field of view of the first-person views: kept in the mod's preferences as a horizontal
// angle, changed with a small slider that shows while a first-person view is on.
public static class CamSettings {
    public const float Min = 60f, Max = 120f, Step = 5f;
    private static MelonPreferences_Entry<float> prefFov;
    private static GameObject canvas, panel;
    private static Image fill;
    private static TextMeshProUGUI label;
    private static float shown = -1f;

    // Horizontal degrees, as the slider shows it.
    public static float Fov => prefFov != null ? Mathf.Clamp(prefFov.Value, Min, Max) : 90f;

    public static void Init(MelonPreferences_Category cat) {
        prefFov = cat.CreateEntry("FirstPersonFov", 90f, "First-person field of view (horizontal degrees)");
    }

    // The camera takes a vertical angle: the horizontal setting is turned into one for this
    // camera's aspect, e.g. 90 horizontal on 16:9 gives about 58.7 vertical.
    public static float Vertical(Camera cam) {
        float aspect = cam != null && cam.aspect > 0.01f ? cam.aspect : 16f / 9f;
        float half = Mathf.Tan(Fov * 0.5f * Mathf.Deg2Rad) / aspect;
        return 2f * Mathf.Atan(half) * Mathf.Rad2Deg;
    }

    public static void Set(float fov) {
        if (prefFov == null) return;
        prefFov.Value = Mathf.Clamp(Mathf.Round(fov / Step) * Step, Min, Max);
        Mod.SavePrefs();
    }

    private static void Build() {
        canvas = G.Canvas("WanderNet FOV", 960, true);
        panel = G.Node(canvas, "FovPanel", 40f, 960f, 460f, 70f);
        G.Box(panel, 0f, 0f, 460f, 70f, G.PanelCol);
        label = G.Text(panel, 16f, 8f, 150f, 54f, "", 22f, G.Cream, TextAlignmentOptions.MidlineLeft, true);
        G.Btn(panel, 170f, 15f, 60f, 40f, "FOV -", 18f, () => Set(Fov - Step));
        G.Box(panel, 240f, 31f, 140f, 8f, G.Row);
        fill = G.Box(panel, 240f, 31f, 0f, 8f, G.Accent);
        G.Btn(panel, 388f, 15f, 60f, 40f, "FOV +", 18f, () => Set(Fov + Step));
        panel.SetActive(false);
    }

    public static void Tick() {
        if (canvas == null) {
            if (G.Font == null) return;
            Build();
        }
        G.FitAspect(canvas);
        // Only the first-person views use the value, so the slider shows only with them.
        bool want = FP.On || MapCam.Mode == MapCam.View.First;
        if (panel.activeSelf != want) panel.SetActive(want);
        if (!want || shown == Fov) return;
        shown = Fov;
        label.text = $"FOV {Fov:0}°";
        fill.rectTransform.sizeDelta = new Vector2(140f * (Fov - Min) / (Max - Min), 8f);
    }
}
