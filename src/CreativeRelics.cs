/*
 * Manages the relics the player holds and runs the arcade creative menu. Tick is called every
 * frame: it closes the menu outside an arcade run in "MAIN SCENE", toggles it with U, closes it
 * with Esc, keeps time stopped while paused, and sets the dirty flag that leads to Refresh. Owned
 * reads held relics from the scene, and Add, Remove and Move change that set and mark the page
 * dirty. Adding a relic takes its item out of the ArtifactSystem's normal and rare pools and
 * records it in taken, and removing the relic puts that same item back. Open builds the UI on its
 * first use, and Close restores the time scale and grants any deferred level-ups.
 */
using System.Collections.Generic;
using System.Linq;
using Il2Cpp;
using Il2CppRNGNeeds;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace WanderNet;

// Relic ownership and the arcade menu itself (open / close, build, tabs, per-frame input).
public static partial class Creative
{
    /// <summary>
    /// Next unscaled time at which Infinity may scan again; inf caches the replacement text once
    /// the first font has been checked.
    /// </summary>
    static float infT;
    static string inf;

    // --------------------------------------------------------------- owned relics

    static string Clean(string n) => n.Replace("(Clone)", "").Trim();

    /// <summary>The relics the player holds, in slot order.</summary>
    static List<Artifact> Owned()
    {
        // Each call searches every active Artifact in the scene, so each caller (Has, Move, the X
        // buttons, Input) gets a fresh list.
        var owned = new List<Artifact>();
        foreach (var a in UnityEngine.Object.FindObjectsOfType<Artifact>())
        {
            if (a == null) continue;
            // Held relics are scene instances parented directly under an object named "ARTIFACTS";
            // catalogue prefabs have no valid scene and are skipped here.
            if (a.gameObject.scene.IsValid() && a.transform.parent != null && a.transform.parent.name == "ARTIFACTS")
                owned.Add(a);
        }
        // Sibling index gives slot order: relics at sibling indices 4, 1 and 2 come back in the
        // order 1, 2, 4. The list position, not the raw index, is the slot number the page shows.
        owned.Sort((x, y) => x.transform.GetSiblingIndex().CompareTo(y.transform.GetSiblingIndex()));
        return owned;
    }

    /// <summary>
    /// Compares cleaned instance names, so an instance named "Foo(Clone)" matches the catalogue
    /// name "Foo".
    /// </summary>
    static bool Has(string prefabName)
    {
        foreach (var a in Owned())
            if (Clean(a.gameObject.name) == prefabName) return true;
        return false;
    }

    // --------------------------------------------------------------- the pool

    static ProbabilityItem<GameObject> Find(ProbabilityList<GameObject> l, string name)
    {
        if (l == null) return null;
        // Linear scan of the pool. The first item whose cleaned prefab name matches is returned,
        // and null is returned when nothing matches.
        int n = l.ItemCount;
        for (int i = 0; i < n; i++)
        {
            var it = l.GetProbabilityItem(i);
            if (it != null && it.Value != null && Clean(it.Value.name) == name) return it;
        }
        return null;
    }

    /// <summary>In how many pools (normal, rare) a relic can still be offered, -1 if unknown.</summary>
    public static int PoolCount(string name)
    {
        var inst = ArtifactSystem.instance;
        if (inst == null) return -1;
        // Gives 0, 1 or 2, one for each of the normal and rare pools that still holds the name.
        return (Find(inst.artifacts, name) != null ? 1 : 0) + (Find(inst.rareArtifacts, name) != null ? 1 : 0);
    }

    /// <summary>A relic the player owns leaves the pool a chest draws from, like it was picked up in a
    /// run. Repeatable fallback rewards stay in it.</summary>
    static void TakeFromPool(GameObject prefab)
    {
        var inst = ArtifactSystem.instance;
        if (inst == null || prefab == null) return;
        string name = Clean(prefab.name);
        // Repeatable fallback rewards stay offered. If the check itself throws, the exception is
        // ignored and removal goes ahead.
        try { if (inst.IsRepeatableArtifactFallback(prefab)) return; } catch { }
        // Both pools are searched, so a relic listed in both is removed from each and gets two
        // records under its name.
        foreach (var l in new[] { inst.artifacts, inst.rareArtifacts })
        {
            try
            {
                var it = Find(l, name);
                if (it == null) continue;
                l.RemoveItem(it, true);
                // Probabilities are renormalised after the removal. A failure here is swallowed
                // and the record below is still kept.
                try { l.NormalizeProbabilities(); } catch { }
                // The removed item is kept, one record per pool, so the same object can be re-added later.
                if (!taken.TryGetValue(name, out var recs)) taken[name] = recs = new List<(ProbabilityList<GameObject>, ProbabilityItem<GameObject>)>();
                // The list and the exact removed item are stored so GiveBackToPool can re-add that
                // object to the same list.
                recs.Add((l, it));
                Session.L("Creative: " + name + " taken out of the relic pool (chests won't offer it)");
            }
            catch (System.Exception e) { Mod.Log.Warning("relic pool: " + e.Message); }
        }
    }

    static void GiveBackToPool(string name)
    {
        if (!taken.TryGetValue(name, out var recs)) return;
        // The records are dropped before re-adding, so a second call for the same name finds
        // nothing and returns.
        taken.Remove(name);
        foreach (var p in recs)
            try { if (Find(p.list, name) == null) { p.list.AddItem(p.item); try { p.list.NormalizeProbabilities(); } catch { } Session.L("Creative: " + name + " back in the relic pool"); } }
            catch (System.Exception e) { Mod.Log.Warning("relic pool: " + e.Message); }
    }

    /// <summary>
    /// Records point at pool lists that belonged to the previous scene, so they are discarded
    /// without giving anything back.
    /// </summary>
    public static void OnSceneLoaded() => taken.Clear();

    static void Remove(Artifact a)
    {
        if (a == null) return;
        Session.L("Creative: removed " + Clean(a.gameObject.name));
        // The pool return runs before Destroy, while the instance name can still be read.
        GiveBackToPool(Clean(a.gameObject.name));
        UnityEngine.Object.Destroy(a.gameObject);
        // Unity's Destroy takes effect after the current frame, so Owned can still list the relic
        // now. Setting refreshAt 0.05 s ahead forces a second Refresh once the object is gone.
        dirty = true; refreshAt = Time.unscaledTime + 0.05f;
    }

    static void Add(Relic r)
    {
        var inst = ArtifactSystem.instance;
        // Has blocks duplicates, which is why an owned relic's grid cell is greyed out and not
        // clickable.
        if (inst == null || r == null || Has(r.name)) return;
        try
        {
            // The relic is given through the game's own method using the catalogue prefab.
            // TakeFromPool runs only if this call does not throw.
            inst.GetArtifact(r.prefab);
            Session.L("Creative: added " + r.name);
            TakeFromPool(r.prefab); // the relic leaves the game's pool
        }
        catch (System.Exception e) { Mod.Log.Warning("creative add: " + e.Message); }
        // The page is marked dirty even when the add failed, so the grid shows the real state.
        dirty = true; refreshAt = Time.unscaledTime + 0.05f;
    }

    // ------------------------------------------------------------------ tick

    /// <summary>Per frame: only in an arcade run. U toggles the menu and Esc closes it.</summary>
    public static void Tick()
    {
        // Any state outside an arcade run in the main scene closes the menu, which also restores
        // the time scale and grants pending levels.
        if (!Arcade.On || Sync.Scene != "MAIN SCENE" || GM.gm == null || GM.gm.vm == null)
        {
            if (IsOpen) Close();
            return;
        }
        // Runs on every arcade frame, whether or not the menu is open.
        Infinity();
        // Armory.Track runs at most once per second of unscaled time.
        if (Time.unscaledTime > trackT) { trackT = Time.unscaledTime + 1f; Armory.Track(); } // every weapon change, ours or the player's, one resync
        var kb = Application.isFocused ? Keyboard.current : null;
        // Keyboard is null while the window is unfocused. U is ignored during a text edit so
        // typing it into the search box does not close the menu.
        if (kb != null && kb.uKey.wasPressedThisFrame && !G.Editing) { if (IsOpen) Close(); else Open(); }
        if (!IsOpen) return;
        if (kb != null && kb.escapeKey.wasPressedThisFrame && !G.Editing) { Close(); return; }
        // Reapplied every frame: if anything sets the time scale back above 0.01 while the menu is
        // paused, it is stopped again.
        if (paused && Time.timeScale > 0.01f) Time.timeScale = 0f; // keep it still: pickups and spawns off

        G.TickEdit(24);
        // searchShown holds the text drawn at the last refresh. A mismatch means the edit buffer
        // changed, so the search string is updated and the grid is redrawn.
        if (searchShown != (G.Editing ? G.EditBuffer : search))
        {
            if (G.Editing) search = G.EditBuffer;
            dirty = true;
        }
        Input();
        // Refresh runs when something is dirty, and otherwise every 0.5 s as a resync with changes
        // made elsewhere in the game.
        if (dirty || Time.unscaledTime > refreshAt) { dirty = false; refreshAt = Time.unscaledTime + 0.5f; Refresh(); }
    }

    /// <summary>Shows the reroll buttons' "99" as infinite.</summary>
    static void Infinity()
    {
        // Limits the scan to four times per second of unscaled time.
        if (Time.unscaledTime < infT) return;
        infT = Time.unscaledTime + 0.25f;
        try
        {
            foreach (var b in UnityEngine.Object.FindObjectsOfType<RerollButton>())
            {
                if (b == null || !b.gameObject.activeInHierarchy) continue;
                foreach (var t in b.GetComponentsInChildren<TMP_Text>(true))
                {
                    // Any reroll text containing "99" is rewritten, so a label reading "99"
                    // becomes "∞".
                    if (t == null || t.text == null || !t.text.Contains("99")) continue;
                    // The first font checked decides for the whole session: "∞" if it has the
                    // glyph, otherwise "INF".
                    if (inf == null) inf = t.font != null && t.font.HasCharacter('∞', false, false) ? "∞" : "INF";
                    t.text = t.text.Replace("99", inf);
                }
            }
        }
        catch { }
    }

    static void Open()
    {
        // The UI is built on the first open. Without G.Font, Open returns and the menu stays
        // closed until the next press of U.
        if (canvas == null)
        {
            if (G.Font == null) return;
            LoadCatalogue();
            Build();
        }
        panel.SetActive(true);
        ShowTab(tab);
        // The game pauses only when Gate.Alone says so. In co-op time keeps running.
        paused = Gate.Alone;
        // If time is already stopped, 1 is saved instead, so that closing the menu does not leave
        // the game frozen.
        if (paused) { savedScale = Time.timeScale > 0.01f ? Time.timeScale : 1f; Time.timeScale = 0f; }
        dirty = true;
    }

    static float savedScale = 1f;

    public static void Close()
    {
        // Returns at once when the menu is not shown, so Tick may call Close on every frame
        // outside a run.
        if (panel == null || !panel.activeSelf) return;
        // Drag, weapon selection and the castle message are reset so the next open starts clean.
        if (G.Editing) G.EndEdit();
        panel.SetActive(false);
        dragFrom = -1;
        selWeapon = -1;
        if (castleMsg != null) castleMsg.text = "";
        if (paused) { Time.timeScale = savedScale; paused = false; }
        // Level-ups owed by + are granted once the menu closes.
        if (pendingLevels > 0 && GM.gm != null)
        {
            // The counter is zeroed before the grant, so a throwing grant is not repeated on the
            // next close.
            int n = pendingLevels;
            pendingLevels = 0;
            try { GM.gm.GrantProgressLevels(n); Session.L($"Creative: +{n} level-ups"); }
            catch (System.Exception e) { Mod.Log.Warning("creative levels: " + e.Message); }
        }
    }

    // ------------------------------------------------------------------ build

    static void Build()
    {
        // Everything is created once and kept. The panel is hidden at the end, and Open shows it.
        canvas = G.Canvas("WanderNet Creative", 980, true);
        G.FitAspect(canvas);
        panel = G.Node(canvas, "panel", 0f, 0f, 1920f, 1080f);
        G.Box(panel, PX, PY, PW, PH, Solid);

        G.Text(panel, 190f, 88f, 900f, 50f, "ARCADE  ·  CREATIVE", 38f, G.Cream, TextAlignmentOptions.Left, true);
        pauseNote = G.Text(panel, 860f, 96f, 870f, 40f, "", 20f, G.Muted, TextAlignmentOptions.Right, false);

        string[] labels = { "RELICS", "WEAPONS", "PLAYER LEVEL", "CASTLE LEVEL" };
        for (int i = 0; i < 4; i++)
        {
            // Copy of the loop variable, so each tab button's closure keeps its own index.
            int idx = i;
            tabBtns[i] = G.Btn(panel, 190f + i * 390f, 150f, 370f, 64f, labels[i], 28f, () => ShowTab((Tab)idx));
        }
        for (int i = 0; i < 4; i++)
            pages[i] = G.Node(panel, "page" + i, 0f, 0f, 1920f, 1080f);

        // --- RELICS page ---
        var r = pages[0];
        float lx = 190f, ly = 240f, lw = 600f;
        G.Box(r, lx, ly, lw, 740f, RowCol);
        ownedTitle = G.Text(r, lx + 16f, ly + 10f, lw - 32f, 36f, "", 24f, G.Cream, TextAlignmentOptions.Left, true);
        G.Text(r, lx + 16f, ly + 44f, lw - 32f, 26f, "Drag a relic (or ^ v) to change its slot · X removes it", 17f, G.Muted, TextAlignmentOptions.Left, false);
        // This rect covers all twelve rows and is used only for hit-testing in Input.
        ownedArea = G.Node(r, "ownedArea", lx + 10f, ly + 80f, lw - 20f, OwnedRows * RowH).GetComponent<RectTransform>();
        for (int i = 0; i < OwnedRows; i++)
        {
            int row = i;
            // Row top: row 3 sits at 240 + 80 + 3 × 54 = 482.
            float ry = ly + 80f + i * RowH;
            ownedBg[i] = G.Box(r, lx + 10f, ry, lw - 20f, 48f, Solid);
            ownedRow[i] = ownedBg[i].gameObject;
            ownedIcon[i] = G.Box(r, lx + 18f, ry + 3f, 42f, 42f, Color.white); ownedIcon[i].preserveAspect = true;
            ownedName[i] = G.Text(r, lx + 72f, ry + 4f, 330f, 40f, "", 22f, G.Cream, TextAlignmentOptions.MidlineLeft, false);
            // The relic index is computed at click time from the current ownedScroll, so after
            // scrolling the same row button acts on a different relic.
            ownedUp[i] = G.Btn(r, lx + 410f, ry + 2f, 50f, 44f, "^", 26f, () => Move(ownedScroll + row, ownedScroll + row - 1));
            ownedDown[i] = G.Btn(r, lx + 466f, ry + 2f, 50f, 44f, "v", 26f, () => Move(ownedScroll + row, ownedScroll + row + 1));
            ownedX[i] = G.Btn(r, lx + 522f, ry + 2f, 50f, 44f, "X", 24f, () => { var owned = Owned(); int j = ownedScroll + row; if (j < owned.Count) Remove(owned[j]); });
        }
        float rx = lx + lw + 30f, rw = PW - lw - 90f;
        G.Box(r, rx, ly, rw, 740f, RowCol);
        G.Text(r, rx + 16f, ly + 10f, 300f, 36f, "ALL RELICS", 24f, G.Cream, TextAlignmentOptions.Left, true);
        // The search field is a button. The first click starts editing with the current text and a
        // second click ends it. Typed text is read from G.EditBuffer in Tick, not through this
        // callback.
        searchText = G.Btn(r, rx + 260f, ly + 6f, rw - 280f, 44f, "", 22f, () =>
        {
            if (G.Editing) { G.EndEdit(); return; }
            G.BeginEdit(search, s => { });
        }).GetComponentInChildren<TextMeshProUGUI>();
        G.Text(r, rx + 16f, ly + 52f, rw - 32f, 26f, "Click a relic to add it · greyed out = you already have it · mouse wheel scrolls", 17f, G.Muted, TextAlignmentOptions.Left, false);
        gridArea = G.Node(r, "gridArea", rx + 10f, ly + 84f, rw - 20f, GridRows * 110f).GetComponent<RectTransform>();
        // Cell width: with rw = 1600 − 600 − 90 = 910, it is (910 − 20 − 4 × 8) / 5 = 171.6.
        float gcw = (rw - 20f - (GridCols - 1) * 8f) / GridCols;
        for (int i = 0; i < cell.Length; i++)
        {
            int idx = i;
            float cx = rx + 10f + (i % GridCols) * (gcw + 8f);
            float cy = ly + 84f + (i / GridCols) * 110f;
            cell[i] = G.Btn(r, cx, cy, gcw, 102f, "", 16f, () => Add(cellRelic[idx]));
            // The button's own label is hidden; the icon and name added below take its place.
            var lbl = cell[i].GetComponentInChildren<TextMeshProUGUI>(); if (lbl != null) lbl.gameObject.SetActive(false);
            cellIcon[i] = G.Box(cell[i].gameObject, (gcw - 56f) / 2f, 6f, 56f, 56f, Color.white); cellIcon[i].preserveAspect = true;
            cellName[i] = G.Text(cell[i].gameObject, 4f, 64f, gcw - 8f, 36f, "", 16f, Color.white, TextAlignmentOptions.Center, false);
        }

        BuildWeapons(pages[1], lx, ly, lw, rx, rw);

        // --- PLAYER page ---
        var pg = pages[2];
        levelText = G.Text(pg, PX, 370f, PW, 90f, "", 64f, G.Cream, TextAlignmentOptions.Center, true);
        // Minus first cancels queued level-ups. Only when none are queued does it lower
        // currentLevel and refresh the game's progress display.
        G.Btn(pg, 930f - 200f, 490f, 200f, 120f, "-", 80f, () =>
        {
            if (pendingLevels > 0) pendingLevels--;
            else if (GM.gm != null && GM.gm.currentLevel > 0) { GM.gm.currentLevel--; GM.gm.RefreshUpgradeProgressDisplay(); }
            dirty = true;
        });
        G.Btn(pg, 930f + 60f, 490f, 200f, 120f, "+", 80f, () => { pendingLevels++; dirty = true; });
        levelNote = G.Text(pg, 260f, 650f, 1400f, 160f, "", 24f, G.Muted, TextAlignmentOptions.Center, false);

        // --- CASTLE page ---
        var cg = pages[3];
        tierText = G.Text(cg, PX, 370f, PW, 90f, "", 64f, G.Cream, TextAlignmentOptions.Center, true);
        // Armory.Down returns a message to show, or null, in which case the success text is shown.
        G.Btn(cg, 930f - 200f, 490f, 200f, 120f, "-", 80f, () => { var why = Armory.Down(); castleMsg.text = why != null ? why : "Castle is one size smaller. Your weapons moved over."; dirty = true; });
        G.Btn(cg, 930f + 60f, 490f, 200f, 120f, "+", 80f, () =>
        {
            // The tier upgrade is queued through the game's testing method, and the message says
            // its choice appears after closing.
            try { GM.gm.TestingUtilityUpgradeVehicleTier(); Session.L($"Creative: castle upgrade queued (tier {GM.gm.currentTier})"); castleMsg.text = "The castle upgrade choice opens when you close this menu."; }
            catch (System.Exception e) { Mod.Log.Warning("creative tier: " + e.Message); }
            dirty = true;
        });
        G.Text(cg, 260f, 650f, 1400f, 120f, "+ opens the game's castle upgrade choice (pick A or B), like reaching the next size in a run.\n- takes your castle back one size; your weapons and relics stay.", 24f, G.Muted, TextAlignmentOptions.Center, false);
        castleMsg = G.Text(cg, 260f, 790f, 1400f, 60f, "", 26f, G.AccentHi, TextAlignmentOptions.Center, false);

        // Only the panel itself and the buttons catch clicks.
        foreach (var g in panel.GetComponentsInChildren<Graphic>(true))
            if (g.GetComponent<Button>() == null) g.raycastTarget = false;
        // After the loop, the panel's first child is made a raycast target again, so clicks on the
        // panel's empty area are caught by it.
        var bg = panel.transform.GetChild(0).GetComponent<Image>();
        bg.raycastTarget = true;

        panel.SetActive(false);
    }

    // ------------------------------------------------------------------ tabs

    static void ShowTab(Tab t)
    {
        // The tab is stored, so reopening the menu returns to the last page.
        tab = t;
        for (int i = 0; i < 4; i++)
        {
            pages[i].SetActive(i == (int)t);
            var c = tabBtns[i].colors; c.normalColor = i == (int)t ? G.AccentHi : G.Accent; tabBtns[i].colors = c;
        }
        // Leaving the Relics tab ends any search edit, so keys are not captured by a hidden field.
        if (G.Editing && t != Tab.Relics) G.EndEdit();
        dirty = true;
    }

    static bool Over(RectTransform rt, Vector2 screen, out Vector2 local)
    {
        local = default;
        // A null camera is passed, which matches a screen-space overlay canvas. The point must
        // then fall inside the rect. The local point is also returned for row math.
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(rt, screen, null, out local)) return false;
        return rt.rect.Contains(local);
    }

    static void Input()
    {
        var m = Mouse.current;
        if (m == null) return;
        // The Weapons tab has its own handler. The Player and Castle tabs use only buttons.
        if (tab == Tab.Weapons) { WeaponsInput(m); return; }
        if (tab != Tab.Relics) return;
        Vector2 sp = m.position.ReadValue();

        float scroll = m.scroll.ReadValue().y;
        if (Mathf.Abs(scroll) > 0.01f)
        {
            // The wheel moves one row per frame with any scroll, whatever its size, and wheel up
            // moves toward the top. Upper limits are clamped in RefreshRelics.
            int step = scroll > 0 ? -1 : 1;
            if (Over(ownedArea, sp, out _)) { ownedScroll = Mathf.Max(0, ownedScroll + step); dirty = true; }
            else if (Over(gridArea, sp, out _)) { gridScroll = Mathf.Max(0, gridScroll + step); dirty = true; }
        }

        // drag a relic row to reorder
        if (m.leftButton.wasPressedThisFrame && Over(ownedArea, sp, out Vector2 p))
        {
            // rows: the clicked row that isn't a button (not ^ v X at the right)
            if (p.x - ownedArea.rect.xMin < 390f) // not on the buttons
            {
                // Rows are counted down from the top edge: a point 120 units below yMax gives
                // floor(120 / 54) = slot 2.
                int slot = Mathf.FloorToInt((ownedArea.rect.yMax - p.y) / RowH);
                if (slot >= 0 && slot < OwnedRows && ownedScroll + slot < Owned().Count)
                { dragFrom = ownedScroll + slot; dirty = true; }
            }
        }
        if (dragFrom >= 0 && m.leftButton.wasReleasedThisFrame)
        {
            // The release is mapped even outside the list, and the row is clamped, so dropping
            // below the list lands on the last visible row.
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(ownedArea, sp, null, out Vector2 releasePt))
            {
                int slot = Mathf.Clamp(Mathf.FloorToInt((ownedArea.rect.yMax - releasePt.y) / RowH), 0, OwnedRows - 1);
                Move(dragFrom, ownedScroll + slot);
            }
            // The drag is cleared whether or not a move happened.
            dragFrom = -1;
            dirty = true;
        }
    }

    // ------------------------------------------------------------------ refresh

    static void Refresh()
    {
        if (pauseNote != null) pauseNote.text = (paused ? "Game paused" : "Co-op: the game keeps running") + " · U or Esc closes";
        if (tab == Tab.Relics) RefreshRelics();
        if (tab == Tab.Weapons) RefreshWeapons();
        var gm = GM.gm;
        if (tab == Tab.Player && gm != null)
        {
            levelText.text = $"LEVEL {gm.currentLevel}"
                           + (pendingLevels > 0 ? $"  <color=#f0a070>+{pendingLevels}</color>" : "");
            levelNote.text = (pendingLevels > 0 ? $"{pendingLevels} perk pick{(pendingLevels == 1 ? "" : "s")} will open when you close this menu.\n" : "")
                           + "- takes away level-ups you haven't used yet, then lowers your level number.\nPerks you already picked stay.";
        }
        if (tab == Tab.Castle && gm != null)
            tierText.text = $"CASTLE TIER {gm.currentTier}";
    }

    static void RefreshRelics()
    {
        // --- owned ---
        var owned = Owned();
        ownedTitle.text = $"YOUR RELICS ({owned.Count})";
        // Keeps the last page full: with 15 relics ownedScroll ranges 0 to 3, and with 12 or fewer
        // it is pinned at 0.
        ownedScroll = Mathf.Clamp(ownedScroll, 0, Mathf.Max(0, owned.Count - OwnedRows));
        var have = new HashSet<string>();
        foreach (var a in owned) have.Add(Clean(a.gameObject.name));

        for (int i = 0; i < OwnedRows; i++)
        {
            int k = ownedScroll + i;
            bool on = k < owned.Count;
            // Every row stays active. Rows with no relic get a transparent background and hidden
            // buttons and icon instead.
            ownedRow[i].SetActive(true);
            ownedBg[i].color = !on ? new Color(0, 0, 0, 0) : (k == dragFrom ? RowHi : Solid);
            ownedUp[i].gameObject.SetActive(on); ownedDown[i].gameObject.SetActive(on); ownedX[i].gameObject.SetActive(on);
            ownedIcon[i].gameObject.SetActive(on);
            ownedName[i].text = on ? $"{k + 1}. {Clean(owned[k].gameObject.name)}" : "";
            if (on)
            {
                // Reading the relic's icon is guarded, and a missing sprite shows as a transparent
                // image.
                Sprite sprite = null; try { sprite = owned[k].icon != null ? owned[k].icon.sprite : null; } catch { }
                ownedIcon[i].sprite = sprite;
                ownedIcon[i].color = sprite != null ? Color.white : new Color(0, 0, 0, 0);
            }
        }

        // --- catalogue ---
        searchShown = G.Editing ? G.EditBuffer : search;
        searchText.text = G.Editing ? "Search: " + G.EditBuffer + "_"
                          : (search.Length > 0 ? "Search: " + search + "  (click to change)" : "Click to search");
        // Case-insensitive substring match. An empty or blank query lists the whole catalogue.
        string q = (searchShown ?? "").Trim().ToLowerInvariant();
        var list = new List<Relic>();
        foreach (var r in catalogue)
            if (q.Length == 0 || r.name.ToLowerInvariant().Contains(q)) list.Add(r);
        // Ceiling division: 31 matches make 7 rows, so gridScroll ranges 0 to 1.
        int rowCount = (list.Count + GridCols - 1) / GridCols;
        gridScroll = Mathf.Clamp(gridScroll, 0, Mathf.Max(0, rowCount - GridRows));

        for (int i = 0; i < cell.Length; i++)
        {
            // With gridScroll at 1, the first cell shows list item 5.
            int item = gridScroll * GridCols + i;
            var r = item < list.Count ? list[item] : null;
            cellRelic[i] = r;
            cell[i].gameObject.SetActive(r != null);
            if (r == null) continue;
            bool alreadyOwned = have.Contains(r.name);
            cell[i].interactable = !alreadyOwned;
            cellIcon[i].sprite = r.icon;
            cellIcon[i].color = r.icon == null ? new Color(0, 0, 0, 0) : (alreadyOwned ? Grey : Color.white);
            // Rare relics get gold rich-text names.
            cellName[i].text = (r.rare ? "<color=#ffd166>" : "") + r.name + (r.rare ? "</color>" : "");
            cellName[i].color = alreadyOwned ? Grey : Color.white;
        }
    }

    static void Move(int from, int to)
    {
        var owned = Owned();
        // An invalid source does nothing, and the target is clamped, so moving the last relic down
        // is a no-op.
        if (from < 0 || from >= owned.Count) return;
        to = Mathf.Clamp(to, 0, owned.Count - 1);
        if (to == from) return;
        // take the destination relic's sibling index
        int destSlot = owned[to].transform.GetSiblingIndex();
        owned[from].transform.SetSiblingIndex(destSlot);
        Session.L($"Creative: moved {Clean(owned[from].gameObject.name)} to slot {to + 1}");
        dirty = true;
    }
}
