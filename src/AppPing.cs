/*
 * Measures round-trip time to peers about once a second. Tick sends a phase-0 ping carrying the
 * local clock, the receiver's Handle echoes that stamp back as phase 1, and the original sender
 * turns its age into smoothed milliseconds per peer.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WanderNet;

/// Round-trip time per peer, measured with our own ping packets.
public static class AppPing
{
    static readonly Dictionary<int, float> rtt = new();
    /// <summary>
    /// Rounds the smoothed value to whole milliseconds; -1 means no echo has come back from that
    /// peer yet.
    /// </summary>
    public static int Rtt(int peer) => rtt.TryGetValue(peer, out var v) ? Mathf.RoundToInt(v) : -1;
    public static void Reset() => rtt.Clear();

    static float sendT;
    public static void Tick()
    {
        if (!Session.Active || Time.unscaledTime < sendT) return;
        sendT = Time.unscaledTime + 1f;
        var w = new W(Msg.Ping, Session.MyId);
        w.b.Write((byte)0);
        w.b.Write(Time.realtimeSinceStartup);
        var b = w.Bytes();
        if (Session.IsHost) { foreach (var p in Session.Players.Values) if (p.peer >= 0) Net.Send(p.peer, false, b, b.Length); }
        else Session.ToHost(b, false);
    }
    public static void Handle(byte from, R r)
    {
        byte phase = r.b.ReadByte(); float t0 = r.b.ReadSingle();
        // A client only talks to the host, so it replies to and records under peer 0; a host drops
        // pings from ids with no peer.
        int peer = Session.IsHost ? Session.PeerOf(from) : 0;
        if (peer < 0) return;
        if (phase == 0)
        { var w = new W(Msg.Ping, Session.MyId); w.b.Write((byte)1); w.b.Write(t0); var b = w.Bytes(); Net.Send(peer, false, b, b.Length); }
        else
        {
            float ms = (Time.realtimeSinceStartup - t0) * 1000f;
            if (ms < 0 || ms > 5000) return; // wild clock jump, ignore
            // Smooths by 30% per sample: from 100 ms, a 200 ms echo gives 100 + 0.3 × 100 = 130
            // ms.
            rtt[peer] = rtt.TryGetValue(peer, out var old) ? Mathf.Lerp(old, ms, 0.3f) : ms;
        }
    }
}
