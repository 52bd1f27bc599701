using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace WanderNet;

// Transports of the two connection paths: the iroh peer (wbnet.dll) and Steam P2P.
// Net routes; the rest of the mod does not know what a wire is.
public static class Net
{
    public static ITransport T;
    /// <summary>
    /// Bytes are counted when a message is handed to Net.Send, whether or not the transport accepts
    /// them.
    /// </summary>
    public static long SentTotal;                 // bytes since start -> the `bw:` log line

    // ---- bandwidth (net profiling; see the bw: lines in the log) ----
    // Our output per message ID.
    public static readonly long[] SentBy = new long[256];
    private static readonly long[] bwPrev = new long[256];
    private static float bwT0;
    private static long bwPrevTotal;
    private static string bwLast = "bw: -";

    public static string Kind => T?.Name ?? "";
    public static bool IsSteam => T is SteamTransport;

    public static int Send(int peer, bool reliable, byte[] d, int len)
    {
        if (peer < 0) return 0;
        // The first byte is the message ID. Bytes are tallied before the transport check, so sends
        // made with no transport still count.
        if (len > 0) { SentBy[d[0]] += len; SentTotal += len; }
        if (T == null) return 0;
        return T.Send(peer, reliable, d, len);
    }

    // KB/s for everything and the top message IDs.
    public static string Bandwidth()
    {
        float now = Time.unscaledTime;
        // The first call only records a baseline. Later calls within a second reuse the previous
        // line so the rates have a useful window.
        if (bwT0 == 0)
        {
            bwT0 = now;
            Array.Copy(SentBy, bwPrev, 256);
            bwPrevTotal = SentTotal;
            return "bw: -";
        }
        float dt = now - bwT0;
        if (dt < 1f) return bwLast;
        var list = new List<(long delta, int id)>();
        for (int i = 0; i < 256; ++i)
        {
            long d = SentBy[i] - bwPrev[i];
            if (d > 0) list.Add((d, i));
        }
        list.Sort((a, b) => b.delta.CompareTo(a.delta));
        var sb = new StringBuilder($"bw {(SentTotal - bwPrevTotal) / dt / 1024f:F1} KB/s:");
        for (int i = 0; i < Math.Min(6, list.Count); ++i)
            sb.Append($" {(Msg)(byte)list[i].id}={list[i].delta / dt / 1024f:F1}");
        bwLast = sb.ToString();
        // The baseline moves only after 10 s, so each reported rate is averaged over a window of 1
        // to 10 s.
        if (dt > 10f) { bwT0 = now; Array.Copy(SentBy, bwPrev, 256); bwPrevTotal = SentTotal; }
        return bwLast;
    }

    public static bool Poll(out int kind, out int peer, out byte[] data)
    {
        if (T == null) { kind = 0; peer = -1; data = null; return false; }
        return T.Poll(out kind, out peer, out data);
    }

    public static string Ticket() => T?.Ticket() ?? "";

    public static int Rtt(int peer, out int pathKind)
    {
        pathKind = 0;
        int r = T != null ? T.Rtt(peer, out pathKind) : -1;
        if (r >= 0) return r;

        // The transport cannot measure this peer; fall back to the app-level ping.
        pathKind = 3;
        return AppPing.Rtt(peer);
    }

    public static void Kick(int peer) => T?.Kick(peer);
    public static void Shutdown()
    {
        try { T?.Shutdown(); } catch (Exception e) { Mod.Log.Warning("shutdown: " + e.Message); }
        T = null;
    }
}

// The iroh peer (wbnet.dll).
public sealed class IrohTransport : ITransport
{
    public string Name => "IROH";

    // null on failure.
    public static IrohTransport Host(int mode) => WbNet.Host(mode) != 0 ? null : new IrohTransport();

    public static int Join(string ticket, int mode, out IrohTransport t)
    {
        // A return of 0 means success. Any other code is passed back to the caller, with t left
        // null.
        int r = WbNet.Join(ticket, mode);
        t = r == 0 ? new IrohTransport() : null;
        return r;
    }

    public int Send(int peer, bool reliable, byte[] d, int len) => WbNet.Send(peer, reliable, d, len);
    public bool Poll(out int kind, out int peer, out byte[] data) => WbNet.Poll(out kind, out peer, out data);
    public string Ticket() => WbNet.Ticket();
    public int Rtt(int peer, out int pathKind) => WbNet.Rtt(peer, out pathKind);
    public void Kick(int peer) => WbNet.Kick(peer);
    public void Shutdown() => WbNet.Shutdown();
}
