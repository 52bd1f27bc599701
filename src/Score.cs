using System.Collections.Generic;
using HarmonyLib;
using Il2Cpp;
using Il2CppTMPro;
using UnityEngine;

namespace WanderNet;

/// <summary>The team's scores for the run. The host counts each player's kills (the hit that
/// finished an enemy, credited to whoever the host was applying it for) and coins picked up,
/// and sends the table (Msg.Score) so every machine's board shows the whole team once the run
/// ends in a team game over.</summary>
public static class Score
{
    public class Row { public byte id; public string name; public int kills, coins; }

    private static readonly Dictionary<byte, Row> rows = new Dictionary<byte, Row>();
    private static int coinsAtStart;
    private static float sendT;
    private static bool dirty, sentFinal;
    private static GameObject canvas, panel;
    private static TextMeshProUGUI board;

    /// <summary>Run time so far (the game's run clock, mirrored to guests by World; it stops
    /// at game over); 0 outside a run.</summary>
    public static float RoundSeconds => Sync.Scene == "MAIN SCENE" && GM.gm != null ? GM.gm.gameTime : 0f;

    /// <summary>The board is up where the game shows its own results: the team's game over.</summary>
    public static bool Visible => Session.Active && Sync.Scene == "MAIN SCENE" && Down.TeamIsOver;

    public static void OnSceneLoaded()
    {
        rows.Clear();
        coinsAtStart = Coins.Collected;
        dirty = sentFinal = false;
    }

    private static Row Of(byte id)
    {
        if (!rows.TryGetValue(id, out var r)) rows[id] = r = new Row { id = id };
        r.name = Session.NameOf(id);
        return r;
    }

    /// <summary>Host: a guest picked up one of the host's coins.</summary>
    public static void CoinFor(byte id) { if (Session.IsHost && id != 0) { Of(id).coins++; dirty = true; } }

    [HarmonyPatch(typeof(AM), "RemoveAgent")]
    private static class Patch_Kill
    {
        private static void Prefix(Agent __0)
        {
            if (!Session.IsHost || Sync.Scene != "MAIN SCENE" || __0 == null || !__0.enemy) return;
            // Only a hit that took it to 0 hp: no-reward despawns (far-enemy cleanup, a guest's
            // absorb applied on the host) are no kill of the host's.
            if (__0.currentHP > 0f) return;
            // While the host applies a guest's (or bot's) hit, RemoteHitAs names that player.
            Of(Enemies.RemoteHitAs == 255 ? (byte)0 : Enemies.RemoteHitAs).kills++;
            dirty = true;
        }
    }

    public static void Tick()
    {
        if (Session.IsHost && Sync.Scene == "MAIN SCENE")
        {
            var me = Of(0);
            if (me.coins != Coins.Collected - coinsAtStart) { me.coins = Coins.Collected - coinsAtStart; dirty = true; }
            foreach (var p in Session.Players.Values) Of(p.id);
            bool final = Down.TeamIsOver && !sentFinal;
            if ((dirty && Time.unscaledTime >= sendT) || final)
            {
                sendT = Time.unscaledTime + 2f;
                dirty = false;
                sentFinal |= final;
                var w = new W(Msg.Score, 0);
                w.b.Write((byte)rows.Count);
                foreach (var r in rows.Values) { w.b.Write(r.id); w.S(r.name); w.b.Write(r.kills); w.b.Write(r.coins); }
                Session.Broadcast(w.Bytes(), true, 255, true);
            }
        }
        Draw();
    }

    public static void Handle(R r)
    {
        rows.Clear();
        int n = r.b.ReadByte();
        for (int i = 0; i < n; i++)
        {
            var row = new Row { id = r.b.ReadByte(), name = r.b.ReadString(), kills = r.b.ReadInt32(), coins = r.b.ReadInt32() };
            rows[row.id] = row;
        }
    }

    private static void Draw()
    {
        if (canvas == null)
        {
            if (G.Font == null) return;
            canvas = G.Canvas("WanderNet Score", 970, true);
            panel = G.Node(canvas, "ScorePanel", 560f, 200f, 800f, 600f);
            G.Box(panel, 0f, 0f, 800f, 600f, G.PanelCol);
            G.Text(panel, 0f, 20f, 800f, 50f, "TEAM SCORE", 34f, G.AccentHi, TextAlignmentOptions.Center, true);
            board = G.Text(panel, 60f, 90f, 680f, 480f, "", 24f, G.Cream);
            board.richText = true;
        }
        G.FitAspect(canvas);
        bool show = Visible;
        if (panel.activeSelf != show) panel.SetActive(show);
        if (!show) return;
        var list = new List<Row>(rows.Values);
        list.Sort((a, b) => b.kills != a.kills ? b.kills.CompareTo(a.kills) : b.coins.CompareTo(a.coins));
        var sb = new System.Text.StringBuilder();
        sb.Append($"Run time {(int)RoundSeconds / 60}:{(int)RoundSeconds % 60:00}\n\n");
        foreach (var r in list)
            sb.Append($"<color={Session.Hex(r.id)}>{r.name}</color>   kills {r.kills}   coins {r.coins}\n");
        board.text = sb.ToString();
    }
}
