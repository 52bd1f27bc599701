// Stand-in for UnityEngine.Graphics (engine): runs a command buffer by filling each drawn renderer's projected bounds.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class Graphics
    {
        // Orthographic views only, no shading: each draw fills the screen rectangle that its renderer's world bounds cover, in the material colour.
        public static void ExecuteCommandBuffer(CommandBuffer cb)
        {
            var rt = cb.target;
            if (rt == null) return;
            if (cb.clear) System.Array.Fill(rt.pixels, RenderTexture.To32(cb.clearColor));
            var vp = cb.proj * cb.view;
            foreach (var (r, m) in cb.draws)
            {
                if (r == null) continue;
                var b = r.bounds;
                float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
                for (int i = 0; i < 8; i++)
                {
                    var e = b.extents;
                    var c = b.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z);
                    var p = vp.MultiplyPoint3x4(c);
                    x0 = Mathf.Min(x0, p.x); x1 = Mathf.Max(x1, p.x); y0 = Mathf.Min(y0, p.y); y1 = Mathf.Max(y1, p.y);
                }
                int px0 = Mathf.Max(0, Mathf.FloorToInt((x0 + 1) * 0.5f * rt.width)), px1 = Mathf.Min(rt.width, Mathf.CeilToInt((x1 + 1) * 0.5f * rt.width));
                int py0 = Mathf.Max(0, Mathf.FloorToInt((y0 + 1) * 0.5f * rt.height)), py1 = Mathf.Min(rt.height, Mathf.CeilToInt((y1 + 1) * 0.5f * rt.height));
                var col = RenderTexture.To32(m != null ? m.color : Color.white);
                for (int y = py0; y < py1; y++)
                    for (int x = px0; x < px1; x++) rt.pixels[y * rt.width + x] = col;
            }
        }
    }
}
