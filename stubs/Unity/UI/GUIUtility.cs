// Stand-in for UnityEngine's GUIUtility: the clipboard is a plain static string.
namespace UnityEngine
{
    public static class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = "";
    }
}
