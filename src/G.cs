/*
 * Builds overlay UI for the mod and runs a single global text-entry session. Canvases scale
 * against a 1920x1080 reference, children are placed in top-left pixel coordinates, and panels,
 * text and accent-coloured buttons all share one font that is found lazily among the loaded
 * TextMeshPro assets. For text entry, BeginEdit stores the starting text and a completion
 * callback, TickEdit must be called every frame to apply typing, backspace, paste and
 * Enter/Escape, and EndEdit trims the result and passes it to the callback. Characters come from
 * the keyboard's text-input event when hooking it succeeds, otherwise from a per-frame scan of
 * letter, digit, space and minus keys.
 */
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.Events;
using Il2CppTMPro;
using System;
using System.Collections.Generic;

namespace WanderNet;

public static class G
{
    public static readonly Color Cream = new Color(0.97f, 0.93f, 0.85f), Muted = new Color(0.78f, 0.73f, 0.65f);
    public static readonly Color Accent = new Color(0.93f, 0.53f, 0.37f), AccentHi = new Color(1f, 0.66f, 0.50f);
    public static readonly Color PanelCol = new Color(0.10f, 0.08f, 0.07f, 0.92f), Dim = new Color(0f, 0f, 0f, 0.55f), Row = new Color(1, 1, 1, 0.06f);

    static TMP_FontAsset font;
    /// <summary>
    /// The first non-null result is cached. The lookup prefers the font of the first
    /// TextMeshProUGUI that has one, then any TMP_FontAsset. If nothing is found it stays null and
    /// the search runs again on the next access.
    /// </summary>
    public static TMP_FontAsset Font
    {
        get
        {
            if (font != null) { return font; }
            foreach (var t in Resources.FindObjectsOfTypeAll<TextMeshProUGUI>())
            {
                if (t != null && t.font != null) { font = t.font; break; }
            }
            if (font == null)
            {
                foreach (var f in Resources.FindObjectsOfTypeAll<TMP_FontAsset>()) { font = f; break; }
            }
            return font;
        }
    }

    /// <summary>
    /// order becomes the canvas sortingOrder, so higher values draw above lower ones. persistent
    /// keeps the canvas alive across scene loads. The initial 0.5 match is replaced whenever
    /// FitAspect runs.
    /// </summary>
    public static GameObject Canvas(string name, int order, bool persistent)
    {
        var go = new GameObject(name);
        if (persistent)
        {
            UnityEngine.Object.DontDestroyOnLoad(go);
        }
        var c = go.AddComponent<Canvas>();
        c.renderMode = RenderMode.ScreenSpaceOverlay;
        c.sortingOrder = order;
        var s = go.AddComponent<CanvasScaler>();
        s.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        s.referenceResolution = new Vector2(1920, 1080);
        s.matchWidthOrHeight = 0.5f;
        go.AddComponent<GraphicRaycaster>();
        return go;
    }

    /// Call each frame: if the window is narrower than 16:9 (or portrait), letterbox instead of
    /// vertically stretching the 1920x1080 reference canvas. Height-match when at/above that ratio.
    public static void FitAspect(GameObject canvas)
    {
        var s = canvas.GetComponent<CanvasScaler>();
        if (s == null) { return; }
        // Mathf.Max stops a zero height from dividing by zero. For 1280x1024 the ratio is 1.25,
        // below 1.778, so width is matched (0); for 2560x1080 it is about 2.37, so height is
        // matched (1).
        float ratio = (float)Screen.width / Mathf.Max(1, Screen.height);
        float target = ratio < (16f / 9f) ? 0f : 1f;
        if (!Mathf.Approximately(s.matchWidthOrHeight, target)) { s.matchWidthOrHeight = target; }
    }

    /// Anchor-based node in top-left reference space, y increases downward.
    public static GameObject Node(GameObject parent, string name, float x, float y, float w, float h)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        var r = go.AddComponent<RectTransform>();
        // With anchors and pivot at the parent's top-left, anchoredPosition is an offset from that
        // corner. Negating y makes positive values move down, so y=100 becomes -100.
        r.anchorMin = new Vector2(0, 1); r.anchorMax = new Vector2(0, 1); r.pivot = new Vector2(0, 1);
        r.anchoredPosition = new Vector2(x, -y); r.sizeDelta = new Vector2(w, h);
        return go;
    }

    /// A full-screen stretched child that pages build inside.
    public static GameObject Page(GameObject parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        var r = go.AddComponent<RectTransform>();
        r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one;
        r.offsetMin = Vector2.zero; r.offsetMax = Vector2.zero;
        return go;
    }

    /// <summary>
    /// Stretches a 60% black image over the whole page. Because it is a raycast target, it takes
    /// pointer clicks that would otherwise reach elements drawn beneath it. Moving it to the first
    /// sibling draws it behind the page's other children.
    /// </summary>
    public static void Shade(GameObject page)
    {
        var bg = new GameObject("Shade");
        bg.transform.SetParent(page.transform, false);
        var r = bg.AddComponent<RectTransform>();
        r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one;
        r.offsetMin = Vector2.zero; r.offsetMax = Vector2.zero;
        var i = bg.AddComponent<Image>();
        i.color = new Color(0f, 0f, 0f, 0.6f);
        i.raycastTarget = true;
        bg.transform.SetAsFirstSibling();
    }

    public static Image Box(GameObject parent, float x, float y, float w, float h, Color c)
    {
        var n = Node(parent, "Box", x, y, w, h);
        var i = n.AddComponent<Image>();
        // Decorative boxes are not raycast targets, so they never intercept clicks meant for
        // controls.
        i.color = c; i.raycastTarget = false;
        return i;
    }

    public static TextMeshProUGUI Text(GameObject parent, float x, float y, float w, float h, string s, float size, Color c,
        TextAlignmentOptions align = TextAlignmentOptions.TopLeft, bool bold = false)
    {
        var n = Node(parent, "Text", x, y, w, h);
        var t = n.AddComponent<TextMeshProUGUI>();
        // When no font was found, the component keeps its default font.
        if (Font != null) { t.font = Font; }
        t.text = s; t.fontSize = size; t.color = c; t.alignment = align;
        t.raycastTarget = false; t.enableWordWrapping = true;
        if (bold) { t.fontStyle = FontStyles.Bold; }
        return t;
    }

    public static Button Btn(GameObject parent, float x, float y, float w, float h, string label, float size,
        System.Action onClick)
    {
        var n = Node(parent, "Btn " + label, x, y, w, h);
        var img = n.AddComponent<Image>();
        // White lets the ColorBlock tints below show as the actual button colours.
        img.color = Color.white;
        var b = n.AddComponent<Button>();
        var cb = b.colors;
        cb.normalColor = Accent;
        cb.highlightedColor = AccentHi;
        cb.pressedColor = new Color(0.8f, 0.42f, 0.28f);
        cb.selectedColor = Accent;
        cb.disabledColor = new Color(0.4f, 0.36f, 0.33f);
        cb.colorMultiplier = 1f;
        cb.fadeDuration = 0.08f;
        b.colors = cb;
        b.targetGraphic = img;
        Text(n, 0, 0, w, h, label, size, Color.white, TextAlignmentOptions.Center, true);
        // The managed lambda is cast into an Il2Cpp UnityAction. The try/catch logs an exception
        // from the handler instead of letting it escape the UI event.
        b.onClick.AddListener((UnityAction)((System.Action)(() =>
        {
            try { onClick(); } catch (Exception e) { Mod.Log.Error("button: " + e); }
        })));
        return b;
    }

    public static void SetLabel(Button b, string s)
    {
        // Finds the first text child, which is the label Btn created; does nothing if there is
        // none.
        var t = b.GetComponentInChildren<TextMeshProUGUI>();
        if (t) { t.text = s; }
    }

    // ---- text entry ----
    public static string EditBuffer = "";
    public static Action<string> OnEditDone;
    public static bool Editing;
    /// <summary>
    /// Default limit; TickEdit overwrites it with its max argument on every call.
    /// </summary>
    static int maxLen = 20;

    // Printable characters arrive through the keyboard device event stream, so shift/caps/alt-gr
    // produce correct symbols on any layout. Falls back to a shifted QWERTY scan if unavailable.
    static readonly Queue<char> typed = new Queue<char>();
    /// <summary>
    /// The text-input hook is attached at most once. A failure sets hookFailed, so no further
    /// attempts are made and the key-scan path stays in use.
    /// </summary>
    static bool hooked, hookFailed;
    /// <summary>
    /// Characters arriving while no edit is active are dropped.
    /// </summary>
    static void OnChar(char c) { if (Editing) { typed.Enqueue(c); } }

    /// <summary>
    /// Replaces any previous callback without invoking it. Clearing the queue keeps characters
    /// typed before this edit from being inserted.
    /// </summary>
    public static void BeginEdit(string current, Action<string> done)
    {
        EditBuffer = current ?? "";
        OnEditDone = done;
        Editing = true;
        typed.Clear();
        var kb = Keyboard.current;
        if (!hooked && !hookFailed && kb != null)
        {
            try { kb.onTextInput += (Il2CppSystem.Action<char>)(System.Action<char>)OnChar; hooked = true; }
            catch (Exception e) { hookFailed = true; Mod.Log.Warning("text input hook failed, using key scan: " + e.Message); }
        }
    }

    /// <summary>
    /// Unscaled time at which a held backspace next deletes.
    /// </summary>
    static float bsRepeatT;

    /// <summary>
    /// Word mode strips trailing spaces, then the run of non-spaces before them. For "hello world
    /// ", i falls from 13 to 11, then to 6, leaving "hello ".
    /// </summary>
    static void DeleteBack(bool word)
    {
        if (EditBuffer.Length == 0) { return; }
        if (!word) { EditBuffer = EditBuffer.Substring(0, EditBuffer.Length - 1); return; }
        int i = EditBuffer.Length;
        while (i > 0 && EditBuffer[i - 1] == ' ') { i--; }
        while (i > 0 && EditBuffer[i - 1] != ' ') { i--; }
        EditBuffer = EditBuffer.Substring(0, i);
    }

    public static void TickEdit(int max)
    {
        if (!Editing) { return; }
        maxLen = max;

        // A selected UI element would consume key presses, so clear the selection while editing.
        try
        {
            var es = EventSystem.current;
            if (es != null && es.currentSelectedGameObject != null) { es.SetSelectedGameObject(null); }
        }
        catch { }

        var kb = Keyboard.current;
        if (kb == null) { return; }
        bool ctrl = kb.leftCtrlKey.isPressed || kb.rightCtrlKey.isPressed;

        if (hooked)
        {
            while (typed.Count > 0)
            {
                char c = typed.Dequeue();
                // Skips characters below space and DEL.
                if (c < ' ' || c == '\u007f') { continue; }   // control characters; backspace is handled below
                // Once the buffer is full, all remaining queued characters are discarded rather
                // than kept for later frames.
                if (EditBuffer.Length >= maxLen) { typed.Clear(); break; }
                EditBuffer += c;
            }
        }
        else
        {
            // Fallback scan: shift affects only letters and minus, and caps lock is ignored.
            bool shift = kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed;
            for (Key k = Key.A; k <= Key.Z; k++)
            {
                if (kb[k].wasPressedThisFrame && EditBuffer.Length < maxLen)
                {
                    char ch = (char)('a' + (k - Key.A));
                    EditBuffer += shift ? char.ToUpper(ch) : ch;
                }
            }
            // Relies on Digit0 following Digit9 in the Key enum. k - Key.Digit1 indexes the array,
            // so Digit0 gives index 9, '0'.
            for (Key k = Key.Digit1; k <= Key.Digit0; k++)
            {
                if (kb[k].wasPressedThisFrame && EditBuffer.Length < maxLen)
                {
                    char[] unshifted = { '1', '2', '3', '4', '5', '6', '7', '8', '9', '0' };
                    EditBuffer += unshifted[k - Key.Digit1];
                }
            }
            if (kb.spaceKey.wasPressedThisFrame && EditBuffer.Length < maxLen) { EditBuffer += " "; }
            if (kb.minusKey.wasPressedThisFrame && EditBuffer.Length < maxLen) { EditBuffer += shift ? "_" : "-"; }
        }

        float now = Time.unscaledTime;
        // A fresh press deletes at once and waits 0.45 s. While held, it repeats every 0.035 s, or
        // every 0.12 s for Ctrl word-deletes. Unscaled time keeps repeat working when the time
        // scale is zero.
        if (kb.backspaceKey.wasPressedThisFrame) { DeleteBack(ctrl); bsRepeatT = now + 0.45f; }
        else if (kb.backspaceKey.isPressed && now >= bsRepeatT)
        {
            DeleteBack(ctrl);
            bsRepeatT = now + (ctrl ? 0.12f : 0.035f);
        }

        // Ctrl+V appends the system clipboard. A failed read counts as empty, newlines and tabs
        // are skipped, and the text is cut off at maxLen.
        if (ctrl && kb.vKey.wasPressedThisFrame)
        {
            string clip = "";
            try { clip = GUIUtility.systemCopyBuffer ?? ""; } catch { }
            foreach (char c in clip)
            {
                if (c < ' ') { continue; }
                if (EditBuffer.Length >= maxLen) { break; }
                EditBuffer += c;
            }
        }

        // Escape commits the same way as Enter; it does not restore the text from before the edit.
        if (kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame || kb.escapeKey.wasPressedThisFrame)
        {
            EndEdit();
        }
    }

    public static void EndEdit()
    {
        // The guard stops a second call from invoking the callback again. The callback stays
        // assigned after the edit ends.
        if (!Editing) { return; }
        Editing = false;
        typed.Clear();
        string s = EditBuffer.Trim();
        // An empty or whitespace-only entry becomes "Player".
        if (s.Length == 0) { s = "Player"; }
        OnEditDone?.Invoke(s);
    }
}
