// Stand-in for UnityEngine's SystemInfo (engine): what the OS can tell, n/a-like values for the rest.
using System;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public static class SystemInfo
    {
        public static string processorType => RuntimeInformation.ProcessArchitecture + " processor";
        public static int processorCount => Environment.ProcessorCount;
        public static int processorFrequency => 0;
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));
        public static string operatingSystem => RuntimeInformation.OSDescription;
        public static string graphicsDeviceName => "n/a";
        public static int graphicsMemorySize => 0;
        public static string graphicsDeviceType => "Null";
    }
}
