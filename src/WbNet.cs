/*
 * Loads the native transport library at runtime and wraps its exports as delegates. Load must
 * succeed before Host, Join, Send, Kick or Poll are called, since their delegate fields stay null
 * until then; Shutdown and Rtt check Loaded themselves. Poll copies each event out of a shared
 * buffer that grows when an event does not fit.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace WanderNet;

// Bindings to the native transport library (wbnet.dll), resolved at runtime.
public static class WbNet
{
    public const int EV_CONNECTED = 1;
    public const int EV_DISCONNECTED = 2;
    public const int EV_DATA = 3;
    public const int EV_LOG = 4;
    public const int EV_READY = 5;
    public const int MODE_INTERNET = 0;
    public const int MODE_LAN = 1;

    public static string LoadError = "";

    static IntPtr lib;
    /// <summary>
    /// Reused by every Poll; it starts at 1 MiB and keeps any larger size it is grown to.
    /// </summary>
    static byte[] pollBuf = new byte[1 << 20];

    delegate int d_host(int mode);
    delegate int d_join(byte[] ticket, int mode);
    delegate void d_kick(int peer);
    delegate int d_poll(out int kind, out int peer, byte[] buf, int cap);
    delegate int d_rtt(int peer, out int pathKind);
    delegate int d_send(int peer, int reliable, byte[] data, int len);
    delegate void d_shutdown();
    delegate int d_ticket(byte[] buf, int cap);
    delegate int d_version();

    static d_host _host;
    static d_join _join;
    static d_send _send;
    static d_poll _poll;
    static d_ticket _ticket;
    static d_rtt _rtt;
    static d_kick _kick;
    static d_shutdown _shutdown;
    static d_version _version;

    public static bool Loaded => lib != IntPtr.Zero;

    static T Fn<T>(string name) where T : Delegate
        => Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(lib, name));

    public static bool Load(string path)
    {
        // A second call after a success returns true without loading again.
        if (Loaded) return true;
        try
        {
            lib = NativeLibrary.Load(path);
            _host = Fn<d_host>("wbnet_host");
            _join = Fn<d_join>("wbnet_join");
            _send = Fn<d_send>("wbnet_send");
            _poll = Fn<d_poll>("wbnet_poll");
            _ticket = Fn<d_ticket>("wbnet_ticket");
            _rtt = Fn<d_rtt>("wbnet_rtt_ms");
            _kick = Fn<d_kick>("wbnet_kick");
            _shutdown = Fn<d_shutdown>("wbnet_shutdown");
            _version = Fn<d_version>("wbnet_version");
            return true;
        }
        catch (Exception ex)
        {
            // A missing export also ends here and leaves Loaded false, even though the library
            // itself was loaded.
            LoadError = ex.Message;
            lib = IntPtr.Zero;
            return false;
        }
    }

    public static int Host(int mode) => _host(mode);

    /// <summary>
    /// The ticket is passed as UTF-8 bytes with a terminating zero byte appended.
    /// </summary>
    public static int Join(string ticket, int mode) => _join(Encoding.UTF8.GetBytes(ticket + "\0"), mode);

    public static int Send(int peer, bool reliable, byte[] data, int len) => _send(peer, reliable ? 1 : 0, data, len);

    public static void Kick(int peer) => _kick(peer);

    public static void Shutdown()
    {
        if (Loaded) _shutdown();
    }

    public static int Rtt(int peer, out int pathKind)
    {
        pathKind = 0;
        // Without the library this returns -1 with a path kind of 0.
        if (!Loaded) return -1;
        return _rtt(peer, out pathKind);
    }

    // -1 means nothing queued; below -1 the buffer was too small, so grow it and retry
    public static bool Poll(out int kind, out int peer, out byte[] data)
    {
        data = null;
        int n = _poll(out kind, out peer, pollBuf, pollBuf.Length);
        if (n == -1) return false;
        if (n < -1)
        {
            // The new size comes from the returned value and is doubled, so n = -5002 gives 10000
            // bytes; the retry fails if it still reports a negative value.
            pollBuf = new byte[-(n + 2) * 2];
            n = _poll(out kind, out peer, pollBuf, pollBuf.Length);
            if (n < 0) return false;
        }
        // Only the n filled bytes are copied out, so callers keep their data after the next poll
        // overwrites pollBuf.
        data = new byte[n];
        Buffer.BlockCopy(pollBuf, 0, data, 0, n);
        return true;
    }

    public static string Ticket()
    {
        byte[] buf = new byte[4096];
        int n = _ticket(buf, buf.Length);
        // A zero or negative count yields an empty string, and at most 4096 bytes are ever read.
        if (n <= 0) return "";
        return Encoding.UTF8.GetString(buf, 0, n);
    }
}
