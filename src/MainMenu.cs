/*
 * Puts a Multiplayer button on the Start Menu and draws a two-page co-op menu over it: a main page
 * for name, hosting, joining, players, mode and chat, and a list page of found Steam games.
 * OnSceneLoaded resets the open flags and, on the Start Menu scene, adds the entry whose click
 * sets open. Tick then builds the canvas once, on the first frame a font exists, shows whichever
 * page open and listOpen select, and refreshes every label from Session, UI, GameModes and
 * SteamTransport each frame. Kick and game buttons are fixed in number and map by row to kickIds
 * and gameIds, which each tick rebuilds.
 */
using System.Collections.Generic;
using Il2Cpp;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.UI;

namespace WanderNet
{
    /// The co-op menu behind the Multiplayer entry on the Start Menu: name, solo, host, join by
    /// code, Steam lobbies and the games list, the host's players, arcade and the game mode.
    public static class MainMenu
    {
        /// <summary>
        /// True only when the menu was opened and the canvas has been built, so it stays false
        /// after Open until the first Build.
        /// </summary>
        public static bool Visible { get { return open && canvas != null; } }
        static bool open, listOpen;
        static GameObject canvas, mainPage, listPage;
        static TextMeshProUGUI nameText, codeText, statusText, notice, playersText, listText, chatText;
        static Button lanBtn, publicBtn, arcadeBtn, modeBtn, castlesBtn, inviteBtn, leaveBtn, chatBtn;
        static readonly List<Button> kickBtns = new List<Button>(), gameBtns = new List<Button>();
        static readonly List<byte> kickIds = new List<byte>();
        static readonly List<ulong> gameIds = new List<ulong>();
        static int editing;   // 0 none, 1 the name, 2 the join code, 3 a chat line
        /// <summary>
        /// Number of game rows built on the list page; lobbies found beyond this count get no
        /// button.
        /// </summary>
        const int Games = 8;

        public static void OnSceneLoaded(string scene)
        {
            // A scene change closes both pages and ends any text edit, so a half-typed name or
            // code does not carry into the next scene.
            open = listOpen = false;
            if (G.Editing) G.EndEdit();
            if (scene == "Start Menu") AddEntry();
        }

        // The Multiplayer entry: a copy of the game's own start button just below it.
        static void AddEntry()
        {
            // Needs a StartMenuManager in the scene; the copy gets the same parent, so it keeps
            // the start button's look and layout.
            var src = UnityEngine.Object.FindObjectOfType<StartMenuManager>().startButton.gameObject;
            var go = UnityEngine.Object.Instantiate(src, src.transform.parent);
            go.name = "Multiplayer";
            var rt = go.GetComponent<RectTransform>();
            var srt = src.GetComponent<RectTransform>();
            // Places the copy one button height plus 16 below the original, e.g. a 100-high button
            // at y 0 puts the entry at y -116.
            rt.anchoredPosition = srt.anchoredPosition - new Vector2(0f, srt.sizeDelta.y + 16f);
            var b = go.GetComponent<Button>();
            // A fresh click event replaces the copied one, so none of the start button's listeners
            // run from the new entry.
            b.onClick = new Button.ButtonClickedEvent();
            b.onClick.AddListener((UnityEngine.Events.UnityAction)(System.Action)Open);
            G.SetLabel(b, "MULTIPLAYER");
        }

        static void Open()
        {
            open = true; listOpen = false;
            // A kick that came in while the menu was closed is shown as soon as it opens.
            if (Session.kickedBack) ShowKicked();
        }

        static void Close()
        {
            if (G.Editing) G.EndEdit();
            open = listOpen = false;
        }

        static void ShowKicked()
        {
            // Clearing the flag first means the notice is written once per kick, not on every
            // tick.
            Session.kickedBack = false;
            // notice stays null until Build has run.
            if (notice != null) notice.text = "The host turned you away: " + Session.Status;
        }

        static void Build()
        {
            // 360 + 1200 + 360 and 460 + 1000 + 460 both make 1920, so the two panels share a
            // centre line across that width.
            canvas = G.Canvas("WanderNet Menu", 1000, true);
            mainPage = G.Page(canvas, "Main");
            G.Shade(mainPage);
            var p = G.Node(mainPage, "Panel", 360f, 60f, 1200f, 960f);
            G.Box(p, 0f, 0f, 1200f, 960f, G.PanelCol);
            G.Text(p, 40f, 20f, 1120f, 50f, Mod.Display, 34f, G.AccentHi, TextAlignmentOptions.Center, true);

            nameText = G.Text(p, 40f, 96f, 700f, 44f, "", 26f, G.Cream);
            G.Btn(p, 760f, 92f, 200f, 50f, "EDIT NAME", 20f, () => Edit(1));
            // SOLO leaves any active session and then closes the menu.
            G.Btn(p, 980f, 92f, 180f, 50f, "SOLO", 20f, () => { if (Session.Active) Session.Leave(); Close(); });

            G.Text(p, 40f, 170f, 300f, 40f, "HOST", 24f, G.Muted, TextAlignmentOptions.TopLeft, true);
            // The LAN toggle picks the mode for both hosting and joining by code; the Steam
            // buttons do not read it.
            G.Btn(p, 40f, 214f, 260f, 56f, "HOST GAME", 22f, () => { Session.StartHost(UI.Lan ? WbNet.MODE_LAN : WbNet.MODE_INTERNET); });
            // Toggles are saved at once; their labels are refreshed in TickMain rather than here.
            lanBtn = G.Btn(p, 320f, 214f, 220f, 56f, "", 20f, () => { UI.Lan = !UI.Lan; Mod.SavePrefs(); });
            G.Btn(p, 580f, 214f, 280f, 56f, "STEAM HOST", 22f, () => { Session.StartSteamHost(UI.SteamPublic); });
            publicBtn = G.Btn(p, 880f, 214f, 280f, 56f, "", 20f, () => { UI.SteamPublic = !UI.SteamPublic; Mod.SavePrefs(); });

            G.Text(p, 40f, 296f, 300f, 40f, "JOIN", 24f, G.Muted, TextAlignmentOptions.TopLeft, true);
            codeText = G.Text(p, 40f, 340f, 560f, 50f, "", 22f, G.Cream);
            G.Btn(p, 620f, 336f, 180f, 56f, "EDIT CODE", 20f, () => Edit(2));
            G.Btn(p, 820f, 336f, 160f, 56f, "JOIN", 22f, () =>
            {
                if (G.Editing) G.EndEdit();
                Session.Join(UI.JoinCode, UI.Lan ? WbNet.MODE_LAN : WbNet.MODE_INTERNET);
            });
            G.Btn(p, 1000f, 336f, 160f, 56f, "STEAM GAMES", 18f, OpenList);

            statusText = G.Text(p, 40f, 420f, 1120f, 70f, "", 22f, G.Cream);
            statusText.richText = true;
            notice = G.Text(p, 40f, 490f, 1120f, 40f, "", 22f, G.AccentHi);

            playersText = G.Text(p, 40f, 540f, 640f, 300f, "", 22f, G.Cream);
            playersText.richText = true;
            // One kick row per possible guest, MaxPlayers minus this player. Each lambda captures
            // its own copy of i, so a row stays fixed while kickIds is rebuilt each tick; a click
            // on a row past the current list does nothing.
            for (int i = 0; i < Mod.MaxPlayers - 1; i++)
            {
                int row = i;
                kickBtns.Add(G.Btn(p, 700f, 570f + 28f * i, 220f, 26f, "KICK", 16f, () =>
                {
                    if (row < kickIds.Count) Session.Kick(kickIds[row]);
                }));
            }
            modeBtn = G.Btn(p, 940f, 540f, 220f, 50f, "", 18f, GameModes.Cycle);
            castlesBtn = G.Btn(p, 940f, 600f, 220f, 50f, "", 18f, GameModes.CycleCastles);
            // If the current transport is not a SteamTransport the cast gives null and the click
            // does nothing; TickMain hides the button unless Net.IsSteam.
            inviteBtn = G.Btn(p, 940f, 660f, 220f, 50f, "INVITE", 20f, () => { (Net.T as SteamTransport)?.Invite(); });
            leaveBtn = G.Btn(p, 940f, 720f, 220f, 50f, "LEAVE", 20f, () => { Session.Leave(); });
            chatBtn = G.Btn(p, 940f, 780f, 220f, 50f, "CHAT", 20f, () => Edit(3));
            chatText = G.Text(p, 40f, 840f, 880f, 36f, "", 20f, G.Cream);

            arcadeBtn = G.Btn(p, 40f, 880f, 300f, 56f, "", 20f, () =>
            {
                // One button toggles arcade mode, passing a reason string to Enter or Exit.
                if (Arcade.On) Arcade.Exit("left from the menu"); else Arcade.Enter("chosen on the menu");
            });
            G.Btn(p, 960f, 880f, 200f, 56f, "CLOSE", 22f, Close);

            listPage = G.Page(canvas, "Games");
            G.Shade(listPage);
            var q = G.Node(listPage, "Panel", 460f, 100f, 1000f, 880f);
            G.Box(q, 0f, 0f, 1000f, 880f, G.PanelCol);
            G.Text(q, 40f, 20f, 920f, 50f, "STEAM GAMES", 32f, G.AccentHi, TextAlignmentOptions.Center, true);
            listText = G.Text(q, 40f, 80f, 920f, 40f, "", 22f, G.Muted);
            // Rows are 66 apart from y 130, so the eighth spans 592 to 648, clear of the REFRESH
            // and BACK row at 790.
            for (int i = 0; i < Games; i++)
            {
                int row = i;
                gameBtns.Add(G.Btn(q, 40f, 130f + 66f * i, 920f, 56f, "", 20f, () =>
                {
                    // Joining closes the list page but leaves the menu open, so the main page with
                    // its status line comes back.
                    if (row < gameIds.Count) { listOpen = false; Session.JoinSteam(gameIds[row]); }
                }));
            }
            G.Btn(q, 40f, 790f, 300f, 60f, "REFRESH", 22f, SteamTransport.Refresh);
            G.Btn(q, 660f, 790f, 300f, 60f, "BACK", 22f, () => { listOpen = false; });
            // Both pages start hidden; Tick switches them on from the open flags.
            mainPage.SetActive(false);
            listPage.SetActive(false);
        }

        static void Edit(int which)
        {
            // Only one edit runs at a time: any earlier edit is ended before the new one starts.
            if (G.Editing) G.EndEdit();
            editing = which;
            // editing picks the callback here and, in Tick, the length cap: 24 for the name, 200
            // for the code, 100 for chat. The name is stored as given, while the code and chat
            // line are read back from the edit buffer and trimmed.
            if (which == 1) G.BeginEdit(Mod.PlayerName, s => { Mod.PlayerName = s; Mod.SavePrefs(); editing = 0; });
            else if (which == 2) G.BeginEdit(UI.JoinCode, s => { UI.JoinCode = G.EditBuffer.Trim(); editing = 0; });
            else G.BeginEdit("", s => { Say(G.EditBuffer.Trim()); editing = 0; });
        }

        // A chat line: the host sends it to everyone, a guest to the host, which passes it on.
        static void Say(string line)
        {
            // Empty lines, and lines typed with no session, are dropped; a sent line is also added
            // to this player's own log under their name.
            if (line.Length == 0 || !Session.Active) return;
            var w = new W(Msg.Chat, Session.MyId);
            w.S(line);
            Session.ToAll(w.Bytes(), true);
            Session.L(Mod.PlayerName + ": " + line);
        }

        static void OpenList()
        {
            if (G.Editing) G.EndEdit();
            listOpen = true;
            // Each opening of the list starts a fresh search.
            SteamTransport.Refresh();
        }

        public static void Tick()
        {
            if (canvas == null)
            {
                if (G.Font == null) return;
                Build();
            }
            // Picks up a kick that arrives while the menu is already open.
            if (open && Session.kickedBack) ShowKicked();
            // SetActive is called only when the wanted state differs from the current one.
            if (mainPage.activeSelf != (open && !listOpen)) mainPage.SetActive(open && !listOpen);
            if (listPage.activeSelf != (open && listOpen)) listPage.SetActive(open && listOpen);
            // With the menu closed nothing below runs, so labels and edits refresh only while it
            // is visible.
            if (!open) return;
            G.FitAspect(canvas);
            if (G.Editing) G.TickEdit(editing == 2 ? 200 : editing == 3 ? 100 : 24);
            if (listOpen) TickList(); else TickMain();
        }

        static void TickMain()
        {
            // While a field is being edited its label shows the edit buffer with a trailing
            // underscore as a cursor.
            nameText.text = "Name: " + (editing == 1 ? G.EditBuffer + "_" : Mod.PlayerName);
            codeText.text = "Code: " + (editing == 2 ? G.EditBuffer + "_" : UI.JoinCode);
            G.SetLabel(lanBtn, UI.Lan ? "LAN: ON" : "LAN: OFF");
            G.SetLabel(publicBtn, UI.SteamPublic ? "PUBLIC LOBBY: ON" : "PUBLIC LOBBY: OFF");
            G.SetLabel(arcadeBtn, Arcade.On ? "ARCADE: ON" : "ARCADE: OFF");

            string st = "Status: " + Session.Status;
            // The join code shows only for a host whose session has a non-empty Ticket.
            if (Session.IsHost && Session.Ticket.Length > 0) st += "\nJoin code: " + Session.Ticket;
            if (!WbNet.Loaded && WbNet.LoadError.Length > 0) st += "\n<color=#ff8060>Transport not loaded: " + WbNet.LoadError + "</color>";
            statusText.text = st;
            // A kick notice is cleared once a new session is active.
            if (Session.Active && notice.text.Length > 0) notice.text = "";

            // kickIds follows Session.Players in the same order the names are listed, skipping id
            // 0, so kick row i matches the i-th listed guest.
            kickIds.Clear();
            var sb = new System.Text.StringBuilder();
            if (Session.Active)
            {
                // One is added for this player, who is listed separately as you; e.g. two remote
                // players with a maximum of 4 reads 3/4.
                sb.Append($"Players {Session.Players.Count + 1}/{Mod.MaxPlayers}\n");
                sb.Append($"• {Mod.PlayerName} (you{(Session.IsHost ? ", host" : "")})\n");
                foreach (var rp in Session.Players.Values)
                {
                    sb.Append($"• <color={Session.Hex(rp.id)}>{rp.name}</color>{(rp.id == 0 ? " (host)" : "")}\n");
                    if (Session.IsHost && rp.id != 0) kickIds.Add(rp.id);
                }
            }
            playersText.text = sb.ToString();
            for (int i = 0; i < kickBtns.Count; i++)
            {
                // Rows past the current guest count are hidden.
                bool on = i < kickIds.Count;
                if (kickBtns[i].gameObject.activeSelf != on) kickBtns[i].gameObject.SetActive(on);
                if (on) G.SetLabel(kickBtns[i], "KICK " + Session.NameOf(kickIds[i]));
            }
            bool host = Session.IsHost;
            // Only the host sees and cycles the mode and castle count.
            modeBtn.gameObject.SetActive(host);
            castlesBtn.gameObject.SetActive(host);
            if (host)
            {
                G.SetLabel(modeBtn, "MODE: " + GameModes.Name(GameModes.Current));
                G.SetLabel(castlesBtn, "CASTLES: " + GameModes.Castles);
            }
            inviteBtn.gameObject.SetActive(Net.IsSteam);
            chatBtn.gameObject.SetActive(Session.Active);
            chatText.text = editing == 3 ? "Say: " + G.EditBuffer + "_" : "";
            leaveBtn.gameObject.SetActive(Session.Active);
        }

        static void TickList()
        {
            // PumpList runs each tick while the list is open, before the status and rows are read.
            SteamTransport.PumpList();
            listText.text = SteamTransport.Searching ? "Searching..." : SteamTransport.ListStatus;
            // gameIds is rebuilt in step with the visible rows, so each button joins the lobby
            // named on it.
            gameIds.Clear();
            for (int i = 0; i < gameBtns.Count; i++)
            {
                bool on = i < SteamTransport.Found.Count;
                if (gameBtns[i].gameObject.activeSelf != on) gameBtns[i].gameObject.SetActive(on);
                if (!on) continue;
                var l = SteamTransport.Found[i];
                gameIds.Add(l.id);
                // A lobby on another network version still shows, with its version appended, e.g.
                // "FRIEND  Name  2/4  (version 3)".
                string ver = l.ver == Mod.NetVersion ? "" : $"  (version {l.ver})";
                G.SetLabel(gameBtns[i], $"{(l.friend ? "FRIEND  " : "")}{l.name}  {l.players}/{Mod.MaxPlayers}{ver}");
            }
        }
    }
}
