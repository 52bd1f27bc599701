/*
 * Frames network messages and tunes each guest's update rate from measured bandwidth and latency.
 * On the host, StartProbe sends a 256 KB burst and the guest acknowledges its last chunk. The
 * elapsed time gives a Mbps figure, and after each ack the interval for the best rate so far is
 * sent as RateSet; up to three probes run, 3 s apart. Tick then checks RTT each second, moving a
 * congested link to slower updates and restoring it after sustained recovery.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace WanderNet;

public sealed class R
{
    public readonly BinaryReader b;
    public readonly Msg type;
    public readonly byte from; // sender's host-assigned id (0 from a client = host itself)
    public R(byte[] data)
    {
        b = new BinaryReader(new MemoryStream(data), Encoding.UTF8);
        type = (Msg)b.ReadByte();
        from = b.ReadByte();
    }
    public Vector3 V3() => new(b.ReadSingle(), b.ReadSingle(), b.ReadSingle());
}

/// <summary>
/// Writes the header that R's constructor consumes, one byte of Msg type and one of sender id,
/// ahead of whatever goes through b; Bytes flushes and copies out the whole buffer.
/// </summary>
public sealed class W
{
    readonly MemoryStream ms = new(256);
    public readonly BinaryWriter b;
    public W(Msg m, byte from = 0) { b = new BinaryWriter(ms, Encoding.UTF8); b.Write((byte)m); b.Write(from); }
    public W V3(Vector3 v) { b.Write(v.x); b.Write(v.y); b.Write(v.z); return this; }
    public W S(string s) { b.Write(s ?? ""); return this; }
    public byte[] Bytes()
    {
        b.Flush();
        return ms.ToArray();
    }
}

/// <summary>Bandwidth probe - says how fast the link actually is, measured, not asked.</summary>
public static class Rates
{
    public const int ProbeBytes = 256 * 1024, Chunk = 16 * 1024;
    /// <summary>
    /// Update interval per tier, indexed by tier: 0 is the fastest at 50 ms, 2 the slowest at 200
    /// ms.
    /// </summary>
    static readonly float[] Intervals = { 0.05f, 0.10f, 0.20f };

    class LinkState
    {
        public float startT;
        public int probesDone; public float nextProbe;
        public bool inFlight;
        public float badSince, goodSince, lastCheck;
        public float mbps = -1;
        public int baseTier = 1, tier = 1; // best this link can do vs where we are now
        public float baseRtt = -1;
    }
    static readonly Dictionary<byte, LinkState> links = new();
    public static float MyInterval = 0.1f;

    /// <summary>
    /// Ids with no measured link, and every id on a client, fall back to 100 ms.
    /// </summary>
    public static float IntervalFor(byte id) => links.TryGetValue(id, out var s) ? Intervals[s.tier] : 0.1f;
    public static void Forget(byte id) => links.Remove(id);
    public static void Reset() { links.Clear(); MyInterval = 0.1f; }

    public static string Describe(RemotePlayer p)
    {
        if (!Session.IsHost || !links.TryGetValue(p.id, out var s)) return "";
        if (s.mbps < 0 || s.probesDone < 3) return "   measuring...";
        return $"   {s.mbps:F0} Mbps · {(int)(Intervals[s.tier] * 1000)} ms updates";
    }

    /// <summary>
    /// 5 Mbps or more gives tier 0, 2 Mbps or more tier 1, anything less tier 2.
    /// </summary>
    static int TierFor(float mbps) => mbps >= 5 ? 0 : mbps >= 2 ? 1 : 2;

    public static void StartProbe(byte id)
    {
        if (!Session.IsHost) return;
        if (!links.TryGetValue(id, out var s)) links[id] = s = new LinkState();
        s.startT = Time.realtimeSinceStartup; s.inFlight = true;
        var peer = Session.PeerOf(id);
        if (peer < 0) { s.inFlight = false; return; }
        var chunk = new byte[Chunk];
        int n = ProbeBytes / Chunk;
        for (int i = 0; i < n; i++)
        {
            var w = new W(Msg.Probe, 0);
            // Only the last chunk is flagged true, so the client acks once, after all 256 KB have
            // arrived in order over the reliable channel.
            w.b.Write(i == n - 1); w.b.Write(chunk);
            var bytes = w.Bytes();
            Net.Send(peer, reliable: true, bytes, bytes.Length);
        }
    }

    static void Apply(byte id, LinkState s)
    {
        var w = new W(Msg.RateSet, 0);
        w.b.Write((int)(Intervals[s.tier] * 1000));
        var b = w.Bytes(); Net.Send(Session.PeerOf(id), reliable: true, b, b.Length);
    }

    public static void Handle(byte from, R r)
    {
        switch (r.type)
        {
            case Msg.Probe:
                if (Session.IsClient && r.b.ReadBoolean())
                    Session.ToHost(new W(Msg.ProbeAck, Session.MyId).Bytes(), reliable: true);
                break;

            case Msg.ProbeAck:
                if (Session.IsHost && links.TryGetValue(from, out var s) && s.inFlight)
                {
                    // keep the best of the probes - one that queued behind player data
                    // understates what the link can carry.
                    s.inFlight = false; s.probesDone++;
                    float secs = Mathf.Max(.001f, Time.realtimeSinceStartup - s.startT);
                    // Worked: 256 KB is 2,097,152 bits, so arriving in 0.5 s gives about 4.2 Mbps,
                    // which is tier 1.
                    float m = ProbeBytes * 8f / secs / 1e6f;
                    if (m > s.mbps) s.mbps = m;
                    // Each ack resets both tiers to the best measurement so far, discarding any
                    // congestion step taken meanwhile.
                    s.baseTier = s.tier = TierFor(s.mbps);
                    if (s.probesDone < 3) s.nextProbe = Time.realtimeSinceStartup + 3;
                    else Session.L($"{Session.NameOf(from)}: {s.mbps:F1} Mbps -> {(int)(Intervals[s.tier] * 1000)} ms updates");
                    Apply(from, s);
                }
                break;

            case Msg.RateSet:
                if (Session.IsClient)
                {
                    // Clamped to the 50 to 200 ms span of the tiers, whatever value the host
                    // sends.
                    MyInterval = Mathf.Clamp(r.b.ReadInt32() / 1000f, 0.05f, 0.20f);
                    Session.L($"Update rate set to {(int)(MyInterval * 1000)} ms");
                }
                break;
        }
    }

    public static void Tick()
    {
        if (!Session.IsHost) return;
        float now = Time.realtimeSinceStartup;
        foreach (var kv in new List<KeyValuePair<byte, LinkState>>(links))
        {
            var s = kv.Value;
            // The second and third probes start only after the previous one is acked and its 3 s
            // wait has passed; RTT tracking needs a measurement and runs at most once a second.
            if (!s.inFlight && s.probesDone > 0 && s.probesDone < 3 && now > s.nextProbe)
            { StartProbe(kv.Key); continue; }
            else if (s.mbps < 0 || now - s.lastCheck < 1f) continue;

            s.lastCheck = now;
            int rtt = Net.Rtt(Session.PeerOf(kv.Key), out _);
            if (rtt < 0) continue;
            if (s.baseRtt < 0 || rtt < s.baseRtt) s.baseRtt = rtt;

            // The congestion signal is the link getting SLOWER than its own
            // measured best.
            bool bad = rtt > s.baseRtt * 2 + 80;
            // badSince and goodSince record when the current streak began; 0 means no streak is
            // running.
            if (bad) { s.goodSince = 0; if (s.badSince == 0) s.badSince = now; }
            else { s.badSince = 0; if (s.goodSince == 0) s.goodSince = now; }

            // Worked: with a 40 ms base, RTT above 160 ms for over 4 s moves one tier slower,
            // never past tier 2; clearing badSince means a further step needs another 4 s.
            if (bad && now - s.badSince > 4 && s.tier < 2)
            {
                s.tier++; s.badSince = 0;
                Session.L($"{Session.NameOf(kv.Key)}: connection struggling -> {(int)(Intervals[s.tier] * 1000)} ms");
                Apply(kv.Key, s);
            }
            else if (!bad && s.tier > s.baseTier && now - s.goodSince > 30)
            {
                // Recovery goes back one tier after 30 s without congestion, never faster than the
                // measured tier; each further step needs another 30 s.
                s.tier--; s.goodSince = now;
                Apply(kv.Key, s);
            }
        }
    }
}
