using System.Collections.Generic;
using Il2Cpp;
using Il2CppInterop.Runtime.Injection;
using Il2CppRNGNeeds;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using GM = Il2Cpp.GM;

namespace WanderNet;

/// <summary>
/// The creative menu for arcade runs: U opens it. Alone, the game pauses behind it. In co-op it keeps running.
///
/// Relics — every relic in the game. They are added the way a chest does it (ArtifactSystem.GetArtifact),
/// removed, and reordered with SetSiblingIndex.
/// Weapons — added, swapped and removed through Armory.
/// Player level and tier — the game's own methods: GM.GrantProgressLevels and
/// GM.TestingUtilityUpgradeVehicleTier.
/// </summary>
public static partial class Creative
{
    /// <summary>
    /// False until the first successful Open has built the panel.
    /// </summary>
    public static bool IsOpen => panel != null && panel.activeSelf;

    // ------------------------------------------------------------------ relic catalogue

    sealed class Relic
    {
        public string name;
        public GameObject prefab;
        public Sprite icon;
        public bool rare;
    }

    /// <summary>Built once, on the first open.</summary>
    static List<Relic> catalogue;
    /// <summary>
    /// Relic name to each pool list it was taken from and the exact item removed, so GiveBackToPool
    /// can put that same item back. Cleared on every scene load.
    /// </summary>
    static readonly Dictionary<string, List<(ProbabilityList<GameObject> list, ProbabilityItem<GameObject> item)>> taken
        = new Dictionary<string, List<(ProbabilityList<GameObject>, ProbabilityItem<GameObject>)>>();

    /// <summary>Every relic asset in the game (prefabs, not scene instances), one per name.
    /// Sorted by name so the grid keeps its order.</summary>
    static void LoadCatalogue()
    {
        // An empty catalogue is rebuilt on the next call instead of being kept.
        if (catalogue != null && catalogue.Count > 0) return;
        // Sorted dictionary doubles as the name dedupe.
        var byName = new SortedDictionary<string, Relic>(System.StringComparer.OrdinalIgnoreCase);
        foreach (var a in Resources.FindObjectsOfTypeAll<Artifact>())
        {
            if (a == null || a.gameObject.scene.IsValid()) continue; // assets only: not loaded scenes, not instantiated runs
            var gname = a.gameObject.name;
            // The first asset found for a name wins. The comparer ignores case, so names differing
            // only in case count as one relic.
            if (byName.ContainsKey(gname)) continue;
            Sprite icon = null;
            // Reading the icon can throw. The relic is still listed, with a null icon that the
            // grid draws transparent.
            try { icon = a.icon != null ? a.icon.sprite : null; } catch { }
            byName[gname] = new Relic { name = gname, prefab = a.gameObject, icon = icon, rare = a.rare };
        }
        catalogue = new List<Relic>(byName.Values);
        Mod.Log.Msg($"Creative menu: {catalogue.Count} relics in the game");
    }

    // ------------------------------------------------------------------ UI state

    enum Tab { Relics, Weapons, Player, Castle }
    static Tab tab = Tab.Relics;

    static GameObject canvas, panel;
    /// <summary>
    /// Indexed by (int)Tab, so the four entries must follow the enum order.
    /// </summary>
    static readonly GameObject[] pages = new GameObject[4];
    static readonly Button[] tabBtns = new Button[4];

    // Relics page
    const int OwnedRows = 12;
    static readonly GameObject[] ownedRow = new GameObject[OwnedRows];
    static readonly Image[] ownedIcon = new Image[OwnedRows];
    static readonly Image[] ownedBg = new Image[OwnedRows];
    static readonly TextMeshProUGUI[] ownedName = new TextMeshProUGUI[OwnedRows];
    static readonly Button[] ownedUp = new Button[OwnedRows], ownedDown = new Button[OwnedRows], ownedX = new Button[OwnedRows];
    static TextMeshProUGUI ownedTitle, searchText;
    const int GridCols = 5, GridRows = 6;
    static readonly Button[] cell = new Button[GridCols * GridRows];
    static readonly Image[] cellIcon = new Image[GridCols * GridRows];
    static readonly TextMeshProUGUI[] cellName = new TextMeshProUGUI[GridCols * GridRows];
    static readonly Relic[] cellRelic = new Relic[GridCols * GridRows];
    static string search = "";
    /// <summary>
    /// Starts null so the first Tick with the menu open marks it dirty.
    /// </summary>
    static string searchShown; // searchbox guard — see RefreshRelics

    // drag-to-reorder in the owned list
    static RectTransform ownedArea, gridArea;
    /// <summary>
    /// dragFrom is an index into the owned list, -1 when no drag is running. The scroll values
    /// count whole rows from the top.
    /// </summary>
    static int ownedScroll, gridScroll, dragFrom = -1;
    static bool dirty;
    /// <summary>
    /// Time (unscaled) of the next forced Refresh. Tick refreshes when it passes, even without
    /// dirty.
    /// </summary>
    static float refreshAt;

    // Player / Castle page
    static TextMeshProUGUI levelText, levelNote, tierText, pauseNote, castleMsg;
    static float trackT;

    /// <summary>
    /// True only while this menu has set the time scale to zero itself.
    /// </summary>
    static bool paused;
    /// <summary>
    /// Level-ups added with +, granted in one call when the menu closes.
    /// </summary>
    static int pendingLevels;

    static readonly Color Solid = new Color(0.10f, 0.08f, 0.07f, 1f);
    static readonly Color RowCol = new Color(0.18f, 0.15f, 0.13f, 1f);
    static readonly Color RowHi = new Color(0.35f, 0.24f, 0.16f, 1f);
    static readonly Color Grey = new Color(1f, 1f, 1f, 0.25f);

    // panel box
    const float PX = 160f, PY = 70f, PW = 1600f, PH = 940f;
    /// <summary>
    /// Rows are 48 tall with a 6 gap. Hit tests divide by this, so it must match the row spacing.
    /// </summary>
    const float RowH = 54f;
}
