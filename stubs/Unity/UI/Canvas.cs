// Stand-in for UnityEngine's Canvas, CanvasGroup and RenderMode: data holders plus the screen-space scale the layout math needs.
namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, WorldSpace = 2 }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;

        public bool isRootCanvas
        {
            get { var p = transform.parent; return p == null || p.GetComponentInParent<Canvas>(true) == null; }
        }
        public Canvas rootCanvas
        {
            get { var c = this; for (var p = transform.parent; p != null; p = p.parent) { var x = p.GetComponent<Canvas>(); if (x != null) c = x; } return c; }
        }

        internal static float ScaleOf(Canvas c)
        {
            if (c == null) { return 1f; }
            c = c.rootCanvas;
            var s = c.GetComponent<UI.CanvasScaler>();
            if (s == null || s.uiScaleMode != UI.CanvasScaler.ScaleMode.ScaleWithScreenSize) { return s != null ? s.scaleFactor : 1f; }
            // Always blends width and height in log2 space; Unity's Expand and Shrink screen match
            // modes are not modelled.
            float lw = System.MathF.Log2(System.Math.Max(1, Screen.width) / s.referenceResolution.x);
            float lh = System.MathF.Log2(System.Math.Max(1, Screen.height) / s.referenceResolution.y);
            return System.MathF.Pow(2f, lw + (lh - lw) * s.matchWidthOrHeight);
        }

        internal static Rect FullRect(Canvas c)
        {
            float k = ScaleOf(c);
            return new Rect(0f, 0f, System.Math.Max(1, Screen.width) / k, System.Math.Max(1, Screen.height) / k);
        }
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool interactable = true;
    }
}
