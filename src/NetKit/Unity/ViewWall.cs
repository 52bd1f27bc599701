/*
 * Draws a soft-edged boundary around the player and finds where the playable geometry ends. Curve
 * and ShellAlpha define one ease-out fade shared by the shells and the ground ring; Measure and
 * FarPlane derive distances from a camera pose. Shells builds stacked translucent cylinders whose
 * per-angle radius can come from a reach function such as ZoneMask.Reach, rebuilding the mesh only
 * when its inputs move past thresholds. TopDownRing places a flat faded disc under an orthographic
 * camera. ZoneMask rasterises tile renderers from above into a boolean grid that Reach marches
 * through.
 */
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Rendering;

namespace NetKit.Unity
{
    // The zone wall + the top-down radar ring + the zone mask.
    public static class ViewWall
    {
        // Ground fade curve. One curve feeds both the ground ring and the shells.
        public const float CurvePower = 1.943f;
        /// <summary>
        /// Ease-out from 0 to 1 over a clamped t, rising fast at first. Example: t=0.5 gives
        /// 1-0.5^1.943 ≈ 0.74.
        /// </summary>
        public static float Curve(float t)
        {
            t = Mathf.Clamp01(t);
            return 1f - Mathf.Pow(1f - t, CurvePower);
        }
        // per-vertex alpha of shell k of n, chosen so the stacked shells follow the curve.
        public static float ShellAlpha(int k, int n)
        {
            // a and b are the transparency left after k-1 and k shells. Alpha 1-b/a makes shell k
            // scale the remaining transparency from a down to b, so the stack reproduces the
            // curve. For n=10, k=1: a=1, b=0.9^1.943≈0.815, alpha≈0.185.
            float a = 1f - Curve((k - 1f) / n), b = 1f - Curve(k / (float)n);
            // When a is nearly zero the curve is already at 1, and the shell is made opaque
            // instead of dividing by zero.
            return a > 1e-5f ? 1f - b / a : 1f;
        }
        // Mean ground-plane distance at which the left and right screen edges meet the
        // ground, seen from `camOffset`; 2000 for an edge that never reaches it.
        public static float Measure(Quaternion camRot, Vector3 camOffset, bool ortho,
                                    float orthoSize, float fov, float aspect)
        {
            Vector3 fwd = camRot * Vector3.forward, right = camRot * Vector3.right, up = camRot * Vector3.up;
            // camOffset is the camera position relative to the point of interest; camY and inFront
            // are that point's coordinates along the camera's up and forward axes.
            float camY = Vector3.Dot(-camOffset, up);
            float inFront = Vector3.Dot(-camOffset, fwd);
            float total = 0f;

            for (int lr = 0; lr < 2; lr++)
            {
                float ss = lr == 0 ? -1f : 1f;
                Vector3 org; Vector3 dir;
                if (ortho)
                {
                    // Orthographic: the ray starts half a view width (orthoSize*aspect) to the
                    // side, moved along up by camY, and runs straight forward.
                    org = camOffset + right * (ss * orthoSize * aspect) + up * camY;
                    dir = fwd;
                }
                else
                {
                    // th*aspect is the horizontal half-width of the view at unit distance; ss
                    // picks the left or right screen edge.
                    float th = Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad);
                    org = camOffset;
                    // The pitch term tilts the edge rays to the target's vertical angle rather
                    // than the screen centre. A target not at least 0.1 in front gives no tilt.
                    float pitch = inFront > 0.1f ? camY / inFront : 0f;
                    dir = (fwd + right * (ss * th * aspect) + up * pitch).normalized;
                }
                // A ray not pointing down by more than 0.02 scores 2000. Otherwise the ray meets
                // plane y=0 at org+dir*(-org.y/dir.y), and its xz distance from the reference
                // point is added.
                total += dir.y >= -0.02f
                    ? 2000f
                    : new Vector2(org.x + dir.x * (-org.y / dir.y), org.z + dir.z * (-org.y / dir.y)).magnitude;
            }
            return total * 0.5f;
        }
        /// <summary>
        /// Far clip distance that reaches the far side of the radius circle. It is the radius, plus
        /// horizontal camera distance, plus height above the player (only when above), plus 5.
        /// Example: radius 50, camera 30 back and 20 up gives 105.
        /// </summary>
        public static float FarPlane(Vector3 cam, Vector3 player, float radius)
        {
            float horiz = new Vector2(cam.x - player.x, cam.z - player.z).magnitude;
            return radius + horiz + Mathf.Max(0f, cam.y - player.y) + 5f;
        }

        // `Layers` nested cylinders spread over the outer part of the radius, each with
        // the alpha that makes the stack follow the curve.
        //
        // Winding is irrelevant: the renderer has cull off (Sprites/Default) so both
        // faces draw - inner and outer silhouettes alike.
        public static float FadeFrom = 0.5f;
        /// <summary>
        /// Layers and Segments are read inside Shape, so changing them takes effect only at the
        /// next rebuild that Show's thresholds trigger.
        /// </summary>
        public static int Layers = 10;
        public static int Segments = 180;

        public sealed class Shells
        {
            GameObject go;
            Mesh mesh;
            Vector3 lastAt;
            /// <summary>
            /// Per-angle outer radius, Segments+1 long; the last entry copies the first to close
            /// the seam.
            /// </summary>
            float[] edge;
            /// <summary>
            /// Inputs of the last Shape call, compared by Show to avoid rebuilding every frame. The
            /// -1 starting values make the first Show shape.
            /// </summary>
            float lastR = -1f, lastMin = -1f;
            int lastVer = -1;
            public void Show(Vector3 at, float radius, Color color, float camHeight,
                             float camDist,
                             System.Func<Vector3, Vector3, float, float> reach = null, int reachVersion = 0)
            {
                // Build leaves go null when the shader is missing; Show then returns and retries
                // on the next call.
                if (go == null) Build(color);
                if (go == null) return;
                // Floor for every edge radius: camera distance plus 12, capped by the radius.
                // Example: camDist 20, radius 60 gives 32.
                float minR = Mathf.Min(radius, camDist + 12f);
                // A rebuild happens when radius changes by more than 0.5, the floor by more than
                // 1, the position by more than 2 (squared 4), or the reach version changes.
                // Smaller moves only shift the transform, so the shape can lag up to 2 units
                // behind.
                if (Mathf.Abs(lastR - radius) > 0.5f || Mathf.Abs(lastMin - minR) > 1f || (at - lastAt).sqrMagnitude > 4f
                    || reachVersion != lastVer) Shape(at, radius, minR, reach, reachVersion);
                go.transform.position = at;
                // Vertices span y -0.25..1, so this scale sets wall height: 1.5 times camera
                // height plus 10, clamped to 20..radius. Example: camHeight 30, radius 100 gives
                // 55.
                go.transform.localScale = new Vector3(1f, Mathf.Clamp(camHeight * 1.5f + 10f, 20f, Mathf.Max(20f, radius)), 1f);
                if (!go.activeSelf) go.SetActive(true);
            }
            public void Hide() { if (go != null && go.activeSelf) go.SetActive(false); }
            void Build(Color c)
            {
                var shader = Shader.Find("Sprites/Default");
                if (shader == null) return;
                var mat = new Material(shader) { color = c };
                // Just before the standard transparent queue (3000) and before TopDownRing's 2995.
                mat.renderQueue = 2990;
                go = new GameObject("NetKit_ViewWall");
                Object.DontDestroyOnLoad(go);
                mesh = new Mesh();
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                var r = go.AddComponent<MeshRenderer>();
                r.sharedMaterial = mat;
                r.shadowCastingMode = ShadowCastingMode.Off;
                r.receiveShadows = false;
            }
            void Shape(Vector3 at, float R, float minR, System.Func<Vector3, Vector3, float, float> reach, int ver)
            {
                lastR = R; lastMin = minR; lastAt = at; lastVer = ver;
                int N = ViewWall.Segments, i;
                // Reallocated only when Segments has changed.
                if (edge == null || edge.Length != N + 1) edge = new float[N + 1];
                for (i = 0; i < N; i++)
                {
                    float a = i * Mathf.PI * 2f / N;
                    var d = new Vector3(Mathf.Sin(a), 0, Mathf.Cos(a));
                    // Without reach every direction uses R; with it, the returned distance is
                    // used, never below minR.
                    edge[i] = Mathf.Max(minR, reach != null ? reach(at, d, R) : R);
                }
                edge[N] = edge[0];
                // Depth over which the shells spread: with FadeFrom 0.5 they fill the outer half
                // of R.
                float innerR = R * (1f - FadeFrom);
                int rows = N + 1, per = rows * 2;
                var verts = new Vector3[Layers * per];
                var colors = new Color[verts.Length];
                var tris = new int[Layers * N * 6];
                int t = 0;
                for (int k = 0; k < Layers; k++)
                {
                    // ir falls from innerR*(1-1/Layers) at k=0 to 0 for the last shell. Later
                    // shells sit further out, and the last lies on the edge.
                    float ir = innerR * (1f - (k + 1f) / Layers);
                    float alpha = ShellAlpha(k + 1, Layers);
                    for (i = 0; i <= N; i++)
                    {
                        float a = i * Mathf.PI * 2f / N;
                        // Each shell is pulled in from the edge by ir/innerR of an inset, where
                        // the inset is innerR but at most half the edge. The result is floored at
                        // minR and 1. Example: R=100, edge 100, Layers 10, k=0: inset 50, ratio
                        // 0.9, rr=55.
                        float rr = Mathf.Max(Mathf.Max(1f, minR), edge[i] - Mathf.Min(innerR, edge[i] * 0.5f) * (ir / Mathf.Max(0.001f, innerR)));
                        int v = k * per + i * 2;
                        // Each column has a bottom vertex at -0.25 and a top at 1; the transform's
                        // y scale stretches this.
                        verts[v] = new Vector3(Mathf.Sin(a) * rr, -0.25f, Mathf.Cos(a) * rr);
                        verts[v + 1] = new Vector3(verts[v].x, 1f, verts[v].z);
                        colors[v] = colors[v + 1] = new Color(1f, 1f, 1f, alpha);
                        if (i < N)
                        {
                            // Two triangles per quad between this column and the next. Because the
                            // final column repeats the first, index v + 3 stays in range.
                            tris[t++] = v; tris[t++] = v + 1; tris[t++] = v + 2;
                            tris[t++] = v + 1; tris[t++] = v + 3; tris[t++] = v + 2;
                        }
                    }
                }
                mesh.Clear();
                mesh.vertices = verts;
                mesh.colors = colors;
                mesh.triangles = tris;
                // Bounds are set by hand, 2.2R wide in local space, and scale with the transform.
                mesh.bounds = new Bounds(new Vector3(0, 0.4f, 0), new Vector3(R * 2.2f, 1.5f, R * 2.2f));
            }
        }

        // Faded ground disc for orthographic top-down cameras, centred on the player
        // and scaled with the camera's size.
        public sealed class TopDownRing
        {
            GameObject go;
            public float Radius { get; private set; }
            public float PerSize;
            public void Show(Camera cam, Vector3 player, Color color)
            {
                if (cam == null || !cam.orthographic) { Hide(); return; }
                var tr = cam.transform;
                Vector3 fwd = tr.forward, up = tr.up;
                if (fwd.y > -0.05f) { Hide(); return; } // near-horizontal: unreachable plane
                // centre on the PLAYER: angled top-down cameras are offset from the
                // player, and the ring is player-relative
                Vector3 proj = tr.position + up * Vector3.Dot(player - tr.position, up);
                // Slides along the view direction to the player's height, giving the ground point
                // on the screen spot where the player appears.
                Vector3 centre = proj + fwd * ((player.y - proj.y) / fwd.y);
                // Radius is orthoSize*PerSize when PerSize is positive. Otherwise it is half the
                // view width over FadeFrom, so the fade begins at the side screen edges. Example:
                // size 10, aspect 1.6, FadeFrom 0.5 gives 32, fading from 16.
                Radius = PerSize > 0 ? cam.orthographicSize * PerSize : cam.orthographicSize * cam.aspect / FadeFrom;
                if (go == null) Build(color);
                if (go == null) return;
                // Backs up along the view ray until Height above the player, staying on the same
                // screen point.
                go.transform.position = centre - fwd * (Height / -fwd.y);
                // The mesh is built at unit scale, so Radius scales it in x and z.
                go.transform.localScale = new Vector3(Radius, 1f, Radius);
                if (!go.activeSelf) go.SetActive(true);
            }
            public void Hide() { if (go != null && go.activeSelf) go.SetActive(false); }
            public float Height = 60f;
            void Build(Color c)
            {
                var shader = Shader.Find("Sprites/Default");
                if (shader == null) return;
                var mat = new Material(shader) { color = c };
                mat.renderQueue = 2995; // after the shells
                go = new GameObject("NetKit_TopDownRing");
                Object.DontDestroyOnLoad(go);
                var mesh = new Mesh();
                const int segs = 180, rings = 8;
                var radii = new float[rings + 2];
                var alphas = new float[rings + 2];
                for (int k = 0; k <= rings; k++)
                {
                    float t = k / (float)rings;
                    // Fade rings run from FadeFrom to 1 at unit radius, with alpha following
                    // Curve. Inside FadeFrom there is no geometry, so the centre is clear.
                    radii[k] = FadeFrom + (1f - FadeFrom) * t;
                    alphas[k] = Curve(t);
                }
                radii[rings + 1] = 40f; // hard screen edge beyond the fade
                alphas[rings + 1] = 1f;
                int ringCount = radii.Length;
                var verts = new Vector3[ringCount * (segs + 1)];
                var colors = new Color[verts.Length];
                var tris = new int[(ringCount - 1) * segs * 6];
                int t2 = 0;
                for (int k = 0; k < ringCount; k++)
                    for (int i = 0; i <= segs; i++)
                    {
                        float a = i * Mathf.PI * 2f / segs;
                        verts[k * (segs + 1) + i] = new Vector3(Mathf.Sin(a) * radii[k], 0, Mathf.Cos(a) * radii[k]);
                        colors[k * (segs + 1) + i] = new Color(1f, 1f, 1f, alphas[k]);
                    }
                for (int k = 0; k < ringCount - 1; k++)
                    for (int i = 0; i < segs; i++)
                    {
                        // a lies on ring k and b at the same angle on ring k+1. With segs+1
                        // columns per ring, a+1 and b+1 stay in range.
                        int a = k * (segs + 1) + i, b = a + segs + 1;
                        tris[t2++] = a; tris[t2++] = b; tris[t2++] = a + 1;
                        tris[t2++] = a + 1; tris[t2++] = b; tris[t2++] = b + 1;
                    }
                mesh.vertices = verts; mesh.colors = colors; mesh.triangles = tris;
                // 80 wide covers the outer ring at radius 40 in unit space.
                mesh.bounds = new Bounds(Vector3.zero, new Vector3(80f, 1f, 80f));
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                var r = go.AddComponent<MeshRenderer>();
                r.sharedMaterial = mat;
                r.shadowCastingMode = ShadowCastingMode.Off;
                r.receiveShadows = false;
            }
        }

        // Reach of the tile geometry in every compass direction, rasterised
        // top-down into a grid of Cell-sized squares.
        public sealed class ZoneMask
        {
            /// <summary>
            /// Cell is the grid step in world units; SeamTolerance and EdgeMargin are used only by
            /// Reach.
            /// </summary>
            public float Cell = 2f, SeamTolerance = 10f, EdgeMargin = 4f;
            Bounds area;
            int nx, nz;
            bool[] mask;
            public int Version { get; private set; }
            public bool Ready { get; private set; }

            public bool Build(System.Collections.Generic.IList<Renderer> tiles,
                              System.Collections.Generic.IList<Vector3> knownInside)
            {
                if (tiles == null || tiles.Count == 0) return false;
                // The previous grid is kept so a failed build can restore it, leaving an earlier
                // mask consistent with Index.
                var was = (area, nx, nz);
                area = tiles[0].bounds;
                foreach (var t in tiles) area.Encapsulate(t.bounds);
                // Widens x and z by 8 cells in total, 4 on each side, so covered geometry is
                // ringed by empty cells.
                area.Expand(new Vector3(Cell * 8, 0, Cell * 8));
                // One texel per cell. Example: 101 units wide with Cell 2 gives 51 columns.
                nx = Mathf.CeilToInt(area.size.x / Cell);
                nz = Mathf.CeilToInt(area.size.z / Cell);

                // Rasterise every sub-mesh of every tile in plain white, seen from above.
                var shader = Shader.Find("Sprites/Default");
                if (shader == null) { (area, nx, nz) = was; return false; }
                var white = new Material(shader) { color = Color.white };
                var rt = new RenderTexture(nx, nz, 16, RenderTextureFormat.ARGB32);
                rt.Create();
                var cb = new CommandBuffer();
                cb.SetRenderTarget(rt);
                cb.ClearRenderTarget(true, true, Color.black);
                // The view point sits 50 above the area's top, centred, looking straight down (90
                // degrees about x).
                var view = Matrix4x4.TRS(new Vector3(area.center.x, area.max.y + 50, area.center.z),
                                         Quaternion.Euler(90, 0, 0), Vector3.one);
                // The z flip turns this pose into a view matrix looking down negative z. The ortho
                // box matches the area's xz extent, so each texel is one cell. The far plane,
                // size.y+200 from 50 above the top, reaches past the bottom.
                cb.SetViewProjectionMatrices(Matrix4x4.Scale(new Vector3(1, 1, -1)) * view.inverse,
                                             Matrix4x4.Ortho(-area.size.x / 2, area.size.x / 2,
                                                             -area.size.z / 2, area.size.z / 2,
                                                             0.1f, area.size.y + 200));
                foreach (var t in tiles)
                {
                    var mf = t.GetComponent<MeshFilter>();
                    // Every sub-mesh is drawn; a renderer without a MeshFilter mesh is drawn as
                    // one sub-mesh.
                    int subs = mf != null && mf.sharedMesh != null ? mf.sharedMesh.subMeshCount : 1;
                    for (int si = 0; si < subs; si++)
                        cb.DrawRenderer(t, white, si);
                }
                Graphics.ExecuteCommandBuffer(cb);
                cb.Release();

                // ReadPixels copies from the active render texture, so rt is made active briefly
                // and the previous one restored.
                var prev = RenderTexture.active;
                RenderTexture.active = rt;
                var tex = new Texture2D(nx, nz, TextureFormat.RGBA32, false);
                tex.ReadPixels(new Rect(0, 0, nx, nz), 0, 0);
                tex.Apply();
                RenderTexture.active = prev;
                var pixels = tex.GetPixels32();
                Object.Destroy(tex);
                rt.Release();
                Object.Destroy(rt);
                Object.Destroy(white);

                // keep both the raw and the row-flipped image; the known-inside points
                // pick the one that holds more of them, a tie keeps the raw one.
                var raw = new bool[nx * nz];
                var flip = new bool[nx * nz];
                int filled = 0;
                for (int z = 0; z < nz; z++)
                    for (int x = 0; x < nx; x++)
                    {
                        // Covered means red above 128; the cleared background is black.
                        bool f = pixels[z * nx + x].r > 128;
                        raw[z * nx + x] = f;
                        // flip stores the same pixel at the mirrored row, nz-1-z.
                        flip[(nz - 1 - z) * nx + x] = f;
                        if (f) filled++;
                    }
                // When nothing was drawn, Ready, Version and any earlier mask and its grid stay as
                // they were.
                if (filled == 0) { (area, nx, nz) = was; return false; }
                int rawHits = 0, flipHits = 0;
                if (knownInside != null)
                    foreach (var p in knownInside)
                    {
                        // Points outside the grid are ignored.
                        int i = Index(p.x, p.z);
                        if (i < 0) continue;
                        if (raw[i]) rawHits++;
                        if (flip[i]) flipHits++;
                    }
                mask = flipHits > rawHits ? flip : raw;
                Ready = true;
                // Version rises on each successful build; when passed as Shells.Show's
                // reachVersion, this forces a reshape.
                Version++;
                return true;
            }

            int Index(float x, float z)
            {
                // FloorToInt keeps offsets below area.min negative, so they give -1 instead of row
                // or column 0.
                int gx = Mathf.FloorToInt((x - area.min.x) / Cell), gz = Mathf.FloorToInt((z - area.min.z) / Cell);
                return gx < 0 || gz < 0 || gx >= nx || gz >= nz ? -1 : gz * nx + gx;
            }

            /// <summary>
            /// Before any successful build every point counts as inside; afterwards, points off the
            /// grid are outside.
            /// </summary>
            public bool Inside(float x, float z) { if (!Ready) return true; int i = Index(x, z); return i >= 0 && mask[i]; }

            // march outward until the mask ends; a gap of at most SeamTolerance
            // metres is stepped over.
            public float Reach(Vector3 from, Vector3 dir, float max)
            {
                if (!Ready) return max;
                // The march starts 8 units out, so the first 8 units are never tested.
                float t = 8f;
                while (t < max)
                {
                    if (!Inside(from.x + dir.x * t, from.z + dir.z * t))
                    {
                        bool resumed = false;
                        // Probes ahead in Cell steps up to SeamTolerance and jumps to the first
                        // covered probe. Example: Cell 2, tolerance 10 probes at 2, 4, 6, 8 and
                        // 10.
                        for (float gap = Cell; gap <= SeamTolerance; gap += Cell)
                            if (Inside(from.x + dir.x * (t + gap), from.z + dir.z * (t + gap)))
                            { resumed = true; t += gap; break; }
                        // With no covered probe, the reach is t plus EdgeMargin, capped at max.
                        // Example: t=40 gives 44.
                        if (!resumed) return Mathf.Min(max, t + EdgeMargin);
                    }
                    t += Cell;
                }
                // The march hit max while still inside.
                return max;
            }
        }
    }
}
