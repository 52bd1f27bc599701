/*
 * Draws the mod's co-op HUD on one overlay canvas: a corner readout, a toast line, an F7 status
 * panel, name and health tags over remote players, a "waiting for" line before a round, and
 * biome-vote markers on the overworld map. Tick drives everything each frame; it builds the canvas
 * lazily, then reads Session, Sync, Revive and Gate state and writes it into the widgets.
 * HandleKeys only flips Open, and Tick decides whether the panel is actually shown. The
 * remote-player tags and the vote markers are kept across frames and reused rather than rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Il2CppInterop.Runtime;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using MelonLoader;

namespace WanderNet
{
    /// F7 status panel + an always-on corner readout.
    public static class UI
    {
        /// <summary>
        /// Flipped by F7; the panel is shown only while this is true and the main menu is hidden.
        /// </summary>
        public static bool Open;
        static GameObject canvas, panel;
        static TextMeshProUGUI corner, toast, panelText, waitLine, suggestList;
        static Button leaveBtn, copyBtn;
        public static string JoinCode = "";
        public static bool Lan;            // checkbox: host on this PC without Steam (testing)
        public static bool SteamPublic = true;   // the "Public lobby" checkbox state

        public static void HandleKeys()
        {
            var kb = Keyboard.current;
            // Keyboard.current is null when no keyboard device exists, and F7 is ignored while the
            // main menu is up.
            if (kb != null && kb.f7Key.wasPressedThisFrame && !MainMenu.Visible)
                Open = !Open;
        }

        /// <summary>
        /// Creates every widget once, laid out on a 1920-unit-wide reference layout where the toast
        /// and wait line span the full width; the panel starts hidden until Tick activates it.
        /// </summary>
        static void Build()
        {
            canvas = G.Canvas("WanderNet HUD", 150, true);
            corner = G.Text(canvas, 1300f, 8f, 600f, 34f, "", 20f, G.Muted, TextAlignmentOptions.TopRight, bold: false);
            toast = G.Text(canvas, 0f, 90f, 1920f, 60f, "", 34f, G.AccentHi, TextAlignmentOptions.Center, bold: true);
            waitLine = G.Text(canvas, 0f, 150f, 1920f, 44f, "", 26f, G.Cream, TextAlignmentOptions.Center, bold: true);
            waitLine.richText = true;
            suggestList = G.Text(canvas, 1300f, 44f, 600f, 200f, "", 24f, G.Cream, TextAlignmentOptions.TopRight, bold: true);
            suggestList.richText = true;

            panel = G.Node(canvas, "Panel", 30f, 60f, 640f, 560f);
            G.Box(panel, 0f, 0f, 640f, 560f, G.PanelCol);
            G.Text(panel, 24f, 16f, 600f, 44f, "WanderNet co-op", 32f, G.Cream, TextAlignmentOptions.TopLeft, bold: true);
            panelText = G.Text(panel, 24f, 70f, 600f, 380f, "", 22f, G.Cream, TextAlignmentOptions.TopLeft, bold: false);
            panelText.richText = true;
            copyBtn = G.Btn(panel, 24f, 476f, 280f, 56f, "COPY JOIN CODE", 22f, () =>
            {
                GUIUtility.systemCopyBuffer = Session.Ticket;
                Mod.Toast("Join code copied", 4f);
            });
            leaveBtn = G.Btn(panel, 336f, 476f, 280f, 56f, "LEAVE", 22f, () =>
            {
                Session.Leave();
                Open = false;
            });
            panel.SetActive(false);
        }

        /// <summary>
        /// Earliest unscaled time at which the panel text may be rebuilt again.
        /// </summary>
        static float refreshT;

        public static void Tick()
        {
            if (canvas == null)
            {
                // Building waits until the shared font exists; a failed build is logged and the
                // frame skipped.
                if (G.Font == null) return;
                try { Build(); } catch (Exception e) { Mod.Log.Error("hud build: " + e); return; }
            }
            G.FitAspect(canvas);
            toast.text = Mod.CurrentToast ?? "";
            // Players holds only remote players, so the local one is added: two remote players
            // read as "3 players".
            corner.text = Session.Active && !MainMenu.Visible
                ? (Session.IsHost
                    ? $"Co-op host · {Session.Players.Count + 1} players  (F7)"
                    : "Co-op · " + Session.Status + "  (F7)")
                : "";

            bool show = Open && !MainMenu.Visible;
            if (panel.activeSelf != show) panel.SetActive(show);
            // Unscaled time keeps the refresh going when timeScale is zero, and limits the rebuild
            // to four times a second.
            if (show && Time.unscaledTime > refreshT)
            {
                refreshT = Time.unscaledTime + 0.25f;
                RefreshPanel();
            }
            UpdateTags();
            UpdateWaitLine();
            UpdateMap();
        }

        /// "Waiting for: ..." line while the round hasn't started yet.
        static void UpdateWaitLine()
        {
            string text = "";
            var gm = Il2Cpp.GM.gm;
            if (Session.Active && Sync.Scene == "MAIN SCENE" && gm != null && !gm.gameplayRoundStarted && !Session.HostInRound)
            {
                var missing = new System.Text.StringBuilder();
                foreach (var rp in Session.Players.Values)
                {
                    if (rp.loReady) continue;
                    if (missing.Length > 0) missing.Append(", ");
                    missing.Append($"<color={Session.Hex(rp.id)}>{rp.name}</color>");
                }
                // The host sees who is still missing, or that everyone is ready; a guest sees its
                // own readiness and, once ready, who is still choosing.
                if (Session.IsHost) text = missing.Length > 0 ? $"Waiting for: {missing}" : $"Everyone is ready - press Start Run";
                else text = Session.MyLoReady
                        ? "Ready - waiting for the host to start" + (missing.Length > 0 ? $"   (still choosing: {missing})" : "")
                        : "Pick your vehicle, then press Start Run";
            }
            // Stay out of the way while the run-begin overlay is up.
            if (Gate.PanelVisible) text = "";
            waitLine.text = text;
        }

        // Colored name label above each remote player.
        static readonly Dictionary<byte, Tag> tags = new Dictionary<byte, Tag>();

        /// <summary>
        /// One per remote player id, created the first time that player is seen in UpdateTags and
        /// destroyed once the player leaves Players.
        /// </summary>
        class Tag
        {
            public GameObject root;
            public TextMeshProUGUI name;
            public RectTransform bar, barBg;
            public UnityEngine.UI.Image skull;   // shown while the player is down
        }

        /// Per-zone markers for the player(s) who voted for them,
        /// floating above each suggested biome on the map.
        static readonly List<TextMeshProUGUI> zoneMarks = new List<TextMeshProUGUI>();

        /// <summary>
        /// Places one pooled marker per vote above the matching biome's title and lists every vote
        /// in the corner. used counts the markers placed this frame, and pool entries past it are
        /// hidden at the end.
        /// </summary>
        static void UpdateMap()
        {
            bool onMap = Session.Active && Sync.Scene == "Overworld";
            var cam = Camera.main;
            int used = 0;
            var sb = new System.Text.StringBuilder();
            if (onMap)
            {
                var levels = Sync.Levels;   // one scene query for the whole frame, not one per marker
                void Mark(byte id, string name, string zone)
                {
                    if (string.IsNullOrEmpty(zone)) return;
                    sb.Append($"<color={Session.Hex(id)}>P{id + 1} {name}</color> suggests {Sync.ZoneName(zone)}\n");
                    if (levels == null || cam == null) return;
                    foreach (var lvl in levels)
                    {
                        if (lvl == null || lvl.biomeData == null || lvl.biomeData.biomeID != zone) continue;
                        var wp = lvl.titleText != null ? lvl.titleText.transform.position : lvl.transform.position;
                        Vector3 s = cam.WorldToScreenPoint(wp);
                        // A screen point with z at or below zero lies behind the camera, so that
                        // vote gets no marker; only the first matching level is ever marked.
                        if (s.z <= 0f) return;
                        if (used >= zoneMarks.Count)
                            zoneMarks.Add(G.Text(canvas, 0f, 0f, 300f, 34f, "", 24f, G.Cream, TextAlignmentOptions.Center, bold: true));
                        var m = zoneMarks[used];
                        int stack = 0;
                        // Earlier markers already placed on the same zone push this one down 30
                        // units each: the third voter for a zone gets stack 2, so an offset of 40
                        // + 60 = 100 units.
                        for (int j = 0; j < used; j++) if (zoneMarks[j].gameObject.activeSelf && zoneMarks[j].name == zone) stack++;
                        m.name = zone;
                        m.richText = true;
                        m.text = $"<mark=#000000A0 padding=\"10,10,3,3\">P{id + 1} {name}</mark>";
                        m.color = Session.ColorOf(id);
                        // k converts layout units to screen pixels; shifting left by 150 centres
                        // the 300-unit-wide marker.
                        float k = canvas.transform.localScale.x;
                        m.rectTransform.position = new Vector3(s.x - 150f * k, s.y - (40f + 30f * stack) * k, 0f);
                        m.gameObject.SetActive(true);
                        used++;
                        return;
                    }
                }
                // A guest marks its own vote first, then each remote player's vote follows.
                if (Session.IsClient) Mark(Session.MyId, Mod.PlayerName, Session.MySuggest);
                foreach (var rp in Session.Players.Values) Mark(rp.id, rp.name, rp.suggest);
                if (Session.IsClient)
                {
                    var om = Il2Cpp.OverworldManager.OM;   // flat "GO!" -> "SUGGEST" for guests (votes)
                    // Rewritten every frame because the guest's go button is relabelled to
                    // SUGGEST; the comparison skips assigning unchanged text.
                    if (om != null && om.goButton != null)
                        foreach (var t in om.goButton.GetComponentsInChildren<TMP_Text>(true))
                            if (t.text != "SUGGEST") t.text = "SUGGEST";
                }
            }
            for (int j = used; j < zoneMarks.Count; j++)
                if (zoneMarks[j].gameObject.activeSelf) zoneMarks[j].gameObject.SetActive(false);
            suggestList.text = sb.ToString();
        }

        static void UpdateTags()
        {
            var cam = Camera.main;
            foreach (var rp in Session.Players.Values)
            {
                if (!tags.TryGetValue(rp.id, out var t))
                {
                    t = new Tag{ root = G.Node(canvas, "Tag", 0, 0, 200, 50)};
                    t.name = G.Text(t.root, 0f, 0f, 200f, 30f, "", 22f, G.Cream, TextAlignmentOptions.Center, bold: true);
                    t.barBg = G.Box(t.root, 50f, 32f, 100f, 8f, new Color(0,0,0,0.6f)).rectTransform;
                    t.bar   = G.Box(t.root, 50f, 32f, 100f, 8f, new Color(0.45f, 0.85f, 0.4f)).rectTransform;
                    // Skull icon - shown on the tag once this player is counting down to respawn.
                    var sk = G.Box(t.root, -6f, -2f, 34f, 34f, UnityEngine.Color.white);
                    sk.sprite = Hud.Skull(); sk.preserveAspect = true;
                    sk.gameObject.SetActive(false);
                    t.skull = sk;
                    tags[rp.id] = t;
                }
                bool show = rp.ghost != null && rp.ghost.activeSelf && cam != null && !Gate.PanelVisible;
                Vector3 sp = Vector3.zero;
                if (show)
                {
                    sp = cam.WorldToScreenPoint(rp.ghost.transform.position + Vector3.up * rp.tagHeight);
                    show = sp.z > 0f;
                }
                if (t.root.activeSelf != show) t.root.SetActive(show);  // only on change
                if (!show) continue;
                t.name.richText = true;
                // A negative value means no respawn countdown; zero or more adds the countdown
                // text and the skull.
                int down = Revive.DownSecs(rp);
                t.name.text = $"<mark=#000000A0 padding=\"10,10,3,3\">({Hud.Tag(rp.id)}) {rp.name}{(down >= 0 ? "  " + Hud.DownText(down) : "")}</mark>";
                t.name.color = Session.ColorOf(rp.id);
                bool showSkull = down >= 0 && t.skull.sprite != null;
                if (t.skull.gameObject.activeSelf != showSkull) t.skull.gameObject.SetActive(showSkull);
                bool hpVis = rp.ghostScene == "MAIN SCENE";
                if (t.bar.gameObject.activeSelf != hpVis) { t.bar.gameObject.SetActive(hpVis); t.barBg.gameObject.SetActive(hpVis); }
                // A zero maxHp shows a full bar; otherwise hp 30 of 120 gives 0.25, so a bar 25
                // units wide.
                float frac = rp.maxHp > 0 ? Mathf.Clamp01(rp.hp / rp.maxHp) : 1f;
                t.bar.sizeDelta = new Vector2(100f * frac, 8f);
                // The 200-unit tag is shifted left by half its width and 25 units up, both scaled
                // by the canvas.
                t.root.GetComponent<RectTransform>().position =
                    new Vector3(sp.x - 100f * canvas.transform.localScale.x, sp.y + 25f * canvas.transform.localScale.y, 0);
            }
            // Keys are copied first because removing from the dictionary while enumerating it
            // would throw.
            foreach (var id in new List<byte>(tags.Keys))
                if (!Session.Players.ContainsKey(id)) { UnityEngine.Object.Destroy(tags[id].root); tags.Remove(id); }
        }

        /// <summary>
        /// Rebuilds the panel text: status, player count against the cap, each player with link
        /// round-trip and rate info, then the recent log.
        /// </summary>
        static void RefreshPanel()
        {
            var sb = new StringBuilder();
            sb.Append($"Status: {Session.Status}\n\n");
            if (Session.Active)
            {
                sb.Append($"<color=#c8bba6>Players {Session.Players.Count + 1}/{Mod.MaxPlayers}</color>\n");
                sb.Append($"• {Mod.PlayerName} <color=#c8bba6>(you{(Session.IsHost ? ", host" : "")})</color>\n");
                foreach (var rp in Session.Players.Values)
                {
                    // The host measures every peer; a guest only has its link to the host.
                    string pathTag = "";
                    int peer = Session.IsHost ? rp.peer : (rp.id == 0 ? 0 : -1);
                    if (peer >= 0)
                    {
                        // A negative round-trip hides the tag; path kind 2 reads "relay", and any
                        // other kind reads "direct".
                        int ms = Net.Rtt(peer, out int kind);
                        if (ms >= 0) pathTag = $"  {ms} ms {(kind == 2 ? "relay" : "direct")}";
                    }
                    sb.Append($"• {rp.name}{(rp.id == 0 ? " (host)" : "")} <color=#c8bba6>{pathTag}{Rates.Describe(rp)}</color>\n");
                }
            }
            else
                sb.Append("Not in a co-op session. Use Multiplayer on the main menu.\n");
            sb.Append("\n<color=#9b9284>Recent:</color>\n");
            // Shows at most the last five log entries; from clamps to 0 when there are fewer.
            int from = Math.Max(0, Session.Log.Count - 5);
            for (int i = from; i < Session.Log.Count; i++) sb.Append($"<size=16><color=#9b9284>{Session.Log[i]}</color></size>\n");
            panelText.text = sb.ToString();
            // Only the host can hand out a join code, and leaving is offered only inside a
            // session.
            copyBtn.gameObject.SetActive(Session.IsHost);
            leaveBtn.gameObject.SetActive(Session.Active);
        }
    }
}
