// Stand-in for UnityEngine's RenderSettings and FogMode (engine): plain fog/ambient values.
namespace UnityEngine
{
    public enum FogMode { ExponentialSquared = 3 }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static Color fogColor { get; set; } = Color.gray;
        public static float fogStartDistance { get; set; } = 0f;
        public static float fogEndDistance { get; set; } = 300f;
    }
}
