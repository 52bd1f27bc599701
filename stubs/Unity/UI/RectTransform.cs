// Stand-in for UnityEngine's RectTransform and RectTransformUtility: anchor/pivot layout math over Transform.
namespace UnityEngine
{
    public class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f), anchorMax = new Vector2(0.5f, 0.5f), pivot = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition, sizeDelta = new Vector2(100f, 100f);

        internal override void CopyFrom(Transform o)
        {
            base.CopyFrom(o);
            if (o is RectTransform r) { anchorMin = r.anchorMin; anchorMax = r.anchorMax; pivot = r.pivot; anchoredPosition = r.anchoredPosition; sizeDelta = r.sizeDelta; }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set { var d = value - offsetMin; sizeDelta -= d; anchoredPosition += Vector2.Scale(d, Vector2.one - pivot); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set { var d = value - offsetMax; sizeDelta += d; anchoredPosition += Vector2.Scale(d, pivot); }
        }

        // Local rect: origin at the pivot, in canvas units.
        public Rect rect
        {
            get { var s = CanvasRect().size; return new Rect(-pivot.x * s.x, -pivot.y * s.y, s.x, s.y); }
        }

        // This rect in its root canvas's space (canvas units, origin bottom-left, y up).
        internal Rect CanvasRect()
        {
            var c = GetComponent<Canvas>();
            if (c != null && c.isRootCanvas) { return Canvas.FullRect(c); }
            Rect p = parent is RectTransform prt ? prt.CanvasRect() : Canvas.FullRect(GetComponentInParent<Canvas>(true));
            Vector2 aMin = p.min + Vector2.Scale(p.size, anchorMin), aMax = p.min + Vector2.Scale(p.size, anchorMax);
            Vector2 size = aMax - aMin + sizeDelta;
            Vector2 piv = aMin + Vector2.Scale(aMax - aMin, pivot) + anchoredPosition;
            return new Rect(piv - Vector2.Scale(size, pivot), size);
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// The camera is ignored and the result is always true, whereas Unity projects through the
        /// camera for world-space canvases and can return false.
        /// </summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            var r = rect.CanvasRect();
            float k = Canvas.ScaleOf(rect.GetComponentInParent<Canvas>(true));
            localPoint = screenPoint / k - (r.min + Vector2.Scale(r.size, rect.pivot));
            return true;
        }
    }
}
