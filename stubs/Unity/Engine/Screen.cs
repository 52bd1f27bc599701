// Stand-in for UnityEngine's Screen, Resolution, RefreshRate and FullScreenMode (engine): a fixed 1920x1080 window.
namespace UnityEngine
{
    public enum FullScreenMode { Windowed = 3 }

    public struct RefreshRate
    {
        public uint numerator, denominator;
        public double value => denominator == 0 ? 0 : (double)numerator / denominator;
    }

    public struct Resolution
    {
        public int width, height;
        public RefreshRate refreshRateRatio;
        public override string ToString() => $"{width} x {height} @ {refreshRateRatio.value}Hz";
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.Windowed;
        /// <summary>
        /// The rate is fixed at 60/1 and the size echoes the settable width and height, unlike
        /// Unity, which reports the display's mode.
        /// </summary>
        public static Resolution currentResolution => new Resolution { width = width, height = height, refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 } };
    }
}
