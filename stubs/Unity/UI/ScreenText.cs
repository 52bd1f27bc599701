// Stand-in-only screen reader: lists the texts and buttons on the active screen-space canvases and clicks buttons by label.
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Il2CppTMPro;
using UnityEngine.UI;

namespace UnityEngine.StandIn
{
    public static class ScreenText
    {
        struct Item { public float y, x; public string text; public Button button; }

        // Rich-text tags are dropped, as they are not drawn.
        static string Shown(Component c)
        {
            if (c is TMP_Text t) return t.richText ? Regex.Replace(t.text ?? "", "<[^<>]*>", "") : t.text ?? "";
            if (c is UnityEngine.UI.Text u) return u.supportRichText ? Regex.Replace(u.text ?? "", "<[^<>]*>", "") : u.text ?? "";
            return "";
        }

        // Active, enabled, under no disabled canvas and no transparent canvas group.
        static bool Visible(Behaviour b)
        {
            if (b == null || !b.enabled || !b.gameObject.activeInHierarchy) return false;
            for (var t = b.transform; t != null; t = t.parent)
            {
                foreach (var c in t.GetComponents<Canvas>()) if (!c.enabled) return false;
                foreach (var g in t.GetComponents<CanvasGroup>()) if (g.enabled && g.alpha <= 0f) return false;
            }
            return true;
        }

        /// <summary>
        /// Unlike Unity's Selectable.IsInteractable, this checks the CanvasGroup on every ancestor
        /// and does not stop at a group set to ignore parent groups.
        /// </summary>
        static bool Interactable(Selectable s)
        {
            if (!s.interactable) return false;
            for (var t = s.transform; t != null; t = t.parent)
                foreach (var g in t.GetComponents<CanvasGroup>()) if (g.enabled && !g.interactable) return false;
            return true;
        }

        static Rect RectOf(Component c)
        {
            var t = c.transform;
            while (t != null && !(t is RectTransform)) t = t.parent;
            return t is RectTransform rt ? rt.CanvasRect() : Canvas.FullRect(c.GetComponentInParent<Canvas>(true));
        }

        static IEnumerable<Behaviour> TextsIn(Component root) =>
            root.GetComponentsInChildren<TMP_Text>(true).Cast<Behaviour>().Concat(root.GetComponentsInChildren<UnityEngine.UI.Text>(true)).Where(Visible);

        static List<Item> Items()
        {
            var items = new List<Item>();
            var canvases = Object.FindObjectsOfType<Canvas>()
                .Where(c => c != null && c.isRootCanvas && c.renderMode != RenderMode.WorldSpace && Visible(c))
                .OrderBy(c => c.sortingOrder).ToList();
            foreach (var canvas in canvases)
            {
                float h = Canvas.FullRect(canvas).height;
                var list = new List<Item>();
                foreach (var b in canvas.GetComponentsInChildren<Button>(true).Where(Visible))
                {
                    var r = RectOf(b);
                    var label = TextsIn(b).Select(Shown).FirstOrDefault(s => s.Trim().Length > 0) ?? "";
                    list.Add(new Item { y = h - r.yMax, x = r.xMin, text = "[" + label.Trim().Replace("\n", " ") + "]", button = b });
                }
                foreach (var t in TextsIn(canvas))
                {
                    var owner = t.GetComponentInParent<Button>();
                    if (owner != null && Visible(owner)) continue;
                    string s = Shown(t);
                    if (s.Trim().Length == 0) continue;
                    var r = RectOf(t);
                    list.Add(new Item { y = h - r.yMax, x = r.xMin, text = s });
                }
                items.AddRange(list.OrderBy(i => System.MathF.Round(i.y)).ThenBy(i => i.x));
            }
            return items;
        }

        public static List<string> Lines()
        {
            var lines = new List<string>();
            foreach (var i in Items())
                foreach (var l in i.text.Split('\n'))
                    if (l.Trim().Length > 0) lines.Add(l.TrimEnd());
            return lines;
        }

        public static bool Click(string label)
        {
            string want = (label ?? "").Trim();
            if (want.Length > 1 && want[0] == '[' && want[want.Length - 1] == ']') want = want.Substring(1, want.Length - 2).Trim();
            var buttons = Items().Where(i => i.button != null && Interactable(i.button)).ToList();
            var hit = buttons.FirstOrDefault(i => string.Equals(i.text.Substring(1, i.text.Length - 2), want, System.StringComparison.OrdinalIgnoreCase)).button
                ?? buttons.FirstOrDefault(i => i.text.IndexOf(want, System.StringComparison.OrdinalIgnoreCase) >= 0).button;
            if (hit == null) return false;
            hit.onClick.Invoke();
            return true;
        }
    }
}
