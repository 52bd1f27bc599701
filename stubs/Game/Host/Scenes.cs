// Stand-in for the game's scene assets: each scene's objects, built plainly in code when the scene loads.
using System.Collections.Generic;
using Il2Cpp;
using Il2CppRNGNeeds;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.StandIn;

namespace Host
{
    public static class GameScenes
    {
        // The game's UI font, an asset loaded for the whole run.
        public static TMP_FontAsset Font;

        // Assets (prefabs and data) loaded once in Preload and kept for the whole run.
        public static readonly List<BiomeData> Zones = new List<BiomeData>();
        public static GameObject Grunt, Cart, BossPrefab, Deer, Coin, Chest, Arrow, Bolt, MinePrefab, Pointer, Captain, Chunk;
        public static readonly List<GameObject> Relics = new List<GameObject>(), Weapons = new List<GameObject>(), Bases = new List<GameObject>();
        static readonly Dictionary<string, Mesh> meshes = new Dictionary<string, Mesh>();
        static Material stone, wood, gold;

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

        // ---------------- Preload: systems kept for the whole run, and the assets ----------------

        static void Preload()
        {
            var sys = new GameObject("Game Systems");
            Object.DontDestroyOnLoad(sys);
            sys.AddComponent<SaveLoad>();
            sys.AddComponent<AchievementManager>();
            // Game Systems is made on each build of Preload, but the assets below only on the
            // first, since Zones is filled then and kept for the run.
            if (Zones.Count > 0) return;
            stone = Mat("Stone", new Color(0.5f, 0.5f, 0.5f)); wood = Mat("Wood", new Color(0.55f, 0.35f, 0.2f)); gold = Mat("Gold", new Color(1f, 0.8f, 0.2f));
            foreach (var (id, name) in new[] { ("grasslands", "Grasslands"), ("desert", "Desert"), ("tundra", "Tundra") })
                Zones.Add(new BiomeData { name = name, biomeID = id, biomeName = name });

            Grunt = Enemy<AgentUnit>("Grunt", "Grunt", 30f, new Vector3(1.5f, 2f, 1.5f));
            Cart = Enemy<AgentVehicle>("Siege Cart", "Siege Cart", 80f, new Vector3(3f, 2f, 4f));
            Cart.GetComponent<AgentVehicle>().avs = Part(Cart.transform, "Skin", null, Vector3.zero, Vector3.zero, null).AddComponent<AgentVehicleSkin>();
            Cart.GetComponent<AgentVehicle>().avs.av = Cart.GetComponent<AgentVehicle>();
            BossPrefab = Enemy<AgentUnit>("Stone Golem", "Stone Golem", 500f, new Vector3(5f, 8f, 5f));
            BossPrefab.GetComponent<Agent>().isBoss = true;
            BossPrefab.AddComponent<Boss>();
            Deer = Enemy<Agent>("Deer", "Deer", 20f, new Vector3(1f, 1.5f, 2f));
            Deer.GetComponent<Agent>().enemy = false;

            Coin = Scenes.Prefab("Coin");
            Part(Coin.transform, "CoinMesh", "Coin", Vector3.zero, new Vector3(0.6f, 0.6f, 0.1f), gold);
            Coin.AddComponent<ItemV2>(); Coin.AddComponent<AddSilverOnPickup>();
            Chest = Scenes.Prefab("Artifact Chest");
            Part(Chest.transform, "ChestMesh", "Chest", Vector3.zero, new Vector3(1.5f, 1f, 1f), wood);
            Chest.AddComponent<ArtifactChest>();
            Arrow = Shot("Arrow", true); Bolt = Shot("Bolt", false);
            Grunt.GetComponent<AgentUnit>().shot = Arrow;
            MinePrefab = Scenes.Prefab("Mine");
            var mine = MinePrefab.AddComponent<Mine>();
            mine.skin = Part(MinePrefab.transform, "MineSkin", "Mine", Vector3.zero, new Vector3(1f, 0.3f, 1f), stone);
            Pointer = Scenes.Prefab("Edge Pointer");
            Pointer.AddComponent<RectTransform>();
            var img = Pointer.AddComponent<Image>();
            img.sprite = Sprite.Create(new Texture2D(16, 16, TextureFormat.RGBA32, false), new Rect(0, 0, 16, 16), new Vector2(0.5f, 0.5f), 100f);
            img.sprite.name = "PointerFrame";
            Pointer.AddComponent<EdgePointer>().image = img;

            // Relics get unlockable IDs 101 to 104, and the weapons after them get 105 to 109.
            int uid = 100;
            foreach (var (name, rare) in new[] { ("Iron Plating", false), ("Lucky Coin", false), ("Swift Wheels", false), ("Golden Crown", true) })
            {
                var r = Scenes.Prefab(name);
                var a = r.AddComponent<Artifact>();
                a.rare = rare;
                a.icon = Part(r.transform, "Icon", null, Vector3.zero, Vector3.zero, null).AddComponent<Image>();
                r.AddComponent<Unlockable>().unlockableID = ++uid;
                Relics.Add(r);
            }
            foreach (var (name, slot) in new[] { ("Ballista", Module2.SlotKind.Front), ("Cannon", Module2.SlotKind.Side), ("Catapult", Module2.SlotKind.Top), ("Flamethrower", Module2.SlotKind.Back), ("Repeater", Module2.SlotKind.Front) })
            {
                var w = Scenes.Prefab(name);
                Part(w.transform, "Body", name, new Vector3(0f, 0.5f, 0f), new Vector3(1f, 1f, 2f), wood);
                var m = w.AddComponent<Module2>();
                m.moduleName = name; m.moduleID = name.ToLowerInvariant();
                m.frontSlot = slot == Module2.SlotKind.Front; m.sideSlot = slot == Module2.SlotKind.Side;
                m.topSlot = slot == Module2.SlotKind.Top; m.backSlot = slot == Module2.SlotKind.Back;
                w.AddComponent<Unlockable>().unlockableID = ++uid;
                Weapons.Add(w);
            }
            Captain = Scenes.Prefab("Captain");
            Part(Captain.transform, "Body", "Captain", new Vector3(0f, 1f, 0f), new Vector3(0.8f, 2f, 0.8f), wood);
            Captain.AddComponent<Module2>().captainSlot = true;
            Captain.GetComponent<Module2>().moduleName = "Captain";
            for (int t = 1; t <= 4; t++)
            {
                // Rank t is named with index t - 1, so t = 1 gives PV_Tower_Rank_[0]. Its hull
                // grows with t: t = 4 gives a 7 by 8 by 8 hull raised 4 units.
                var b = Scenes.Prefab("PV_Tower_Rank_[" + (t - 1) + "]");
                Part(b.transform, "Hull", "TowerHull" + t, new Vector3(0f, t, 0f), new Vector3(3f + t, 2f * t, 4f + t), stone);
                Part(b.transform, "Wheel L", "Wheel", new Vector3(-2f - t / 2f, 0.5f, 0f), new Vector3(0.4f, 1f, 1f), wood);
                Part(b.transform, "Wheel R", "Wheel", new Vector3(2f + t / 2f, 0.5f, 0f), new Vector3(0.4f, 1f, 1f), wood);
                b.AddComponent<VP>();
                Bases.Add(b);
            }
            // The other castle kinds' first rank (not offered as upgrades here).
            foreach (var k in new[] { "Spider", "Tank" })
            {
                var b = Scenes.Prefab("PV_" + k + "_Rank_[0]");
                Part(b.transform, "Hull", k + "Hull", new Vector3(0f, 1f, 0f), new Vector3(4f, 2f, 5f), stone);
                b.AddComponent<VP>();
            }
            Chunk = Scenes.Prefab("Chunk Field");
            for (int i = 0; i < 3; i++) Crate(Chunk.transform, "Crate", new Vector3(-4f + 4f * i, 0f, 0f), false);
            Crate(Chunk.transform, "Health Crate", new Vector3(0f, 0f, 5f), true);
            var cc = Object.Instantiate(Chest, Chunk.transform);
            cc.name = Chest.name; cc.transform.localPosition = new Vector3(0f, 0f, -6f);
        }

        static Material Mat(string name, Color c) => new Material(Shader.Find("Standard")) { name = name, color = c };

        static Mesh MeshOf(string name, Vector3 size)
        {
            string key = name + size;
            // Meshes are shared by name and size and hold only bounds: both wheels of every tower
            // rank use one Wheel mesh of size (0.4, 1, 1).
            if (!meshes.TryGetValue(key, out var m)) meshes[key] = m = new Mesh { name = name, bounds = new Bounds(Vector3.zero, size) };
            return m;
        }

        // A child part: a named mesh with its renderer (no mesh when meshName is null).
        static GameObject Part(Transform parent, string name, string meshName, Vector3 pos, Vector3 size, Material mat)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            if (meshName == null) return go;
            go.AddComponent<MeshFilter>().sharedMesh = MeshOf(meshName, size);
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
            return go;
        }

        static GameObject Enemy<T>(string prefab, string agentName, float hp, Vector3 size) where T : Agent
        {
            var go = Scenes.Prefab(prefab);
            Part(go.transform, "Model", prefab.Replace(" ", ""), new Vector3(0f, size.y / 2f, 0f), size, stone);
            go.AddComponent<Rigidbody>().isKinematic = true;
            go.AddComponent<CapsuleCollider>();
            var a = go.AddComponent<T>();
            a.enemy = true; a.agentName = agentName;
            a.maxHP = a.currentHP = a.currentMaxHP = a.virtualHP = a.baseCalculatedMaxHP = hp;
            Part(go.transform, "State UI", null, new Vector3(0f, size.y + 1f, 0f), Vector3.zero, null).AddComponent<AgentStateUI>();
            return go;
        }

        static GameObject Shot(string name, bool enemy)
        {
            var go = Scenes.Prefab(name);
            var p = go.AddComponent<ProjectileV2>();
            p.firedByEnemy = enemy; p.damage = enemy ? 8f : 15f;
            p.skin = Part(go.transform, name + "Skin", name, Vector3.zero, new Vector3(0.2f, 0.2f, 1f), wood);
            return go;
        }

        static void Crate(Transform parent, string name, Vector3 pos, bool heals)
        {
            var go = Part(parent, name, heals ? "HealthCrate" : "Crate", pos, Vector3.one * 1.5f, wood);
            go.AddComponent<BoxCollider>();
            go.AddComponent<ResourceScriptV2>().healsOnDestroy = heals;
        }

        // ---------------- Start Menu ----------------

        static void StartMenu()
        {
            var canvas = Canvas("Start Menu Canvas");
            var smm = new GameObject("StartMenuManager").AddComponent<StartMenuManager>();
            smm.startButton = Button(canvas.transform, "StartButton", "START", new Vector2(0f, -80f), new Vector2(360f, 80f));
        }

        // ---------------- Overworld: the zone map ----------------

        static void Overworld()
        {
            MainCamera(null, 30f);
            var om = new GameObject("OverworldManager").AddComponent<OverworldManager>();
            var points = new GameObject("Map Levelpoints").transform;
            var tiles = new GameObject("Maptest4").transform;
            for (int i = 0; i < Zones.Count; i++)
            {
                // Zone 0 sits at the origin, zone 1 at x = 60 and zone 2 at z = 60; with 40-unit
                // tiles this leaves 20 units between neighbouring tiles.
                var pos = new Vector3(i == 1 ? 60f : 0f, 0f, i == 2 ? 60f : 0f);
                var lv = Part(points, "Level " + Zones[i].biomeName, null, pos, Vector3.zero, null);
                lv.AddComponent<SphereCollider>().isTrigger = true;
                lv.GetComponent<SphereCollider>().radius = 6f;
                var level = lv.AddComponent<OverworldLevel>();
                level.biomeData = Zones[i];
                level.titleText = Part(lv.transform, "Title", null, new Vector3(0f, 8f, 0f), Vector3.zero, null).AddComponent<TextMeshPro>();
                level.titleText.text = Zones[i].biomeName;
                var tile = GameObject.CreatePrimitive(PrimitiveType.Cube);
                tile.name = "Cube " + i;
                tile.transform.SetParent(tiles, false);
                tile.transform.localPosition = pos;
                tile.transform.localScale = new Vector3(40f, 1f, 40f);
            }
            om.currentZone = Zones[0];
            var car = new GameObject("Overworld Vehicle");
            car.transform.position = new Vector3(0f, 0f, -10f);
            car.AddComponent<Rigidbody>();
            var ctl = car.AddComponent<OverworldVehicleController>();
            ctl.visualRoot = Part(car.transform, "Visual", "MapTower", new Vector3(0f, 1.5f, 0f), new Vector3(2f, 3f, 2f), stone).transform;
            ctl.overWorldCam = Camera.main;
            om.Vehicle = ctl;
            var canvas = Canvas("Overworld UI");
            Text(canvas.transform, "Title", "ZONE MAP", new Vector2(0f, 460f), new Vector2(800f, 80f));
            om.goButton = Button(canvas.transform, "GoButton", "GO", new Vector2(0f, -440f), new Vector2(300f, 80f));
        }

        // ---------------- MAIN SCENE: the run ----------------

        static void MainScene()
        {
            var gmGo = new GameObject("GM");
            var gm = gmGo.AddComponent<GM>();
            gm.am = new GameObject("AM").AddComponent<AM>();
            gm.sm = new GameObject("Sounds").AddComponent<GM.Sounds>();
            gm.sm.lowHealthAlarm = Part(gm.sm.transform, "Low Health Alarm", null, Vector3.zero, Vector3.zero, null);
            gm.sm.lowHealthAlarm.SetActive(false);
            gm.preRunLoadoutActive = true;
            gm.startVP = Bases[0].GetComponent<VP>();
            new GameObject("InfoBoxManager").AddComponent<InfoBoxManager>();

            // The player's vehicle: body, skin, chassis, captain, a weapon and the coin collector.
            var car = new GameObject("Player Vehicle");
            car.tag = "Player";
            car.AddComponent<Rigidbody>();
            car.AddComponent<BoxCollider>().size = new Vector3(4f, 3f, 5f);
            var vs = car.AddComponent<VS>();
            vs.skinHolder = Part(car.transform, "Skin Holder", null, Vector3.zero, Vector3.zero, null).transform;
            var vm = car.AddComponent<VM>();
            gm.vm = vm; vm.gm = gm;
            car.AddComponent<DriveFeedback>();
            var harvester = Part(car.transform, "Harvester", null, new Vector3(0f, 0f, 2.5f), Vector3.zero, null).AddComponent<Harvester>();
            harvester.icv2 = harvester.gameObject.AddComponent<ItemCollectorV2>();
            Object.Instantiate(Bases[0]).GetComponent<VP>().ApplyVehicleBase(false, 0, false);
            Object.Instantiate(Captain, new Vector3(0f, 3f, -1f), Quaternion.identity).GetComponent<Module2>().InstallModule(false, true);
            Object.Instantiate(Weapons[0], new Vector3(0f, 1f, 2.5f), Quaternion.identity).GetComponent<Module2>().InstallModule(false, true);

            // Camera rig following the player.
            var rig = new GameObject("CameraRig").AddComponent<CameraRig>();
            rig.mainCamera = MainCamera(rig.transform, 22f);

            // Systems: relics, pick pools, map generation, waves.
            var arts = new GameObject("ArtifactSystem").AddComponent<ArtifactSystem>();
            // Each relic goes into the rare or the common pool by its rare flag, every one with
            // weight 1.
            foreach (var r in Relics) (r.GetComponent<Artifact>().rare ? arts.rareArtifacts : arts.artifacts).AddItem(new ProbabilityItem<GameObject>(r, 1f));
            var ms = new GameObject("ModuleSelection").AddComponent<ModuleSelection>();
            ms.vm = vm;
            for (int i = 0; i < 3; i++) ms.baseModulePrefabPool.Add(Weapons[i]);
            ms.baseModulePrefabEternalPool.Add(Weapons[3]);
            ms.vehicleBasesPrefabsTier2.Add(Bases[1]); ms.vehicleBasesPrefabsTier3.Add(Bases[2]); ms.vehicleBasesPrefabsTier4.Add(Bases[3]);

            var mg = new GameObject("MapGenerator").AddComponent<MapGenerator>();
            mg.whiteOut = Part(mg.transform, "WhiteOut", null, Vector3.zero, Vector3.zero, null);
            mg.loadingSmoke = Part(mg.transform, "LoadingSmoke", null, Vector3.zero, Vector3.zero, null);
            foreach (var at in new[] { new Vector3(30f, 0f, 30f), new Vector3(-30f, 0f, 30f), new Vector3(30f, 0f, -30f), new Vector3(-30f, 0f, -30f) })
                Part(mg.transform, "Spawner", null, at, Vector3.zero, null).AddComponent<PrefabSpawner>().prefab = Chunk;

            var ws = new GameObject("WaveSpawner").AddComponent<WaveSpawner>();
            ws.enemyPrefab = Grunt; ws.bossPrefab = BossPrefab;
            var endless = new GameObject("WaveSpawner Endless").AddComponent<WaveSpawner>();
            // This spawner is flagged endless, so GameEvents.MainSpawner passes over it and finds
            // the first one.
            endless.endlessPhaseSpawner = true; endless.enemyPrefab = Cart; endless.enabled = false;

            // Things lying on the stage.
            Place(new GameObject("Health Station"), new Vector3(-20f, 0f, 0f)).AddComponent<HealthStation>();
            Place(new GameObject("Max Health Bonus"), new Vector3(15f, 0f, -15f)).AddComponent<MaxHealthBonus>();
            Place(new GameObject("Upgrade Pad"), new Vector3(0f, 0f, 25f)).AddComponent<VehicleUpgradePickup>();
            Place(new GameObject("Magnet"), new Vector3(50f, 0f, 50f)).AddComponent<Magnet>();
            Place(new GameObject("Flame Zone"), new Vector3(120f, 0f, 120f)).AddComponent<FlameZone>();
            Place(new GameObject("Spikes"), new Vector3(-120f, 0f, 120f)).AddComponent<TriggerEnterDamage>();
            Object.Instantiate(Deer, new Vector3(20f, 0f, 30f), Quaternion.identity).name = Deer.name;
            Object.Instantiate(Deer, new Vector3(-70f, 0f, 80f), Quaternion.identity).name = Deer.name;

            // HUD: swarm banners, boss bar, vignette.
            var hud = Canvas("HUD");
            var mc = hud.AddComponent<MC>();
            gm.mc = mc;
            mc.swarmWarningBanner = Text(hud.transform, "Swarm Warning", "A SWARM IS COMING", new Vector2(0f, 300f), new Vector2(900f, 80f)).gameObject;
            mc.swarmBanner = Text(hud.transform, "Swarm Banner", "SWARM!", new Vector2(0f, 300f), new Vector2(900f, 80f)).gameObject;
            mc.overtimeQuestion = Text(hud.transform, "Overtime", "OVERTIME?", new Vector2(0f, 200f), new Vector2(900f, 80f)).gameObject;
            mc.swarmWarningBanner.SetActive(false); mc.swarmBanner.SetActive(false); mc.overtimeQuestion.SetActive(false);
            var vignette = Part(hud.transform, "Low Health Vignette", null, Vector3.zero, Vector3.zero, null);
            vignette.AddComponent<RectTransform>();
            mc.lowHealthVignette = vignette.AddComponent<Image>();
            var boss = Part(hud.transform, "Boss Bar", null, Vector3.zero, Vector3.zero, null);
            boss.AddComponent<RectTransform>().anchoredPosition = new Vector2(0f, 420f);
            mc.bossUI = boss.AddComponent<BossUI>();
            mc.bossUI.bossNameText = Text(boss.transform, "Boss Name", "", new Vector2(0f, 0f), new Vector2(600f, 60f));
            mc.bossUI.spawnTimeText = Text(hud.transform, "Boss Timer", "", new Vector2(700f, 480f), new Vector2(300f, 60f));
            boss.SetActive(false);

            // The pre-run loadout; its start button starts the round.
            var lc = Canvas("Loadout", 5);
            Text(lc.transform, "Title", "LOADOUT", new Vector2(0f, 400f), new Vector2(800f, 80f));
            var lo = lc.AddComponent<Loadout>();
            lo.unlockedText = Text(lc.transform, "Unlocked", "", new Vector2(0f, 300f), new Vector2(800f, 60f));
            Button(lc.transform, "StartRunButton", "START RUN", new Vector2(0f, -400f), new Vector2(360f, 80f)).onClick.AddListener(new UnityAction(lo.Go));

            // The pick menu (relics and upgrades), opened by the game when a pick is due.
            var pc = Canvas("Pick Menu", 10);
            var pick = pc.AddComponent<PickMenu>();
            pick.title = Text(pc.transform, "Title", "", new Vector2(0f, 300f), new Vector2(900f, 80f));
            var reroll = Button(pc.transform, "RerollButton", "REROLL", new Vector2(0f, -300f), new Vector2(300f, 80f));
            reroll.gameObject.AddComponent<RerollButton>();
            reroll.onClick.AddListener(new UnityAction(pick.Reroll));
            pick.rerollLabel = reroll.GetComponentInChildren<TMP_Text>();
            pc.SetActive(false);

            // The pause menu on Esc.
            var esc = Canvas("Pause Menu", 20);
            Text(esc.transform, "Title", "PAUSED", new Vector2(0f, 200f), new Vector2(600f, 80f));
            Button(esc.transform, "Resume", "RESUME", new Vector2(0f, 0f), new Vector2(360f, 80f)).onClick.AddListener(new UnityAction(gm.ExitMainMenu));
            Button(esc.transform, "Quit", "QUIT TO MENU", new Vector2(0f, -120f), new Vector2(360f, 80f)).onClick.AddListener(new UnityAction(() => { gm.ExitMainMenu(); SceneManager.LoadScene("Start Menu"); }));
            gmGo.AddComponent<PauseMenu>().menu = esc;
            esc.SetActive(false);
        }

        static GameObject Place(GameObject go, Vector3 pos) { go.transform.position = pos; return go; }

        static Camera MainCamera(Transform parent, float size)
        {
            var go = new GameObject("Main Camera") { tag = "MainCamera" };
            if (parent != null) go.transform.SetParent(parent, false);
            var cam = go.AddComponent<Camera>();
            cam.orthographic = true; cam.orthographicSize = size;
            return cam;
        }

        public static GameObject Canvas(string name, int order = 0)
        {
            var go = new GameObject(name);
            go.AddComponent<RectTransform>();
            var c = go.AddComponent<UnityEngine.Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay;
            c.sortingOrder = order;
            var s = go.AddComponent<CanvasScaler>();
            s.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // Positions given to Text and Button are in this 1920 by 1080 reference space.
            s.referenceResolution = new Vector2(1920f, 1080f);
            go.AddComponent<GraphicRaycaster>();
            return go;
        }

        public static TextMeshProUGUI Text(Transform parent, string name, string text, Vector2 pos, Vector2 size)
        {
            var go = new GameObject(name);
            var rt = go.AddComponent<RectTransform>();
            rt.SetParent(parent, false);
            rt.anchoredPosition = pos; rt.sizeDelta = size;
            var tmp = go.AddComponent<TextMeshProUGUI>();
            tmp.text = text; tmp.font = Font; tmp.alignment = TextAlignmentOptions.Center;
            return tmp;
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

    // The run's pause menu: Esc opens and closes it through the game manager, as the game's input does.
    public class PauseMenu : MonoBehaviour
    {
        public GameObject menu;

        void Update()
        {
            var gm = GM.gm;
            if (gm == null) return;
            var kb = Keyboard.current;
            // The menu's visibility follows gamePaused every frame, so a pause begun elsewhere
            // also shows it.
            if (kb != null && kb.escapeKey.wasPressedThisFrame) { if (gm.gamePaused) gm.ExitMainMenu(); else gm.EnterMainMenu(); }
            if (menu != null && menu.activeSelf != gm.gamePaused) menu.SetActive(gm.gamePaused);
        }
    }

    // The pick menu: a relic or upgrade choice; the game stops time while it is open.
    public class PickMenu : MonoBehaviour
    {
        public TMP_Text title, rerollLabel;

        public void Open(string kind)
        {
            var gm = GM.gm;
            // Any kind other than upgrade or vehicle opens the relic pick.
            if (kind == "upgrade") gm.upgradeMenuOpen = true; else if (kind == "vehicle") gm.vehicleUpgradeMenuOpen = true; else gm.artifactMenuOpen = true;
            title.text = kind == "upgrade" ? "CHOOSE AN UPGRADE" : kind == "vehicle" ? "CHOOSE A CASTLE" : "CHOOSE A RELIC";
            Time.timeScale = 0f;
            gameObject.SetActive(true);
            Refresh();
        }

        public void Close()
        {
            var gm = GM.gm;
            // All three menu flags are cleared whichever one Open set, and time scale goes to 1
            // whatever it was before Open.
            gm.upgradeMenuOpen = gm.artifactMenuOpen = gm.vehicleUpgradeMenuOpen = false;
            Time.timeScale = 1f;
            gameObject.SetActive(false);
        }

        public void Reroll() { if (ArtifactSystem.instance != null) ArtifactSystem.instance.TrySpendReroll(); Refresh(); }

        void Refresh() { if (rerollLabel != null && ArtifactSystem.instance != null) rerollLabel.text = "REROLL x" + ArtifactSystem.instance.GetRerollCount(); }
    }
}
