// Stand-in for the game's scene assets: each scene's objects, built plainly in code when the scene loads.
using Il2Cpp;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.StandIn;

namespace Host
{
    public static class GameScenes
    {
        // The game's UI font, an asset loaded for the whole run.
        public static TMP_FontAsset Font;

        public static void Install()
        {
            Font = new TMP_FontAsset { name = "UI Font SDF" };
            Scenes.Names.Clear();
            Scenes.Names.AddRange(new[] { "Preload", "Start Menu", "Overworld", "MAIN SCENE" });
            Scenes.Builder = Build;
        }

        static void Build(string scene)
        {
            switch (scene)
            {
                case "Preload": Preload(); break;
                case "Start Menu": StartMenu(); break;
                case "Overworld": Overworld(); break;
                case "MAIN SCENE": MainScene(); break;
            }
        }

        static void Preload() { }

        static void StartMenu()
        {
            var canvas = Canvas("Start Menu Canvas");
            var smm = new GameObject("StartMenuManager").AddComponent<StartMenuManager>();
            smm.startButton = Button(canvas.transform, "StartButton", "START", new Vector2(0f, -80f), new Vector2(360f, 80f));
        }

        static void Overworld() { }

        static void MainScene() { }

        public static GameObject Canvas(string name, int order = 0)
        {
            var go = new GameObject(name);
            go.AddComponent<RectTransform>();
            var c = go.AddComponent<UnityEngine.Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay;
            c.sortingOrder = order;
            var s = go.AddComponent<CanvasScaler>();
            s.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            s.referenceResolution = new Vector2(1920f, 1080f);
            go.AddComponent<GraphicRaycaster>();
            return go;
        }

        public static Button Button(Transform parent, string name, string label, Vector2 pos, Vector2 size)
        {
            var go = new GameObject(name);
            var rt = go.AddComponent<RectTransform>();
            rt.SetParent(parent, false);
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
            go.AddComponent<Image>();
            var b = go.AddComponent<Button>();
            var t = new GameObject("Text (TMP)");
            var trt = t.AddComponent<RectTransform>();
            trt.SetParent(rt, false);
            trt.anchorMin = Vector2.zero; trt.anchorMax = Vector2.one; trt.sizeDelta = Vector2.zero;
            var tmp = t.AddComponent<TextMeshProUGUI>();
            tmp.text = label;
            tmp.font = Font;
            tmp.alignment = TextAlignmentOptions.Center;
            return b;
        }
    }
}
