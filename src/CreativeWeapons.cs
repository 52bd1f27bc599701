/*
 * Builds and runs the Weapons tab of the creative menu, and adds test hooks for weapons and
 * relics. Installed weapons come from Armory.Installed and fill up to ten rows. Clicking a row
 * selects it, and the next grid pick then goes through Armory.Swap instead of Armory.Add. The grid
 * lists Armory.Catalogue filtered by mount slot and scrolled with the wheel, with the same size as
 * the relic grid. WeaponsInput and RefreshWeapons are called from the shared Input and Refresh,
 * and every change sets the shared dirty flag.
 */
using System.Collections.Generic;
using Il2Cpp;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace WanderNet;

public static partial class Creative
{
    const int WRows = 10;
    static readonly Image[] wBg = new Image[WRows], wIcon = new Image[WRows];
    static readonly TextMeshProUGUI[] wName = new TextMeshProUGUI[WRows];
    static readonly Button[] wX = new Button[WRows];
    static readonly Button[] wCell = new Button[GridCols * GridRows];
    static readonly Image[] wCellIcon = new Image[GridCols * GridRows];
    static readonly TextMeshProUGUI[] wCellName = new TextMeshProUGUI[GridCols * GridRows];
    static readonly Armory.Weapon[] wCellWeapon = new Armory.Weapon[GridCols * GridRows];
    static readonly Button[] wFilter = new Button[5];
    static TextMeshProUGUI wTitle, wSlots, wMsg, wHint;
    static RectTransform wOwnedArea, wGridArea;
    /// <summary>
    /// selWeapon indexes Armory.Installed, with -1 meaning nothing is selected. wFilterSlot -1
    /// means all, and 0 to 3 follow the FRONT, SIDES, BACK and TOP buttons.
    /// </summary>
    static int wScroll, selWeapon = -1, wFilterSlot = -1;

    /// <summary>
    /// gx and gw are the relic page's right-panel position and width, so both pages share one
    /// layout.
    /// </summary>
    static void BuildWeapons(GameObject pg, float lx, float ly, float lw, float gx, float gw)
    {
        // --- YOUR WEAPONS ---
        G.Box(pg, lx, ly, lw, 740f, RowCol);
        wTitle = G.Text(pg, lx + 16f, ly + 10f, lw - 32f, 36f, "", 24f, G.Cream, TextAlignmentOptions.Left, true);
        wHint = G.Text(pg, lx + 16f, ly + 44f, lw - 32f, 26f, "Click a weapon to swap it · X removes it", 17f, G.Muted, TextAlignmentOptions.Left, false);
        wOwnedArea = G.Node(pg, "wOwnedArea", lx + 10f, ly + 80f, lw - 20f, WRows * RowH).GetComponent<RectTransform>();
        for (int i = 0; i < WRows; i++)
        {
            int row = i;
            float ry = ly + 80f + i * RowH;
            wBg[i] = G.Box(pg, lx + 10f, ry, lw - 20f, 48f, Solid);
            wIcon[i] = G.Box(pg, lx + 18f, ry + 3f, 42f, 42f, Color.white); wIcon[i].preserveAspect = true;
            wName[i] = G.Text(pg, lx + 72f, ry + 4f, 440f, 40f, "", 22f, G.Cream, TextAlignmentOptions.MidlineLeft, false);
            wX[i] = G.Btn(pg, lx + 522f, ry + 2f, 50f, 44f, "X", 24f, () =>
            {
                // The row is resolved at click time against a fresh installed list. Weapon rows do
                // not scroll, so the row number is the list index.
                var inst = Armory.Installed();
                if (row < inst.Count) { Armory.Remove(inst[row]); wMsg.text = ""; }
                // The selection is cleared because indices shift after a removal.
                selWeapon = -1;
                dirty = true; refreshAt = Time.unscaledTime + 0.05f;
            });
        }
        // Bottom line of the left panel: y = 240 + 940 − 200 − 44 = 936.
        wSlots = G.Text(pg, lx + 16f, ly + PH - 200f - 44f, lw - 32f, 34f, "", 18f, G.Muted, TextAlignmentOptions.Left, false);

        // --- ALL WEAPONS ---
        G.Box(pg, gx, ly, gw, 740f, RowCol);
        G.Text(pg, gx + 16f, ly + 10f, 300f, 36f, "ALL WEAPONS", 24f, G.Cream, TextAlignmentOptions.Left, true);
        // filter by mount slot
        string[] labels = { "ALL", "FRONT", "SIDES", "BACK", "TOP" };
        // Filter width: (910 − 280 − 32) / 5 = 119.6 for the relic page's width.
        float fw = (gw - 280f - 32f) / 5f;
        for (int f = 0; f < 5; f++)
        {
            int slot = f - 1; // -1..3
            wFilter[f] = G.Btn(pg, gx + 260f + f * (fw + 8f), ly + 6f, fw, 44f, labels[f], 20f, () =>
            {
                // Scroll resets to 0 because the filtered list changes length.
                wFilterSlot = slot; wScroll = 0; dirty = true;
            });
        }
        G.Text(pg, gx + 16f, ly + 52f, gw - 32f, 26f, "Click a weapon to add it to a free slot (or to swap in for the one you selected) · mouse wheel scrolls", 17f, G.Muted, TextAlignmentOptions.Left, false);
        wGridArea = G.Node(pg, "wGridArea", gx + 10f, ly + 84f, gw - 20f, GridRows * 110f).GetComponent<RectTransform>();
        float cw = (gw - 20f - (GridCols - 1) * 8f) / GridCols;
        for (int i = 0; i < wCell.Length; i++)
        {
            int idx = i;
            float cx = gx + 10f + (i % GridCols) * (cw + 8f);
            float cy = ly + 84f + (i / GridCols) * 110f;
            wCell[i] = G.Btn(pg, cx, cy, cw, 102f, "", 16f, () => PickWeapon(wCellWeapon[idx]));
            var lbl = wCell[i].GetComponentInChildren<TextMeshProUGUI>(); if (lbl != null) lbl.gameObject.SetActive(false);
            wCellIcon[i] = G.Box(wCell[i].gameObject, (cw - 56f) / 2f, 4f, 56f, 56f, Color.white);
            wCellIcon[i].preserveAspect = true;
            wCellName[i] = G.Text(wCell[i].gameObject, 4f, 60f, cw - 8f, 40f, "", 15f, Color.white, TextAlignmentOptions.Center, false);
        }
        wMsg = G.Text(pg, gx + 16f, ly + PH - 200f - 44f, gw - 32f, 34f, "", 18f, G.AccentHi, TextAlignmentOptions.Left, false);
    }

    static void PickWeapon(Armory.Weapon w)
    {
        if (w == null) return;
        var inst = Armory.Installed();
        // A swap is used only when the selection still points at an installed weapon; otherwise
        // the pick is an add.
        Module2 target = selWeapon >= 0 && selWeapon < inst.Count ? inst[selWeapon] : null;
        // Armory returns null on success or a reason string, and the reason is shown as the
        // message.
        string why = target != null ? Armory.Swap(target, w) : Armory.Add(w);
        wMsg.text = why ?? (target != null ? "Swapped in " + w.name + "." : "Added " + w.name + ".");
        // On failure the selection is kept, so another weapon can be tried against the same slot.
        if (why == null) selWeapon = -1;
        dirty = true; refreshAt = Time.unscaledTime + 0.05f;
    }

    static void WeaponsInput(Mouse m)
    {
        Vector2 sp = m.position.ReadValue();
        float scroll = m.scroll.ReadValue().y;
        // Only the grid scrolls. The installed list is fixed at ten rows.
        if (Mathf.Abs(scroll) > 0.01f && Over(wGridArea, sp, out _))
        {
            wScroll = Mathf.Max(0, wScroll + (scroll > 0 ? -1 : 1));
            dirty = true;
        }
        if (m.leftButton.wasPressedThisFrame && Over(wOwnedArea, sp, out Vector2 lp))
        {
            // Clicks are taken only left of the X button, which starts 512 units into the area.
            if (lp.x - wOwnedArea.rect.xMin < 500f)
            {
                int slot = Mathf.FloorToInt((wOwnedArea.rect.yMax - lp.y) / RowH);
                if (slot >= 0 && slot < WRows && slot < Armory.Installed().Count)
                {
                    // Clicking the selected row again cancels the swap.
                    selWeapon = selWeapon == slot ? -1 : slot;
                    dirty = true;
                }
            }
        }
    }

    static void RefreshWeapons()
    {
        var inst = Armory.Installed();
        // Drops the selection if the installed list has shrunk under it.
        if (selWeapon >= inst.Count) selWeapon = -1;
        wTitle.text = $"YOUR WEAPONS ({inst.Count})";
        wHint.text = selWeapon >= 0 ? "Swapping out " + Armory.DisplayName(inst[selWeapon]) + " - pick one on the right (click it again to cancel)"
                                    : "Click a weapon to swap it · X removes it";
        wSlots.text = Armory.SlotSummary();
        var have = new HashSet<string>();
        // Ids of installed weapons, used to grey out their grid cells.
        foreach (var a in inst) have.Add(Armory.IdOf(a));
        for (int i = 0; i < WRows; i++)
        {
            bool on = i < inst.Count;
            wBg[i].color = !on ? new Color(0, 0, 0, 0) : i == selWeapon ? RowHi : Solid;
            wX[i].gameObject.SetActive(on);
            wIcon[i].gameObject.SetActive(on);
            wName[i].text = on ? Armory.DisplayName(inst[i]) + "  <color=#b8ab98><size=17>" + Armory.SlotsOf(inst[i]) + "</size></color>" : "";
            if (on) { var s = Armory.IconOf(inst[i]); wIcon[i].sprite = s; wIcon[i].color = s != null ? Color.white : new Color(0, 0, 0, 0); }
        }
        int filt = wFilterSlot;
        for (int f = 0; f < 5; f++)
        {
            var c = wFilter[f].colors;
            // Filter button f stands for slot f − 1, so ALL lights up when wFilterSlot is -1.
            c.normalColor = (f - 1) == filt ? G.AccentHi : G.Accent;
            wFilter[f].colors = c;
        }
        var list = new List<Armory.Weapon>();
        // Which weapons appear for the chosen slot is decided by Weapon.Fits.
        foreach (var w in Armory.Catalogue) if (w.Fits(filt)) list.Add(w);
        int rowCount = (list.Count + GridCols - 1) / GridCols;
        wScroll = Mathf.Clamp(wScroll, 0, Mathf.Max(0, rowCount - GridRows));
        for (int i = 0; i < wCell.Length; i++)
        {
            int item = wScroll * GridCols + i;
            var w = item < list.Count ? list[item] : null;
            wCellWeapon[i] = w;
            wCell[i].gameObject.SetActive(w != null);
            if (w == null) continue;
            // This local bool hides the class's relic pool dictionary of the same name inside the
            // loop.
            bool taken = have.Contains(w.id);
            wCell[i].interactable = !taken;
            wCellIcon[i].sprite = w.icon;
            wCellIcon[i].color = w.icon == null ? new Color(0, 0, 0, 0) : taken ? Grey : Color.white;
            wCellName[i].text = w.name + "\n<size=12>" + w.Slots + "</size>";
            wCellName[i].color = taken ? Grey : Color.white;
        }
    }

    public static string TestWeapons()
    {
        var sb = new System.Text.StringBuilder();
        // Summary reads as the catalogue count, then each installed weapon as [id:slots], then the
        // slot summary.
        sb.Append($"catalogue={Armory.Catalogue.Count} installed=");
        foreach (var a in Armory.Installed()) sb.Append($"[{Armory.IdOf(a)}:{Armory.SlotsOf(a)}]");
        sb.Append(" | ").Append(Armory.SlotSummary());
        return sb.ToString();
    }
    public static string TestAddWeapon(int index)
    {
        var cat = Armory.Catalogue;
        // An index past the catalogue size returns at once. Otherwise uninstalled weapons are
        // counted off, so index 0 adds the first one not installed.
        if (index >= cat.Count) return "none";
        foreach (var w in cat)
        {
            if (Armory.Has(w.id)) continue;
            // Reports Armory.Add's reason, or "ok" on success.
            if (index-- <= 0) return w.name + ": " + (Armory.Add(w) ?? "ok");
        }
        return "none";
    }
    public static string TestSwapFirst()
    {
        var inst = Armory.Installed();
        if (inst.Count == 0) return "no weapons";
        var target = inst[0];
        foreach (var w in Armory.Catalogue)
        {
            if (Armory.Has(w.id)) continue;
            // Picks the first uninstalled weapon that shares at least one mount slot with the
            // first installed weapon.
            if ((target.frontSlot && w.front) || (target.sideSlot && w.side) || (target.backSlot && w.back) || (target.topSlot && w.top))
                return Armory.IdOf(target) + " -> " + w.name + ": " + (Armory.Swap(target, w) ?? "ok");
        }
        return "no fit";
    }
    public static string TestRemoveFirstWeapon()
    {
        var inst = Armory.Installed();
        if (inst.Count == 0) return "no weapons";
        // The id is read before the weapon is removed.
        string id = Armory.IdOf(inst[0]);
        Armory.Remove(inst[0]);
        return "removed " + id;
    }

    // ------------------------------------------------------------------ test hooks

    public static void TestOpen() => Open();

    /// <summary>Smoke-test hook: adds a catalogue relic through the menu's own path and reports.</summary>
    public static string TestAdd(string name)
    {
        // Loads the catalogue, so a relic can be added before the menu was ever opened. Names must
        // match exactly, case included.
        LoadCatalogue();
        foreach (var r in catalogue)
            if (r.name == name) { Add(r); return name; }
        return "missing " + name;
    }
    public static void TestMove(int a, int b) => Move(a, b);
    public static void TestRemoveAt(int i)
    {
        var owned = Owned();
        if (i < owned.Count) Remove(owned[i]);
    }
    public static string TestOrder()
    {
        var sb = new System.Text.StringBuilder();
        int n = 1;
        foreach (var a in Owned()) sb.Append($" {n++}.{Clean(a.gameObject.name)}");
        return sb.ToString();
    }
    /// <summary>
    /// Queued levels are granted the next time Close runs with the menu open.
    /// </summary>
    public static void TestLevels(int n) => pendingLevels += n;
    /// <summary>
    /// Loading first makes the count valid before the menu has been opened.
    /// </summary>
    public static int CatalogueCount { get { LoadCatalogue(); return catalogue.Count; } }
}
