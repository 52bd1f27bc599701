/*
 * Gathers rough machine and game telemetry for the log. Start fills the fixed hardware strings
 * from Unity's SystemInfo on the calling thread. It then starts one background thread that reads
 * the memory modules from the SMBIOS firmware table and the game drive's seek-penalty flag, logs a
 * one-line PC summary, and loops forever. While Live(true) is set, the loop computes once a second
 * the game's CPU share from process-time deltas and its working set, plus PDH counters for CPU
 * clock, 3D GPU load and dedicated VRAM. Readers only see plain string and float fields, which
 * hold "n/a" or -1 until a value is known.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using UnityEngine;

namespace WanderNet;

// Rough hardware/game telemetry for the long-session log. One background thread reads the slow
// parts once (memory modules, game drive) and then, while live sampling is wanted, the game's own
// CPU load and working set plus PDH counters for clock, GPU load and VRAM.
public static class SysInfo
{
    public static string Cpu = "", Gpu = "", Os = "", RamTotal = "", RamSticks = "n/a", Drive = "n/a";
    public static int Threads;

    public static string CpuClock = "n/a", GpuUse = "n/a", VramUse = "n/a";
    /// <summary>
    /// Process CPU time over wall time, divided by the thread count: 3 s of CPU in 1 s on 8 threads
    /// gives 37.5.
    /// </summary>
    public static float GameCpu = -1f;      // 100=all threads busy
    public static float GameRamGb = -1f;    // working set

    /// <summary>
    /// Nominal MHz from Unity, scaled by the PDH performance percentage to estimate the live clock.
    /// </summary>
    private static float baseMhz;
    private static bool started;
    /// <summary>
    /// Volatile because Live writes it on the caller's thread while Work reads it on the worker
    /// thread.
    /// </summary>
    private static volatile bool wantLive;
    private static Thread worker;
    private static string gameRoot = "";

    public static void Start()
    {
        // Later Start calls return here, so Start creates only one worker thread.
        if (started) return;
        started = true;
        // A SystemInfo failure leaves the remaining fields at their defaults, and the worker still
        // starts.
        try
        {
            Cpu = SystemInfo.processorType.Trim();
            Threads = SystemInfo.processorCount;
            baseMhz = SystemInfo.processorFrequency;
            Gpu = $"{SystemInfo.graphicsDeviceName} ({SystemInfo.graphicsMemorySize / 1024f:0.#} GB, {SystemInfo.graphicsDeviceType})";
            Os = SystemInfo.operatingSystem;
            RamTotal = $"{SystemInfo.systemMemorySize / 1024f:0} GB";
            // Kept for ReadDrive, which needs a drive-letter root taken from the data path.
            gameRoot = System.IO.Path.GetPathRoot(Application.dataPath) ?? "";
        }
        catch { }
        // A background thread, so the endless loop does not keep the process alive at exit.
        worker = new Thread(Work) { IsBackground = true, Name = "WanderNet SysInfo" };
        worker.Start();
    }

    public static void Live(bool on) => wantLive = on;

    private static void Work()
    {
        // The slow one-time reads run on the worker so Start returns at once, and each one falls
        // back to n/a on its own.
        try { RamSticks = ReadRam(); } catch { RamSticks = "n/a"; }
        try { Drive = ReadDrive(); } catch { Drive = "n/a"; }
        try { Mod.Log.Msg($"PC: {Cpu} ({Threads} threads) | {Gpu} | RAM {RamTotal} {RamSticks} | game drive {Drive} | {Os}"); } catch { }

        var proc = Process.GetCurrentProcess();
        var lastCpu = TimeSpan.Zero;
        var lastT = DateTime.MinValue;
        Pdh pdh = null;
        while (true)
        {
            try
            {
                // Resetting lastT while idle makes the first live tick only set a baseline,
                // instead of dividing across the idle gap.
                if (!wantLive) { Thread.Sleep(500); lastT = DateTime.MinValue; continue; }
                proc.Refresh();
                var now = DateTime.UtcNow;
                var cpu = proc.TotalProcessorTime;
                if (lastT != DateTime.MinValue)
                {
                    var dt = (now - lastT).TotalSeconds;
                    // Intervals under 0.1 s are skipped as too noisy, and Math.Max keeps a zero
                    // thread count from dividing by zero.
                    if (dt > .1) GameCpu = (float)((cpu - lastCpu).TotalSeconds / dt / Math.Max(1, Threads) * 100);
                }
                lastCpu = cpu; lastT = now;
                // Bytes to GiB (1024^3).
                GameRamGb = proc.WorkingSet64 / 1073741824f;

                // Built on the first live tick and reused after that. Its constructor takes the
                // base sample that the first Sample measures against.
                pdh ??= new Pdh(proc.Id);
                pdh.Sample();
                float perf = pdh.CpuPerf, gpu = pdh.Gpu3d, vram = pdh.VramMb;
                // Example: a 3600 MHz base at 110% performance gives 3.96 GHz. A zero or missing
                // percentage gives n/a.
                CpuClock = perf > 0 && baseMhz > 0 ? $"{baseMhz * perf / 100f / 1000f:0.00} GHz" : "n/a";
                GpuUse = gpu >= 0 ? $"{gpu:0}%" : "n/a";
                VramUse = vram >= 0 ? $"{vram / 1024f:0.0} GB" : "n/a";
            }
            catch { }
            Thread.Sleep(1000);
        }
    }

    // PDH (pdh.dll, in-process) for live counters: the processor's performance percentage and the
    // 3D-engine utilisation / dedicated VRAM of our own process.
    private class Pdh
    {
        /// <summary>
        /// Matches the native formatted value: the status at offset 0 and the double at offset 8.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)] private struct Value { [FieldOffset(0)] public uint CStatus; [FieldOffset(8)] public double doubleValue; }
        [DllImport("pdh.dll", CharSet = CharSet.Unicode)] private static extern uint PdhOpenQuery(string src, IntPtr user, out IntPtr query);
        [DllImport("pdh.dll", CharSet = CharSet.Unicode)] private static extern uint PdhAddEnglishCounter(IntPtr query, string path, IntPtr user, out IntPtr counter);
        [DllImport("pdh.dll")] private static extern uint PdhCollectQueryData(IntPtr query);
        [DllImport("pdh.dll")] private static extern uint PdhGetFormattedCounterValue(IntPtr counter, uint format, out uint type, out Value value);
        [DllImport("pdh.dll", CharSet = CharSet.Unicode)] private static extern uint PdhGetFormattedCounterArray(IntPtr counter, uint format, ref uint size, out uint count, IntPtr items);
        private const uint PDH_FMT_DOUBLE = 0x200;

        /// <summary>
        /// A handle left at IntPtr.Zero marks a counter that could not be added, and Sample then
        /// reports -1 for it.
        /// </summary>
        private IntPtr q, cPerf, cGpu, cVram;
        private readonly int pid;
        public float CpuPerf = -1, Gpu3d = -1, VramMb = -1;

        public Pdh(int pid)
        {
            this.pid = pid;
            try
            {
                // English counter paths are used so they resolve whatever the system language.
                if (PdhOpenQuery(null, IntPtr.Zero, out q) != 0) { q = IntPtr.Zero; return; }
                if (PdhAddEnglishCounter(q, @"\Processor Information(_Total)\% Processor Performance", IntPtr.Zero, out cPerf) != 0) cPerf = IntPtr.Zero;
                // The wildcard matches every 3D engine instance of this process, and Sum adds them
                // together.
                if (PdhAddEnglishCounter(q, $@"\GPU Engine(pid_{pid}*engtype_3D)\Utilization Percentage", IntPtr.Zero, out cGpu) != 0) cGpu = IntPtr.Zero;
                if (PdhAddEnglishCounter(q, $@"\GPU Process Memory(pid_{pid}*)\Dedicated Usage", IntPtr.Zero, out cVram) != 0) cVram = IntPtr.Zero;
                PdhCollectQueryData(q);     // base sample for the next delta counters
            }
            catch { q = IntPtr.Zero; }
        }

        public void Sample()
        {
            if (q == IntPtr.Zero) return;
            // A failed collection keeps the previous values.
            if (PdhCollectQueryData(q) != 0) return;
            CpuPerf = Single(cPerf);
            Gpu3d = Sum(cGpu);
            // Bytes summed over the matching instances, converted to MB.
            float b = Sum(cVram);
            VramMb = b >= 0 ? b / 1048576f : -1;
        }

        private static float Single(IntPtr c)
        {
            if (c == IntPtr.Zero) return -1;
            // A non-zero status inside the value means there is no valid data, which is reported
            // as -1.
            if (PdhGetFormattedCounterValue(c, PDH_FMT_DOUBLE, out _, out var v) != 0 || v.CStatus != 0) return -1;
            return (float)v.doubleValue;
        }

        private static float Sum(IntPtr c)
        {
            if (c == IntPtr.Zero) return -1;
            uint size = 0, count = 0;
            // The call with a null buffer only fills size with the number of bytes needed.
            PdhGetFormattedCounterArray(c, PDH_FMT_DOUBLE, ref size, out count, IntPtr.Zero);     // size probe
            if (size == 0) return -1;
            var buf = Marshal.AllocHGlobal((int)size);
            try
            {
                if (PdhGetFormattedCounterArray(c, PDH_FMT_DOUBLE, ref size, out count, buf) != 0) return -1;
                double s = 0;
                // On 64-bit, 8 + 16 = 24 bytes per item, with the status at +8 and the double at
                // +16.
                int stride = IntPtr.Size + 16;      // PDH_FMT_COUNTERVALUE_ITEM = name ptr + 16B value union
                // Items with a non-zero status are left out of the sum.
                for (int i = 0; i < count; ++i)
                {
                    var item = buf + i * stride;
                    if (Marshal.ReadInt32(item + IntPtr.Size) == 0)     // CStatus of the value union
                        s += BitConverter.Int64BitsToDouble(Marshal.ReadInt64(item + IntPtr.Size + 8));
                }
                return (float)s;
            }
            finally { Marshal.FreeHGlobal(buf); }
        }
    }

    [DllImport("kernel32.dll")]
    private static extern uint GetSystemFirmwareTable(uint provider, uint id, IntPtr buf, uint size);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr CreateFile(string name, uint access, uint share, IntPtr sec, uint disp, uint flags, IntPtr tmpl);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(IntPtr h, uint code, byte[] inBuf, int inSize, byte[] outBuf, int outSize, out int ret, IntPtr ov);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr h);

    // SMBIOS Type 17 (Memory Device) per DIMM: module count and speeds.
    private static string ReadRam()
    {
        const uint sig = 0x52534D42;     // 'RSMB'
        uint size = GetSystemFirmwareTable(sig, 0, IntPtr.Zero, 0);
        if (size == 0) return "n/a";
        var buf = new byte[size];
        var h = GCHandle.Alloc(buf, GCHandleType.Pinned);
        try { if (GetSystemFirmwareTable(sig, 0, h.AddrOfPinnedObject(), size) == 0) return "n/a"; }
        finally { h.Free(); }

        // The raw SMBIOS buffer has an 8-byte header, and its int at offset 4 is the table length.
        // Structures start at offset 8.
        int tableLen = BitConverter.ToInt32(buf, 4);
        // end is clamped to the buffer, so a stated length that is too large cannot push reads
        // past it.
        int p = 8, end = Math.Min(buf.Length, 8 + tableLen), sticks = 0, maxConfigured = 0, maxRated = 0;
        while (p + 4 <= end)
        {
            byte type = buf[p], len = buf[p + 1];
            // Type 127 ends the table. A length under 4 is taken as corrupt and also stops the
            // walk.
            if (type == 127 || len < 4) break;
            // Memory Device records hold the size at +12, the rated speed at +21 and, when 34
            // bytes or longer, the configured speed at +32.
            if (type == 17 && len >= 23)
            {
                ushort mb = BitConverter.ToUInt16(buf, p + 12);
                // A size of zero is an empty slot and 0xFFFF is unknown, so neither counts as a
                // stick.
                if (mb != 0 && mb != 0xFFFF)
                {
                    sticks++;
                    ushort ratedSpeed = BitConverter.ToUInt16(buf, p + 21);
                    ushort configuredSpeed = len >= 34 ? BitConverter.ToUInt16(buf, p + 32) : (ushort)0;
                    if (configuredSpeed > 0) maxConfigured = Math.Max(maxConfigured, configuredSpeed);
                    if (ratedSpeed > 0) maxRated = Math.Max(maxRated, ratedSpeed);
                }
            }
            // Each structure is followed by its strings, ended by two zero bytes, and p moves past
            // them.
            int q = p + len;
            while (q + 1 < end && (buf[q] != 0 || buf[q + 1] != 0)) q++;   // strings section until double-NUL
            p = q + 2;
        }
        if (sticks == 0) return "n/a";
        // The configured speed is preferred. For example, two sticks rated 3200 but configured at
        // 2666 give "2 sticks, 2666 MT/s (rated 3200)".
        int speed = maxConfigured > 0 ? maxConfigured : maxRated;
        return $"{sticks} stick{(sticks > 1 ? "s" : "")}{(speed > 0 ? $", {speed} MT/s" : "")}{(maxConfigured > 0 && maxRated > maxConfigured ? $" (rated {maxRated})" : "")}";
    }

    // HDD vs SSD: IOCTL_STORAGE_QUERY_PROPERTY (seek penalty) on the game's drive.
    private static string ReadDrive()
    {
        string root = gameRoot.Replace('/', '\\');
        // Only drive-letter roots are probed, so UNC or empty roots give n/a.
        if (root.Length < 2 || root[1] != ':') return "n/a";
        string letter = root.Substring(0, 2);
        // Access 0 asks for no read rights on the volume, which is enough for this query.
        IntPtr h = CreateFile(@"\\.\" + letter, 0, 3, IntPtr.Zero, 3, 0, IntPtr.Zero);   // attrs-only handle
        if (h == IntPtr.Zero || h == new IntPtr(-1)) return letter + " n/a";
        try
        {
            var q = new byte[12];                       // STORAGE_PROPERTY_QUERY { PropertyId=7 (seek penalty), QueryType=0 }
            BitConverter.GetBytes(7).CopyTo(q, 0);
            var desc = new byte[12];                    // STORAGE_DEVICE_SEEK_PENALTY_DESCRIPTOR
            // Fewer than 9 returned bytes would not reach the flag byte at offset 8.
            if (!DeviceIoControl(h, 0x2D1400, q, q.Length, desc, desc.Length, out int ret, IntPtr.Zero) || ret < 9)
                return letter + " n/a";
            return letter + (desc[8] != 0 ? " HDD" : " SSD");
        }
        finally { CloseHandle(h); }
    }

    /// <summary>
    /// Gives the window size, monitor refresh rate and fullscreen mode, or n/a if Unity throws.
    /// </summary>
    public static string Display()
    {
        try
        {
            var r = Screen.currentResolution;
            return $"{Screen.width}x{Screen.height} @ {r.refreshRateRatio.value:0} Hz, {Screen.fullScreenMode}";
        }
        catch { return "n/a"; }
    }
}
