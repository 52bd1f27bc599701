/*
 * Builds a weapon catalogue from the module pools of the live ModuleSelection and from loaded
 * Module2 prefabs that sit in no scene, deduplicates them by module id, and caches the result
 * until it is non-empty. The weapon tools act on GM.gm.vm: Add instantiates a catalogue prefab and
 * installs it only when a slot is free, Remove deletes an installed module, and Swap removes one
 * module and then adds another, restoring the first if the add fails. For castle size, Track
 * records the base name seen at each tier in the current scene; Down uses those records to choose
 * the base one tier lower, and ApplyBase detaches the modules, applies that base and mounts them
 * again. UnlockAll adds the id of every loaded Unlockable and BiomeData to the in-memory save
 * while Arcade.On is true.
 */
using System.Collections.Generic;
using MelonLoader;

namespace WanderNet;

// The weapon catalogue, creative menu tools, castle size - and "unlock everything".
//
// * The catalogue is every weapon the game defines. It is taken from the module pools of the
//   game's ModuleSelection, plus any Module2 prefab that is loaded but not in a pool.
// * Remove / add / swap a weapon and castle size work on the live instances.
// * Unlock everything: only while the arcade is on, and never saved.
public static class Armory {
    /// <summary>
    /// A catalogue entry that copies the prefab's slot flags at load time; Slots joins the set
    /// flags, so front and top give "Front / Top".
    /// </summary>
    public sealed class Weapon {
        public string id, name;
        public UnityEngine.GameObject prefab;
        public UnityEngine.Sprite icon;
        public bool front, side, back, top;
        public string Slots {
            get {
                var s = new List<string>();
                if (front) s.Add("Front");
                if (side) s.Add("Sides");
                if (back) s.Add("Back");
                if (top) s.Add("Top");
                return string.Join(" / ", s);
            }
        }
        /// <summary>
        /// Any negative slot matches every weapon, and a slot above 3 matches none: Fits(-1) is
        /// true and Fits(4) is false.
        /// </summary>
        public bool Fits(int slot) {
            // slot: 0 Front, 1 Sides, 2 Back, 3 Top
            switch (slot) {
                case 0: return front;
                case 1: return side;
                case 2: return back;
                case 3: return top;
            }
            return slot < 0;
        }
    }

    /// <summary>
    /// Stays null until the first read of Catalogue; an empty result is rebuilt on the next read
    /// because Load returns early only for a non-empty list.
    /// </summary>
    static List<Weapon> catalogue;
    public static List<Weapon> Catalogue { get { Load(); return catalogue; } }

    /// <summary>
    /// The scene that Track last saw; when Sync.Scene differs, baseAtTier is cleared.
    /// </summary>
    static string lastScene;

    // ---- catalogue -------------------------------------------------------------------------
    static bool IsWeapon(Il2Cpp.Module2 m) {
        // A module counts as a weapon when at least one of its four slot flags is set.
        return m != null && (m.frontSlot || m.sideSlot || m.backSlot || m.topSlot);
    }

    static string NameOf(Il2Cpp.Module2 m) {
        string n = null;
        try { n = m.moduleName; } catch { }
        // Falls back to the cleaned GameObject name when moduleName throws, is blank, or contains
        // an underscore.
        if (string.IsNullOrWhiteSpace(n) || n.Contains("_")) n = Clean(m.gameObject.name);
        return n.Trim();
    }

    /// <summary>
    /// Null becomes ""; "Ballista (Clone)" becomes "Ballista" because the text is trimmed after the
    /// replace.
    /// </summary>
    public static string Clean(string n) { return (n ?? "").Replace("(Clone)", "").Trim(); }

    static void Load() {
        if (catalogue != null && catalogue.Count > 0) return;
        var byId = new Dictionary<string, Weapon>(System.StringComparer.OrdinalIgnoreCase);

        // The first prefab seen for an id wins, so pool entries take priority over loose prefabs
        // because the pools are scanned first.
        System.Action<UnityEngine.GameObject> take = delegate (UnityEngine.GameObject go) {
            if (go == null) return;
            Il2Cpp.Module2 m = null;
            try { m = go.GetComponent<Il2Cpp.Module2>(); } catch { }
            if (!IsWeapon(m)) return;
            // The same id rule as IdOf; ids are compared without regard to case in byId.
            string id = string.IsNullOrEmpty(m.moduleID) ? Clean(go.name) : m.moduleID;
            if (byId.ContainsKey(id)) return;
            UnityEngine.Sprite icon = null;
            try { icon = m.displayImage; } catch { }
            byId[id] = new Weapon { id = id, name = NameOf(m), prefab = go, icon = icon,
                front = m.frontSlot, side = m.sideSlot, back = m.backSlot, top = m.topSlot };
        };

        // 1) the module pools
        int fromPools;
        try {
            var ms = UnityEngine.Object.FindObjectOfType<Il2Cpp.ModuleSelection>();
            if (ms != null) {
                // Both the normal pool and the eternal pool feed the catalogue.
                if (ms.baseModulePrefabPool != null) foreach (var g in ms.baseModulePrefabPool) take(g);
                if (ms.baseModulePrefabEternalPool != null) foreach (var g in ms.baseModulePrefabEternalPool) take(g);
            }
        }
        catch (System.Exception ex) { Mod.Log.Warning("armory pools: " + ex.Message); }
        // Used only in the log line, to tell pool weapons apart from loose prefabs.
        fromPools = byId.Count;

        // 2) any weapon prefab that is loaded but not in a pool
        try {
            foreach (var m in UnityEngine.Resources.FindObjectsOfTypeAll<Il2Cpp.Module2>()) {
                // An invalid scene marks a prefab asset rather than an object placed in a scene,
                // so castle instances are left out.
                if (m != null && !m.gameObject.scene.IsValid()) take(m.gameObject);
            }
        } catch { }

        catalogue = new List<Weapon>(byId.Values);
        // Sorted by display name, ignoring case.
        catalogue.Sort((a, b) => string.Compare(a.name, b.name, System.StringComparison.OrdinalIgnoreCase));
        Mod.Log.Msg($"Creative menu: {catalogue.Count} weapons ({fromPools} from the game's pick pools)");
    }

    // the weapons on the player's CURRENT castle
    public static List<Il2Cpp.Module2> Installed() {
        var list = new List<Il2Cpp.Module2>();
        // Returns an empty list, never null, when there is no GM.gm, no vm or no module list.
        var vm = Il2Cpp.GM.gm != null ? Il2Cpp.GM.gm.vm : null;
        if (vm == null || vm.allModules2 == null) return list;
        foreach (var m in vm.allModules2) if (IsWeapon(m)) list.Add(m);
        return list;
    }

    public static string IdOf(Il2Cpp.Module2 m) {
        if (m == null) return "";
        // Same id rule as Load uses, so Has and FindWeapon can match installed weapons against
        // catalogue entries.
        return string.IsNullOrEmpty(m.moduleID) ? Clean(m.gameObject.name) : m.moduleID;
    }

    /// <summary>
    /// Uses the same fallback rules as catalogue names.
    /// </summary>
    public static string DisplayName(Il2Cpp.Module2 m) { return NameOf(m); }

    /// <summary>
    /// Returns null when reading the image throws.
    /// </summary>
    public static UnityEngine.Sprite IconOf(Il2Cpp.Module2 m) {
        try { return m.displayImage; } catch { return null; }
    }

    /// <summary>
    /// Gives the same labels and order as Weapon.Slots, but for a live module.
    /// </summary>
    public static string SlotsOf(Il2Cpp.Module2 m) {
        var s = new List<string>();
        if (m.frontSlot) s.Add("Front");
        if (m.sideSlot) s.Add("Sides");
        if (m.backSlot) s.Add("Back");
        if (m.topSlot) s.Add("Top");
        return string.Join(" / ", s);
    }

    public static bool Has(string id) {
        // Compares the id exactly against IdOf of each installed weapon.
        foreach (var m in Installed()) if (IdOf(m) == id) return true;
        return false;
    }

    // free slots of each kind, from the game's own counters (rebuilt on demand)
    public static string SlotSummary() {
        // Returns "" when there is no vm or when the rebuild or the read throws.
        var vm = Il2Cpp.GM.gm != null ? Il2Cpp.GM.gm.vm : null;
        if (vm == null) return "";
        try {
            // The taken counters are refreshed before they are read.
            vm.RebuildModuleSlotUsage();
            return $"Slots used:  Front {vm.frontSlotsTaken}/{vm.frontSlots}  ·  Sides {vm.sideSlotsTaken}/{vm.sideSlots}  ·  Back {vm.backSlotsTaken}/{vm.backSlots}  ·  Top {vm.topSlotsTaken}/{vm.topSlots}";
        } catch { return ""; }
    }

    // ---- weapon tools ----------------------------------------------------------------------
    public static void Remove(Il2Cpp.Module2 m) {
        // Does nothing without a module or a vm; the name is read first because the object is
        // destroyed afterwards.
        var vm = Il2Cpp.GM.gm != null ? Il2Cpp.GM.gm.vm : null;
        if (m == null || vm == null) return;
        string name = NameOf(m);
        // Each step has its own guard, so one failing step does not skip the list removal, the
        // Destroy or the slot recount.
        try { m.DeleteModule(); } catch (System.Exception ex) { Mod.Log.Warning("armory remove: " + ex.Message); }
        try { if (vm.allModules2 != null && vm.allModules2.Contains(m)) vm.allModules2.Remove(m); } catch { }
        try { UnityEngine.Object.Destroy(m.gameObject); } catch { }
        try { vm.RebuildModuleSlotUsage(); } catch { }
        Session.L("Creative: removed weapon " + name);
    }

    /// <summary>
    /// Returns null on success, otherwise a message for the player; Swap relies on this convention.
    /// </summary>
    public static string Add(Weapon w) {
        var vm = Il2Cpp.GM.gm != null ? Il2Cpp.GM.gm.vm : null;
        if (w == null || vm == null) return "No castle right now.";
        if (Has(w.id)) return "You already have " + w.name + ".";
        UnityEngine.GameObject obj = null;
        try {
            // The copy appears at the position of the vm transform.
            obj = UnityEngine.Object.Instantiate(w.prefab, vm.transform.position, UnityEngine.Quaternion.identity);
            var mod = obj.GetComponent<Il2Cpp.Module2>();
            // The counters must be current before HasFreeModuleSlot is asked, or a recent removal
            // would still count as used.
            vm.RebuildModuleSlotUsage();
            if (!vm.HasFreeModuleSlot(mod)) {
                // no room for it - drop the new object and say so. No weapon is removed;
                // the player swaps one out deliberately (pick it, then a different weapon).
                UnityEngine.Object.Destroy(obj);
                return "No free " + w.Slots + " slot. Click one of your weapons on the left first to swap it out.";
            }
            // Both legendary flags are cleared before installing.
            mod.legendaryA = false; mod.legendaryB = false;
            mod.InstallModule(true, true);
            // Success is judged by whether the module ended up in allModules2.
            if (vm.allModules2 == null || !vm.allModules2.Contains(mod)) {
                // fitting declined at the last moment - clean up, nothing left behind
                try { mod.DeleteModule(); } catch { }
                UnityEngine.Object.Destroy(obj);
                vm.RebuildModuleSlotUsage();
                return w.name + " could not be mounted on this castle.";
            }
            vm.RebuildModuleSlotUsage();
            Session.L($"Creative: added weapon {w.name} ({w.Slots})");
            return null; // success
        } catch (System.Exception ex) {
            Mod.Log.Warning("armory add: " + ex);
            // Only the partially built object is destroyed; nothing installed earlier is touched.
            if (obj != null) try { UnityEngine.Object.Destroy(obj); } catch { }
            return w.name + " could not be added.";
        }
    }

    /// <summary>
    /// Order of checks: no old weapon means a plain Add, the same id is a no-op returning null, and
    /// a weapon already installed is refused.
    /// </summary>
    public static string Swap(Il2Cpp.Module2 old, Weapon w) {
        if (old == null) return Add(w);
        if (w == null) return "Pick a weapon.";
        if (IdOf(old) == w.id) return null;
        if (Has(w.id)) return "You already have " + w.name + ".";
        // The two weapons must share at least one slot kind: an old Front+Sides module accepts a
        // Sides-only weapon but not a Top-only one.
        if (!(old.frontSlot && w.front || old.sideSlot && w.side || old.backSlot && w.back || old.topSlot && w.top))
            return $"{w.name} goes on {w.Slots}, {NameOf(old)} is on {SlotsOf(old)}. Pick a weapon for the same slot.";
        // Looked up before Remove, because Remove destroys the old module.
        var oldWeapon = FindWeapon(IdOf(old));
        Remove(old);
        string err = Add(w);
        // If restoring the old weapon also fails, that message is dropped and the first Add's
        // error is returned.
        if (err != null && oldWeapon != null) Add(oldWeapon); // put the original back if we could not
        return err;
    }

    /// <summary>
    /// Reading Catalogue builds the catalogue if needed; the id match is exact.
    /// </summary>
    static Weapon FindWeapon(string id) {
        foreach (var w in Catalogue) if (w.id == id) return w;
        return null;
    }

    // ---- castle size -----------------------------------------------------------------------
    // the base seen at each tier, remembered per scene
    static readonly Dictionary<int, string> baseAtTier = new Dictionary<int, string>();

    // records the current base for the current tier
    public static void Track() {
        var gm = Il2Cpp.GM.gm; var vm = gm != null ? gm.vm : null;
        // Records from another scene are discarded before anything else, even when there is no
        // castle.
        if (Sync.Scene != lastScene) { lastScene = Sync.Scene; baseAtTier.Clear(); }
        if (vm == null || vm.vp == null) return;
        try {
            string n = Clean(vm.vp.gameObject.name);
            // Maps tier to cleaned base name; visiting a tier again overwrites its entry.
            baseAtTier[gm.currentTier] = n;
        } catch { }
    }

    static Dictionary<string, UnityEngine.GameObject> basePrefabs;
    /// <summary>
    /// Built on first use from VP prefab assets, keyed by raw object name ignoring case, with the
    /// first name winning; an empty map is rebuilt.
    /// </summary>
    static UnityEngine.GameObject BasePrefab(string name) {
        if (basePrefabs == null || basePrefabs.Count == 0) {
            basePrefabs = new Dictionary<string, UnityEngine.GameObject>(System.StringComparer.OrdinalIgnoreCase);
            try {
                foreach (var vp in UnityEngine.Resources.FindObjectsOfTypeAll<Il2Cpp.VP>())
                    if (vp != null && !vp.gameObject.scene.IsValid() && !basePrefabs.ContainsKey(vp.gameObject.name))
                        basePrefabs[vp.gameObject.name] = vp.gameObject;
            }
            catch { }
        }
        UnityEngine.GameObject g;
        // Returns null for a null name or an unknown name.
        return name != null && basePrefabs.TryGetValue(name, out g) ? g : null;
    }

    // one size tier smaller; returns a reason if it can't be done
    public static string Down() {
        var gm = Il2Cpp.GM.gm; var vm = gm != null ? gm.vm : null;
        if (vm == null || vm.vp == null) return "No castle right now.";
        int tier = gm.currentTier;
        int low = tier - 1;
        // smallest size the run has reached (0 covers runs that start small)
        int floor = baseAtTier.Count > 0 ? int.MaxValue : 0;
        foreach (int k in baseAtTier.Keys) floor = System.Math.Min(floor, k);
        if (low < floor || low < 0) return "Your castle is already at its smallest size.";

        UnityEngine.GameObject prefab = null;
        string name = null;
        // Fallback order: the base recorded for that tier, then the first prefab in the tier list,
        // then the base named after gm.startVP.
        if (baseAtTier.TryGetValue(low, out name)) prefab = BasePrefab(name);
        var ms = UnityEngine.Object.FindObjectOfType<Il2Cpp.ModuleSelection>();
        if (prefab == null && ms != null) {
            var list = TierList(ms, low);
            if (list.Count > 0) prefab = list[0];
        }
        if (prefab == null && gm.startVP != null) prefab = BasePrefab(Clean(gm.startVP.gameObject.name));
        if (prefab == null) return "Couldn't find the smaller castle for this run.";
        string err = ApplyBase(prefab, ms);
        if (err != null) return err;
        // The tier is lowered only after ApplyBase succeeds.
        gm.currentTier = low;
        Session.L($"Creative: castle tier {tier} -> {low} ({Clean(prefab.name)})");
        return null;
    }

    static System.Collections.Generic.List<UnityEngine.GameObject> TierList(Il2Cpp.ModuleSelection ms, int tier) {
        var r = new System.Collections.Generic.List<UnityEngine.GameObject>();
        Il2CppSystem.Collections.Generic.List<UnityEngine.GameObject> list = null;
        try {
            // Only tiers 2 to 5 have lists; any other tier gives an empty result.
            switch (tier) {
                case 5: list = ms.vehicleBasesPrefabsTier5; break;
                case 4: list = ms.vehicleBasesPrefabsTier4; break;
                case 3: list = ms.vehicleBasesPrefabsTier3; break;
                case 2: list = ms.vehicleBasesPrefabsTier2; break;
            }
        } catch { }
        // Null entries are skipped while copying into a managed list.
        if (list != null) foreach (var g in list) if (g != null) r.Add(g);
        return r;
    }

    // swap the castle base under the player: keep the weapons, apply the new base,
    // then mount everything again.
    static string ApplyBase(UnityEngine.GameObject prefab, Il2Cpp.ModuleSelection ms) {
        var gm = Il2Cpp.GM.gm;
        var vm = gm.vm;
        UnityEngine.GameObject obj = null;
        try {
            // The new base is spawned at the world origin.
            obj = UnityEngine.Object.Instantiate(prefab, UnityEngine.Vector3.zero, UnityEngine.Quaternion.identity);
            var vp = obj.GetComponent<Il2Cpp.VP>();
            // A prefab with no VP component is destroyed again and refused.
            if (vp == null) { UnityEngine.Object.Destroy(obj); return "That castle base is broken."; }

            UnityEngine.Transform parent = ms != null ? ms.transform : vm.transform.parent;
            // The installed modules are detached under ModuleSelection's transform, or under the
            // vm's parent when there is no ModuleSelection.
            var list = Il2Cpp.VehicleModuleTransfer.DetachInstalledModules(
                    vm, parent,
                    new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Il2Cpp.Module2>(0));

            vp.ApplyVehicleBase(false, 0, true);
            // From here on, gm.vm is read again rather than the local vm captured before
            // ApplyVehicleBase.
            if (ms != null) ms.vm = gm.vm;
            Il2Cpp.VehicleModuleTransfer.MountModulesOnCurrentVehicle(list, true);

            var mods = gm.vm.allModules2;
            // Each mounted module is resized separately, and a failure on one does not stop the
            // others.
            if (mods != null) foreach (var m in mods) if (m != null) { try { m.UpgradeModuleSize(); } catch { } }
            try { vp.ActivateSpawnEffect(); } catch { }
            try { gm.vm.UnblockCoinCollection(); } catch { }
            return null;
        } catch (System.Exception ex) {
            Mod.Log.Warning("armory castle: " + ex);
            return "Changing the castle failed - see the log.";
        }
    }

    // ---- ARCADE: everything unlocked ---------------------------------------------------------
    // Only while the arcade is on. Every unlockable item and every zone is added to the
    // in-memory save's lists.
    public static readonly string[] SlotNames = { "Front", "Sides", "Back", "Top" };
    /// <summary>
    /// The item-plus-zone total from the last log line, so repeated calls with nothing new stay
    /// quiet.
    /// </summary>
    static int lastLogged = -1;

    public static void UnlockAll(Il2Cpp.SaveGame s) {
        // A no-op unless the arcade is on.
        if (s == null || !Arcade.On) return;
        int items = 0, zones = 0;
        try {
            if (s.unlockedIDs == null) s.unlockedIDs = new Il2CppSystem.Collections.Generic.List<int>();
            // The ids already in the save, copied to a set so each new id is added only once.
            var have = new System.Collections.Generic.HashSet<int>();
            foreach (int v in s.unlockedIDs) have.Add(v);
            foreach (var u in UnityEngine.Resources.FindObjectsOfTypeAll<Il2Cpp.Unlockable>()) {
                if (u == null) continue;
                int id = u.unlockableID;               // 0 is skipped
                // An id of 0 is never added.
                if (id == 0 || have.Contains(id)) continue;
                have.Add(id); s.unlockedIDs.Add(id); items++;
            }
        } catch (System.Exception ex) { Mod.Log.Warning("arcade unlocks: " + ex.Message); }
        try {
            if (s.unlockedBiomeIDs == null) s.unlockedBiomeIDs = new Il2CppSystem.Collections.Generic.List<string>();
            var have = new System.Collections.Generic.HashSet<string>();
            foreach (string v in s.unlockedBiomeIDs) have.Add(v);
            foreach (var b in UnityEngine.Resources.FindObjectsOfTypeAll<Il2Cpp.BiomeData>()) {
                // Biomes with an empty id are skipped.
                if (b == null || string.IsNullOrEmpty(b.biomeID) || have.Contains(b.biomeID)) continue;
                have.Add(b.biomeID); s.unlockedBiomeIDs.Add(b.biomeID); zones++;
            }
        } catch (System.Exception ex) { Mod.Log.Warning("arcade zones: " + ex.Message); }
        // Example: 40 item ids and 6 zone ids give 46; the line is logged only if something was
        // added and 46 differs from lastLogged.
        int total = s.unlockedIDs.Count + s.unlockedBiomeIDs.Count;
        if (items + zones > 0 && total != lastLogged) {
            lastLogged = total;
            Session.L($"Arcade: everything unlocked for this session, not saved ({s.unlockedIDs.Count} items, {s.unlockedBiomeIDs.Count} zones)");
        }
    }

    // unlocks on the save currently loaded
    public static void UnlockAllNow() {
        // Does nothing when no SaveLoad instance exists, and any error is swallowed.
        try { var s = Il2Cpp.SaveLoad.saveLoad; if (s != null) UnlockAll(s.saveGame); } catch { }
    }
}
