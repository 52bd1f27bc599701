/*
 * Draws a HUD overlay on its own canvas: a circular minimap in the bottom left that turns with the
 * camera, with player dots and point-of-interest marks, plus edge arrows toward players whose
 * ghosts are off screen. Tick is the per-frame entry. It builds the canvas lazily, handles the F8
 * toggle and the zoom keys, and hides everything outside a started round or while a menu or panel
 * is open. It then updates arrows every frame and the minimap at 15 Hz. The minimap rescans points
 * of interest about once a second, and a point counts as found once the local player or any
 * player's target position comes within 45 m. OnSceneLoaded clears the per-scene dictionaries,
 * while arrows and dots live per player id until that player leaves the session.
 */
using System;
using System.Collections.Generic;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Il2Cpp;

namespace WanderNet;

/// <summary>Minimap and off screen arrows.</summary>
public static class Hud
{
    /// <summary>
    /// Flipped by F8 and read every Tick; it hides only the minimap root, so the edge arrows keep
    /// working while the map is off.
    /// </summary>
    public static bool MapOn = true;
    /// <summary>
    /// Diameter of the masked disc in canvas px; the rim image is 6 px wider, giving a 3 px border
    /// on each side.
    /// </summary>
    const float MapSize = 300f;
    /// <summary>
    /// Compared squared against flat XZ distance in Scan; the height difference is ignored.
    /// </summary>
    const float FindRange = 45f;
    /// <summary>
    /// Metres shown from the centre to the inner rim. Minus multiplies it by 1.4 up to 600, plus
    /// divides it down to 50, so from 150 two minus presses give 210 then 294.
    /// </summary>
    static float MapRange = 150f;

    /// <summary>
    /// A null canvas means nothing is built yet, and Tick uses that as its build check. mapInner is
    /// the masked disc, so every dot and mark parented to it is clipped to the circle.
    /// </summary>
    static GameObject canvas, mapRoot, mapInner;
    static Sprite circle, tri, castle;
    static Image castleImg;
    /// <summary>
    /// scanT is the unscaled time of the next point scan; scanStep counts scans so that agents are
    /// only checked on every third pass.
    /// </summary>
    static float scanT;
    static int scanStep;

    /// <summary>
    /// One edge arrow per player id. textT throttles label rebuilds to five per second, and text
    /// holds the last string so the label is only assigned when it changes.
    /// </summary>
    class Ptr { public GameObject root; public RectTransform arrow; public TextMeshProUGUI label; public float textT; public Image skull; public string text = ""; }
    class Dot { public GameObject go; public Image img; public RectTransform rt; }
    /// <summary>
    /// found only ever turns from false to true while the entry is tracked. pos is fixed at
    /// creation except for Treasure and Castle, which Scan refreshes.
    /// </summary>
    class Poi { public Vector3 pos; public Kind kind; public bool found; }
    /// <summary>
    /// Health covers both health boxes and max-health bonuses. Castle entries are drawn by
    /// castleImg rather than by a text mark.
    /// </summary>
    enum Kind : byte { Chest, Health, Station, Treasure, Upgrade, Castle }

    /// <summary>The downed icon, drawn once and cached. Null if drawing failed.</summary>
    static Sprite skull;
    /// <summary>
    /// Makes the draw a one-shot attempt, so after a failure skull stays null for the rest of the
    /// process.
    /// </summary>
    static bool skullLooked;
    public static Sprite Skull()
    {
        if (skullLooked) return skull;
        // The flag is set before drawing, so an exception still counts as looked and is not
        // retried on every call.
        skullLooked = true;
        try
        {
            skull = DrawSkull();
            Session.L("Downed icon: skull and crossbones");
        }
        catch (Exception e) { Session.L("Downed icon: none (" + e.Message + ")"); }
        return skull;
    }

    /// <summary>16 by 16 pixel skull and crossbones. Each pixel is drawn as a 4 by 4 block
    /// with point filtering, so the art stays crisp.</summary>
    static Sprite DrawSkull()
    {
        // '#' is bone, 'o' is a dark eye or nose pixel, and '.' is empty unless it touches a solid
        // cell, in which case it becomes rim.
        string[] rows =
        {
            "................",
            ".....######.....",
            "....########....",
            "...##########...",
            "...##oo##oo##...",
            "...##oo##oo##...",
            "....####o###....",
            ".....######.....",
            ".....#.##.#.....",
            "##............##",
            ".###........###.",
            "...###....###...",
            ".....######.....",
            "...###....###...",
            ".###........###.",
            "##............##",
        };
        // Coordinates outside the 16 by 16 grid count as empty, so the neighbour test at the
        // border needs no special case.
        bool Solid(int x, int y)
            => x >= 0 && y >= 0 && x < 16 && y < 16 && rows[y][x] != '.';

        // 16 cells times 4 px per cell.
        const int n = 64;
        var px = new Color32[n * n];
        var ivory = new Color32(245, 238, 225, 255);
        var ink = new Color32(25, 12, 8, 255);
        var clear = new Color32(0, 0, 0, 0);
        for (int y = 0; y < 16; y++)
        {
            for (int x = 0; x < 16; x++)
            {
                char c = rows[y][x];
                Color32 cc;
                if (c == '#') cc = ivory;
                else if (c == 'o') cc = ink;
                else
                {
                    // Pixels around the skull become a dark rim to read against bright ground.
                    bool rim = false;
                    // Scans the 3 by 3 neighbourhood. The break leaves only the inner loop, and
                    // the !rim condition ends the outer loop.
                    for (int dy = -1; dy <= 1 && !rim; dy++)
                        for (int dx = -1; dx <= 1; dx++)
                            if (Solid(x + dx, y + dy)) { rim = true; break; }
                    cc = rim ? ink : clear;
                }
                // Texture rows count up from the bottom, so grid row 0 lands on texture rows 60 to
                // 63.
                int ty = 15 - y; // rows[0] is the top
                for (int yy = 0; yy < 4; yy++)
                    for (int xx = 0; xx < 4; xx++)
                        px[(ty * 4 + yy) * n + x * 4 + xx] = cc;
            }
        }
        var tex = new Texture2D(n, n, TextureFormat.RGBA32, false)
            { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
        tex.SetPixels32(px);
        // No mipmaps are built, which keeps the point-filtered blocks sharp at any size.
        tex.Apply(false, false);
        // The sprite is cached for the process, so both the texture and the sprite are kept across
        // scene loads and hidden from the scene.
        UnityEngine.Object.DontDestroyOnLoad(tex);
        tex.hideFlags = HideFlags.HideAndDontSave;
        var sp = Sprite.Create(tex, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f), 100f);
        UnityEngine.Object.DontDestroyOnLoad(sp);
        sp.hideFlags = HideFlags.HideAndDontSave;
        return sp;
    }

    /// <summary>
    /// Red bold seconds. When no skull sprite exists, a text "X " is prefixed instead, so 12 gives
    /// "X 12s".
    /// </summary>
    public static string DownText(int secs)
        => "<color=#ff5a4a><b>" + (Skull() == null ? "X " : "") + secs + "s</b></color>";

    /// <summary>Per scene reset.</summary>
    public static void OnSceneLoaded()
    {
        // Forgets all tracked and found points for the new level, and scanT 0 makes the next Map
        // pass rescan at once. Player arrows and dots are not touched here.
        pois.Clear(); agentKind.Clear(); found.Clear(); scanT = 0; healthBoxes.Clear(); healthScanT = 0; orderDirty = true;
        cChests.Clear(); cStations.Clear(); cUpgrades.Clear(); cBonus.Clear();
        scanStep = 0;
    }

    /// <summary>
    /// Both counters are updated only at the end of Scan.
    /// </summary>
    public static int PoiCount;   // markers currently tracked
    public static int PoiFound;   // already discovered by someone

    /// <summary>
    /// Every part must hold. MyPos falls back to GM.gm.vm, so this check also keeps that read from
    /// touching a missing object.
    /// </summary>
    static bool InRun => Session.Active && Sync.Scene == "MAIN SCENE"
                         && GM.gm != null && GM.gm.vm != null && GM.gm.gameplayRoundStarted;

    // Sprites.

    static Sprite MakeSprite(Func<int, int, float> alpha)
    {
        // White texture whose alpha comes from the callback, clamped to 0..1. Callers tint it
        // through Image.color and may return a signed distance to get soft edges.
        var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false)
        { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
        for (int y = 0; y < 64; y++)
            for (int x = 0; x < 64; x++)
                tex.SetPixel(x, y, new Color(1, 1, 1, Mathf.Clamp01(alpha(x, y))));
        tex.Apply();
        UnityEngine.Object.DontDestroyOnLoad(tex);
        var sp = Sprite.Create(tex, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f), 100f);
        UnityEngine.Object.DontDestroyOnLoad(sp);
        return sp;
    }

    /// <summary>
    /// Child rect anchored and pivoted at the centre of its parent, so anchoredPosition is an
    /// offset from that centre.
    /// </summary>
    static RectTransform Centered(GameObject parent, string name, float w, float h)
    {
        var o = new GameObject(name);
        o.transform.SetParent(parent.transform, false);
        var rt = o.AddComponent<RectTransform>();
        rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.sizeDelta = new Vector2(w, h);
        rt.anchoredPosition = Vector2.zero;
        return rt;
    }

    // Build.

    static void Build()
    {
        // A circle for the rim and the dots.
        circle = MakeSprite(delegate (int x, int y)
        {
            float r = new Vector2(x - 31.5f, y - 31.5f).magnitude;
            // Gives a one pixel fade at the edge: r 31 gives alpha 0.5, and r 30.5 or less gives
            // full alpha.
            return 31.5f - r; // soft edge
        });

        // A castle for the throne.
        castle = MakeSprite(delegate (int x, int y)
        {
            // Keep on a 64 by 64 grid: the body spans rows 6 to 40, three crenels rise to row 56,
            // and the gate is cut out of the body.
            bool body = x >= 10 && x <= 53 && y >= 6 && y <= 40;
            bool crenels = y > 40 && y <= 56 && ((x >= 10 && x <= 20) || (x >= 27 && x <= 36) || (x >= 43 && x <= 53));
            bool gate = x >= 27 && x <= 36 && y >= 6 && y <= 20;
            return (body || crenels) && !gate ? 1f : 0f;
        });

        // The player direction arrow.
        tri = MakeSprite(delegate (int x, int y)
        {
            if (y < 6 || y > 58) return 0f;
            // The half width shrinks from 26 px at row 6 to 0 at row 58, so the tip points up. At
            // row 32 the half width is 13, and the +0.5 softens the slanted edges.
            float half = (58 - y) / 52f * 26f;
            return half - Mathf.Abs(x - 31.5f) + 0.5f;
        });

        canvas = G.Canvas("WanderNet Map", 140, true);

        // The minimap, bottom left.
        mapRoot = new GameObject("Minimap");
        mapRoot.transform.SetParent(canvas.transform, false);
        mapRT = mapRoot.AddComponent<RectTransform>();
        // Anchored at the bottom left corner and inset 18 px on both axes.
        mapRT.pivot = mapRT.anchorMin = mapRT.anchorMax = new Vector2(0f, 0f);
        mapRT.anchoredPosition = new Vector2(18, 18);
        mapRT.sizeDelta = new Vector2(MapSize, MapSize);

        var rim = Centered(mapRoot, "Rim", MapSize + 6, MapSize + 6).gameObject.AddComponent<Image>();
        rim.sprite = circle; rim.color = new Color(0.97f, 0.93f, 0.85f, 0.55f); rim.raycastTarget = false;
        rim.rectTransform.anchoredPosition = Vector2.zero;

        // The inner disc, masked.
        var disc = Centered(mapRoot, "Disc", MapSize, MapSize);
        var dimg = disc.gameObject.AddComponent<Image>();
        dimg.sprite = circle; dimg.color = new Color(0.06f, 0.05f, 0.04f, 0.72f); dimg.raycastTarget = false;
        // The disc is both the dark background and the clip for everything parented under
        // mapInner.
        var mask = disc.gameObject.AddComponent<Mask>(); mask.showMaskGraphic = true;
        mapInner = disc.gameObject;
        innerRT = disc;

        // A small N mark at the top.
        var nMark = G.Text(mapRoot, 0, 0, 40, 24, "N", 16, G.Muted, TextAlignmentOptions.Center, true);
        // Pinned top centre of the map root, 18 px above its top edge.
        nMark.rectTransform.pivot = new Vector2(0.5f, 1f); nMark.rectTransform.anchorMin = nMark.rectTransform.anchorMax = new Vector2(0.5f, 1f);
        nMark.rectTransform.anchoredPosition = new Vector2(0f, 18);

        // The local dot.
        meDot = NewDot(mapInner, 10f);

        // An enemy castle marker.
        var cs = Centered(mapInner, "EnemyCastle", 22, 22);
        castleImg = cs.gameObject.AddComponent<Image>();
        castleImg.sprite = castle; castleImg.color = new Color(0.95f, 0.22f, 0.18f); castleImg.raycastTarget = false;
        // Hidden until Map finds a living castle agent.
        cs.gameObject.SetActive(false);
    }
    static RectTransform mapRT, innerRT;
    static Dot meDot;                    // local dot, always centered
    /// <summary>
    /// Image without raycasts, so dots never take pointer events.
    /// </summary>
    static Dot NewDot(GameObject parent, float size)
    {
        var o = new GameObject("Dot"); o.transform.SetParent(parent.transform, false);
        var rt = o.AddComponent<RectTransform>();
        rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.sizeDelta = new Vector2(size, size);
        var img = o.AddComponent<Image>();
        img.sprite = circle; img.raycastTarget = false;
        return new Dot { go = o, img = img, rt = rt };
    }

    /// <summary>
    /// Called lazily by Pointers the first time an id is seen. The small root is what moves to the
    /// screen edge. The arrow rotates, the tag stays centred, the info label is pushed inward each
    /// frame, and the skull at (34, 22) shows only while a down timer runs.
    /// </summary>
    static Ptr NewPtr(byte id)
    {
        var o = new GameObject("Pointer"); o.transform.SetParent(canvas.transform, false);
        var root = o.AddComponent<RectTransform>();
        root.pivot = root.anchorMin = root.anchorMax = new Vector2(0.5f, 0.5f);
        root.sizeDelta = new Vector2(10, 10);

        // The game's edge pointer art, else the plain triangle.
        var art = GameArt();
        // Uses 70 px when the game's pointer art was found, else the 30 px triangle.
        var arrow = Centered(o, "Arrow", art.frame != null ? 70 : 30, art.frame != null ? 70 : 30);
        var img = arrow.gameObject.AddComponent<Image>();
        img.sprite = art.frame != null ? art.frame : tri; img.raycastTarget = false;
        img.color = Session.ColorOf(id); img.preserveAspect = true;

        // The tag over the arrow, black outline.
        var tagText = G.Text(o, 0, 0, 70, 40, Tag(id), 22, Color.white, TextAlignmentOptions.Center, true);
        var tagRt = tagText.rectTransform;
        tagRt.pivot = tagRt.anchorMin = tagRt.anchorMax = new Vector2(0.5f, 0.5f);
        tagRt.sizeDelta = new Vector2(70, 40); tagRt.anchoredPosition = Vector2.zero;
        // Outline only, no shadow.
        tagText.outlineWidth = 0.25f; tagText.outlineColor = new Color32(0, 0, 0, 255);

        // Starts empty; Pointers fills it, at most every 0.2 s.
        var infoText = G.Text(o, 0, 0, 160, 30, "", 15, Session.ColorOf(id), TextAlignmentOptions.Center, true);
        var infoRt = infoText.rectTransform;
        infoRt.pivot = infoRt.anchorMin = infoRt.anchorMax = new Vector2(0.5f, 0.5f);
        infoRt.sizeDelta = new Vector2(160, 30);
        infoText.richText = true; infoText.enableWordWrapping = false;

        var skullRt = Centered(o, "Skull", 30, 30);
        skullRt.anchoredPosition = new Vector2(34, 22);
        var skImg = skullRt.gameObject.AddComponent<Image>();
        skImg.sprite = Skull(); skImg.raycastTarget = false; skImg.preserveAspect = true;
        skullRt.gameObject.SetActive(false);

        // The tag text is not kept, because it is fixed at creation.
        return new Ptr { root = o, arrow = arrow, label = infoText, skull = skImg };
    }

    /// <summary>
    /// Ids are zero based on the wire and one based on screen, so id 0 shows "P1".
    /// </summary>
    public static string Tag(byte id) => "P" + (id + 1);

    // One tick. Input and layout.

    public static void Tick()
    {
        // Building waits while G.Font is null. On an exception it logs and returns, skipping the
        // rest of this tick.
        if (canvas == null)
        {
            if (G.Font == null) return;
            try { Build(); }
            catch (Exception e) { Mod.Log.Error("map build: " + e); return; }
        }
        G.FitAspect(canvas);

        // The toggle works only while a session is active.
        if (Keyboard.current != null && Keyboard.current.f8Key.wasPressedThisFrame && Session.Active)
        {
            MapOn = !MapOn;
            Mod.Toast(MapOn ? "Minimap on (F8)" : "Minimap off (F8)", 2f);
        }
        // Minus widens the range (zooms out) and equals or numpad plus narrows it.
        if (Keyboard.current != null && MapOn && Sync.Scene == "MAIN SCENE")
        {
            // Zoom. Minus and plus, main row or numpad. The new range is toasted.
            if (Keyboard.current.minusKey.wasPressedThisFrame || Keyboard.current.numpadMinusKey.wasPressedThisFrame)
            { MapRange = Mathf.Min(600f, MapRange * 1.4f); Mod.Toast($"Minimap: {MapRange:F0} m", 1.5f); }
            if (Keyboard.current.equalsKey.wasPressedThisFrame || Keyboard.current.numpadPlusKey.wasPressedThisFrame)
            { MapRange = Mathf.Max(50f, MapRange / 1.4f); Mod.Toast($"Minimap: {MapRange:F0} m", 1.5f); }
        }

        // Visibility.
        bool show = InRun && !Gate.PanelVisible && !Sync.InMenu && !Sync.EscMenuOpen;
        // Toggled only on change, so the canvas is not re-enabled every frame.
        if (canvas.activeSelf != show) canvas.SetActive(show);
        // While hidden, arrows, dots and scans all pause, so found flags do not advance behind
        // menus.
        if (!show) return;

        var cam = Camera.main;
        if (cam == null) return;

        // Pointers every frame.
        Perf.Begin(Perf.S.HudPtr);
        // Arrows and map are caught separately, so a failure in one still lets the other update.
        try { Pointers(cam); } catch (Exception e) { Mod.Log.Warning("pointers: " + e.Message); }
        Perf.End(Perf.S.HudPtr);

        if (mapRoot.activeSelf != MapOn) mapRoot.SetActive(MapOn);
        // 15 Hz.
        if (MapOn && Time.unscaledTime >= mapT)
        {
            // Scheduled on unscaled time, so pausing or slowing the game does not stop the
            // minimap.
            mapT = Time.unscaledTime + 1f / 15f;
            try { Map(cam); } catch (Exception e) { Mod.Log.Warning("minimap: " + e.Message); }
        }
    }
    static float mapT;

    /// <summary>
    /// Prefers the local visual's position and otherwise uses the vehicle transform. Both arrow
    /// distances and the map centre come from here.
    /// </summary>
    static Vector3 MyPos()
    {
        var tr = Ghosts.LocalVisual();
        return tr != null ? tr.position : GM.gm.vm.transform.position;
    }

    // Off screen arrows.

    static void Pointers(Camera cam)
    {
        // Scales the 46 px margin by the canvas scale, so the inset matches the scaled UI in
        // screen pixels.
        float sc = canvas.transform.localScale.x;
        float w = Screen.width, h = Screen.height;
        var center = new Vector2(w / 2f, h / 2f);
        float margin = 46f * sc;

        var me = MyPos();
        foreach (var p in Session.Players.Values)
        {
            if (!ptrs.TryGetValue(p.id, out var q)) { ptrs[p.id] = q = NewPtr(p.id); }
            // Only active ghosts in the main scene get an arrow; for anyone else the arrow is
            // hidden.
            bool seen = p.ghost != null && p.ghost.activeSelf && p.ghostScene == "MAIN SCENE";
            Vector3 wp = seen ? p.ghost.transform.position : Vector3.zero;
            Vector3 sp = seen ? cam.WorldToScreenPoint(wp) : Vector3.zero;

            // On screen means in front of the camera and inside the rectangle inset by the margin;
            // only players outside it get an arrow.
            bool onScreen = seen && sp.z > 0 && sp.x > margin && sp.x < w - margin && sp.y > margin && sp.y < h - margin;
            bool show = seen && !onScreen;
            if (q.root.activeSelf != show) q.root.SetActive(show);
            if (!show) continue;

            // Off screen ray to the screen edge.
            Vector2 to = new Vector2(sp.x, sp.y) - center;
            // A point behind the camera projects mirrored, so flipping the vector points the arrow
            // the right way.
            if (sp.z < 0) to = -to;                 // behind camera, invert
            // A direction too close to zero would give no angle, so it falls back to straight
            // down.
            if (to.sqrMagnitude < 1f) to = Vector2.down;

            // Scales the ray until it first meets the inset rectangle. On 1920 by 1080 with margin
            // 46 and to (1000, 100), the x factor 0.914 beats the y factor 4.94, so x lands at
            // 1874, which is 46 px from the right edge.
            float k = Mathf.Min((w / 2f - margin) / Mathf.Max(0.001f, Mathf.Abs(to.x)),
                                (h / 2f - margin) / Mathf.Max(0.001f, Mathf.Abs(to.y)));
            Vector2 pos = center + to * k;
            q.root.transform.position = new Vector3(pos.x, pos.y, 0f);

            // The arrow art points up, so subtracting 90 degrees turns it toward the ray, with a
            // rightward ray giving -90.
            float ang = Mathf.Atan2(to.y, to.x) * Mathf.Rad2Deg - 90f;
            q.arrow.localRotation = Quaternion.Euler(0, 0, ang);
            // Label placed inward in local px so it stays readable.
            Vector2 inward = -to.normalized;
            // The label sits 58 local px opposite the arrow, toward the screen centre, so it stays
            // on screen.
            q.label.rectTransform.anchoredPosition = inward * 58f;

            // Full 3D distance from MyPos to the ghost in metres.
            float dist = (wp - me).magnitude;
            // Text cached and compared, so unchanged frames cost nothing.
            bool ptrDown = p.hp <= 0f && p.inRound;
            if (Time.unscaledTime >= q.textT)
            {
                q.textT = Time.unscaledTime + 0.2f;
                // A negative result means no down timer. The string then adds only "down" when hp
                // is zero in a round.
                int secs = Revive.DownSecs(p);
                // Backdrop panel behind the tag and any down text.
                string txt = $"<mark=#000000A0 padding=\"6,6,1,1\">{dist:F0}m" + (secs >= 0 ? " " + DownText(secs) + " <color=#ff6a50><size=14>REVIVE</size></color>" : (ptrDown ? " <size=12>down</size>" : "")) + "</mark>";
                // Show the icon while the down timer runs.
                bool showSkull = secs >= 0 && q.skull != null && q.skull.sprite != null;
                if (q.skull != null && q.skull.gameObject.activeSelf != showSkull) q.skull.gameObject.SetActive(showSkull);
                // Assigning TMP text only on change avoids touching the label on unchanged frames.
                if (txt != q.text) { q.text = txt; q.label.text = txt; }
            }
        }

        // Copies the keys first so entries can be removed while iterating.
        var dead = new List<byte>(ptrs.Keys);
        foreach (var id in dead) if (!Session.Players.ContainsKey(id))
        { UnityEngine.Object.Destroy(ptrs[id].root); ptrs.Remove(id); }
    }

    // Minimap markers.

    /// <summary>World to map px. x right and z equals forward after the rotation; flat so it uses X and Z.</summary>
    static Vector2 ToMap(Vector3 world, Vector3 centre, float yaw)
    {
        // Flattened, so height never moves a marker.
        var d = world - centre; d.y = 0f;
        // Rotating by minus yaw puts camera forward on +z. With yaw 90, a point 10 m along +x maps
        // to (0, 10), straight up.
        d = Quaternion.Euler(0, -yaw, 0) * d;   // camera forward maps to map +z
        // At MapRange 150 one metre is one px; at 300 it is half a px, so 75 m maps to 37.5 px.
        return new Vector2(d.x, d.z) * (150f / MapRange); // 150 px to inner rim
    }

    /// <summary>
    /// Points beyond r are pulled onto the circle along the same direction; closer points pass
    /// through unchanged.
    /// </summary>
    static Vector2 Clamp(Vector2 v, float r) => v.sqrMagnitude > r * r ? v.normalized * r : v;

    /// <summary>
    /// Assumes Build ran and pointers are updated; centre and yaw are computed once and shared by
    /// dots, marks and the castle.
    /// </summary>
    static void Map(Camera cam)
    {
        // Camera yaw, so forward stays up on the map.
        var f = cam.transform.forward; f.y = 0;
        // A camera looking straight down has a zero flat forward, which falls back to yaw 0.
        float yaw = f.sqrMagnitude > 0.0001f ? Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg : 0f;
        var centre = MyPos();
        // Keeps the 8 px dots inside the 150 px mask, since 143 plus a 4 px radius is 147.
        const float EdgeLimit = 143f;

        // MyId 255 gets the colour of id 0.
        meDot.img.color = Session.ColorOf(Session.MyId == 255 ? (byte)0 : Session.MyId);
        meDot.rt.anchoredPosition = Vector2.zero;

        // Remote dots.
        foreach (var p in Session.Players.Values)
        {
            if (!dots.TryGetValue(p.id, out var d))
            {
                dots[p.id] = d = NewDot(mapInner, 8f);
                d.img.color = Session.ColorOf(p.id);
                orderDirty = true;
            }
            // Needs a received state as well as an active ghost in the main scene.
            bool seen = p.hasState && p.scene == "MAIN SCENE" && p.ghost != null && p.ghost.activeSelf;
            if (d.go.activeSelf != seen) d.go.SetActive(seen);
            if (!seen) continue;
            var col = Session.ColorOf(p.id);
            // Downed players fade to 40 percent alpha.
            if (p.hp <= 0 && p.inRound) col.a = 0.4f;          // downed players fade
            if (d.img.color != col) d.img.color = col;
            // Far players are pinned to the rim in their direction rather than dropped.
            d.rt.anchoredPosition = Clamp(ToMap(p.ghost.transform.position, centre, yaw), EdgeLimit);
        }
        // Drop departed players.
        var gone = new List<byte>(dots.Keys);
        foreach (var id in gone) if (!Session.Players.ContainsKey(id))
        { UnityEngine.Object.Destroy(dots[id].go); dots.Remove(id); }

        // POIs.
        if (Time.unscaledTime > scanT)
        {
            scanT = Time.unscaledTime + 1f; // rescan once a second, then refresh markers at 15 Hz
            Perf.Begin(Perf.S.HudScan); Scan(centre); Perf.End(Perf.S.HudScan);
        }

        bool haveCastle = false; Vector2 cpos = Vector2.zero; int shown = 0;
        // Unlike players and the castle, points beyond 146 px are skipped instead of clamped.
        const float POI_MAP_RANGE = 146f;
        float mapLimitSqr = POI_MAP_RANGE * POI_MAP_RANGE;
        foreach (var poi in pois.Values)
        {
            var mp = ToMap(poi.pos, centre, yaw);

            // The castle is clamped to 136 px and drawn by castleImg. With several castle entries,
            // the last one enumerated wins.
            if (poi.kind == Kind.Castle) { cpos = Clamp(mp, 136f); haveCastle = true; continue; }

            // Too far out to matter on the little map.
            if (mp.sqrMagnitude > mapLimitSqr) continue;
            TextMeshProUGUI mark;
            // The mark pool only grows; each new mark is created after the existing pins, so a
            // restack is requested.
            if (shown >= marks.Count)
            {
                var m = G.Text(mapInner, 0, 0, 24, 24, "", 17, Color.white, TextAlignmentOptions.Center, true);
                m.rectTransform.anchorMin = m.rectTransform.anchorMax = m.rectTransform.pivot = new Vector2(0.5f, 0.5f);
                m.rectTransform.sizeDelta = new Vector2(24, 24);
                m.enableWordWrapping = false;
                // Same outline as the pointer tag, no shadow.
                m.outlineWidth = 0.25f; m.outlineColor = new Color32(0, 0, 0, 255);
                marks.Add(m);
                orderDirty = true;
            }
            mark = marks[shown++];
            if (!mark.gameObject.activeSelf) mark.gameObject.SetActive(true);
            string wantText;
            Color wantColor;
            float wantSize;
            // Treasure always shows a red "!". Other points show "?" until found, then "X" in
            // their kind colour.
            if (poi.kind == Kind.Treasure)
            { wantText = "!"; wantColor = new Color(0.95f, 0.22f, 0.18f); wantSize = 22f; }   // caravan, urgent
            else
            { wantText = poi.found ? "X" : "?"; wantColor = poi.found ? KindColor(poi.kind) : new Color(0.85f, 0.82f, 0.76f, 0.9f); wantSize = 17f; }
            // Each property is written only when it differs, so steady frames leave the TMP
            // objects untouched.
            if (mark.text != wantText) mark.text = wantText;
            if (mark.color != wantColor) mark.color = wantColor;
            if (mark.fontSize != wantSize) mark.fontSize = wantSize;
            mark.rectTransform.anchoredPosition = mp;
        }
        // Pool entries past this pass's count are hidden rather than destroyed.
        for (int i = shown; i < marks.Count; i++)
            if (marks[i].gameObject.activeSelf) marks[i].gameObject.SetActive(false);

        // Castle marker always on the rim.
        if (castleImg.gameObject.activeSelf != haveCastle) castleImg.gameObject.SetActive(haveCastle);
        if (haveCastle) castleImg.rectTransform.anchoredPosition = cpos;

        // Put the pins back on top once new markers or dots were added.
        if (orderDirty)
        {
            // Later SetAsLastSibling calls end higher, so player dots sit above the local dot,
            // then the castle, then all marks.
            orderDirty = false;
            castleImg.transform.SetAsLastSibling();
            meDot.go.transform.SetAsLastSibling();
            foreach (var d in dots.Values) d.go.transform.SetAsLastSibling();
        }
    }

    /// <summary>
    /// Health and Station are green, Upgrade is blue, and anything else, in practice Chest, is
    /// gold.
    /// </summary>
    static Color KindColor(Kind k)
        => k == Kind.Health || k == Kind.Station ? new Color(0.45f, 0.9f, 0.45f)
         : k == Kind.Upgrade ? new Color(0.45f, 0.8f, 1f)
         : new Color(1f, 0.82f, 0.3f);

    /// <summary>Collect the level's points of interest and mark those any player came near as found.</summary>
    static void Scan(Vector3 me)
    {
        // Collects every key tracked on this pass; tracked keys missing from it are removed after
        // the agent step.
        var seen = new HashSet<nint>();

        // New objects outside a valid scene are skipped; moving ones get their position refreshed.
        void Track(Component comp, Kind kind)
        {
            // Entries are keyed by the native Pointer.
            if (comp == null) return;
            bool isNew = !pois.TryGetValue(comp.Pointer, out var poi);
            // Only new objects are checked for a valid scene, so an entry already tracked is kept
            // without this check.
            if (isNew && !comp.gameObject.scene.IsValid()) return;
            seen.Add(comp.Pointer);
            if (isNew) pois[comp.Pointer] = poi = new Poi { kind = kind };
            // Static kinds keep their first position, while treasure and castle agents are re-read
            // on every pass that tracks them.
            if (isNew || kind == Kind.Treasure || kind == Kind.Castle) poi.pos = comp.transform.position;
        }

        Registry.SeedOnce();
        scanStep++;
                // Absorbed chests and health boxes with destruction requested are left out, so
                // their entries drop on this pass.
                foreach (var c in Registry.Chests.Items) if (!c.absorbed) Track(c, Kind.Chest);

                foreach (var c in Registry.Stations.Items) Track(c, Kind.Station);

                foreach (var h in Registry.HealthBoxes.Items) if (!h.destructionRequested) Track(h, Kind.Health);

                foreach (var u in Registry.UpgradeItems()) Track(u, Kind.Upgrade);

                // Max-health bonuses share the Health kind and colour.
                foreach (var b in Registry.Bonuses.Items) Track(b, Kind.Health);

        var am = GM.gm.am;
        // Agents are scanned every third pass.
        bool dynamicTick = scanStep % 3 == 0;
        // Between agent passes, keep the treasure and castle markers.
        if (!dynamicTick)
            foreach (var e in pois)
                if (e.Value.kind == Kind.Treasure || e.Value.kind == Kind.Castle) seen.Add(e.Key);
        // Agent scanning runs on every third pass only. Between those passes the treasure and
        // castle keys are kept in seen, so their markers stay with their last positions.
        if (am != null && dynamicTick)
        {
            var all = am.allAgentsInGame;
            for (int i = 0; i < all.Count; i++)
            {
                var a = all[i];
                // Null or collected agents are skipped, so their entries drop when this pass ends.
                if (a == null || a.WasCollected) continue;
                // The classification is cached per agent pointer, including the empty "neither"
                // result, so each agent's names are lowercased once per scene.
                if (!agentKind.TryGetValue(a.Pointer, out var k))
                {
                    // Castle is tested first, so an enemy named like "castle chest" becomes "c".
                    // Any agent containing "giantcastle" is "c", and one containing "goblin" or
                    // "caravan" is "t".
                    var tag = (a.agentName + "|" + a.name).ToLowerInvariant();
                    k = tag.Contains("giantcastle") || (a.enemy && tag.Contains("castle")) ? "c"
                      : (tag.Contains("artifact") || tag.Contains("goblin") || tag.Contains("treasure")
                         || tag.Contains("loot") || tag.Contains("caravan") || tag.Contains("chest")) ? "t" : "";
                    agentKind[a.Pointer] = k;
                }
                // Only living agents are tracked, so a killed treasure or castle agent drops on
                // this pass.
                if (k == "t" && a.currentHP > 0) Track(a, Kind.Treasure);
                else if (k == "c" && a.currentHP > 0) Track(a, Kind.Castle);
            }
        }
        // Drop gone ones; keep found true so the decision survives a despawn.
        var drop = new List<nint>(pois.Keys);
        foreach (var k in drop) if (!seen.Contains(k)) pois.Remove(k);

        // Discovery is measured from MyPos and from each main-scene player's targetPos.
        var bases = new List<Vector3>(); bases.Add(me);
        foreach (var p in Session.Players.Values) if (p.hasState && p.scene == "MAIN SCENE") bases.Add(p.targetPos);
        float r2 = FindRange * FindRange; // 45 m, so walking past counts
        PoiFound = 0;
        foreach (var poi in pois.Values)
        {
            // Once found, a point is not tested again, and the first base in range is enough.
            if (!poi.found) foreach (var b in bases)
            {
                var d = b - poi.pos; d.y = 0;
                if (d.sqrMagnitude < r2) { poi.found = true; break; }
            }
            if (poi.found) PoiFound++;
        }
        // The found set outlives removals. If the same native pointer is tracked again later in
        // this scene, its new entry is marked found.
        foreach (var kv in pois) if (kv.Value.found) found.Add(kv.Key);
        else if (found.Contains(kv.Key)) kv.Value.found = true;
        PoiCount = pois.Count;
    }
    // Per scene lists, cleared on scene load.

    static readonly List<ResourceScriptV2> healthBoxes = new();
    static readonly List<ArtifactChest> cChests = new();
    static readonly List<HealthStation> cStations = new();
    static readonly List<VehicleUpgradePickup> cUpgrades = new();
    static readonly List<MaxHealthBonus> cBonus = new();
    static float healthScanT;

    struct Art { public Sprite frame; }
    /// <summary>
    /// artLooked makes the search one-shot. If no pointer art exists at that moment, frame stays
    /// null and every later arrow uses the triangle.
    /// </summary>
    static Art art; static bool artLooked;

    /// <summary>The game's own HUD art, cached from the world edge pointers.</summary>
    static Art GameArt()
    {
        if (artLooked) return art;
        artLooked = true;
        try
        {
            // FindObjectsOfTypeAll also returns inactive objects; the first pointer with a sprite
            // wins.
            foreach (var ep in Resources.FindObjectsOfTypeAll<EdgePointer>())
            {
                if (ep == null || ep.image == null || ep.image.sprite == null) continue;
                art.frame = ep.image.sprite;
                Mod.Log.Msg($"Player pointers use the game's pointer art ({ep.image.sprite.name})");
                break;
            }
        }
        catch (Exception e) { Mod.Log.Warning("pointer art: " + e.Message); }
        return art;
    }

    /// <summary>
    /// Keyed by the native pointer of the component or agent; cleared on scene load.
    /// </summary>
    static Dictionary<nint, Poi> pois = new();
    /// <summary>
    /// ptrs and dots are keyed by player id and are removed only when the player leaves the
    /// session, not on scene load.
    /// </summary>
    static Dictionary<byte, Ptr> ptrs = new();
    static Dictionary<byte, Dot> dots = new();
    /// <summary>
    /// Pool of mark labels reused in order on each Map pass.
    /// </summary>
    static List<TextMeshProUGUI> marks = new();
    /// <summary>
    /// Cached agent kind per native pointer: "c" for castle, "t" for treasure, "" for neither.
    /// </summary>
    static Dictionary<nint, string> agentKind = new();
    /// <summary>
    /// Pointers discovered during this scene, kept even after their entries are dropped.
    /// </summary>
    static HashSet<nint> found = new();
    // Set when new markers or dots were added, so the pins go back on top.
    static bool orderDirty = true;
}
