// Stand-in for UnityEngine's Mesh and MeshFilter (engine): vertex data and bounds kept as given.
namespace UnityEngine
{
    public class Mesh : Object
    {
        private Vector3[] verts = new Vector3[0];
        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set { verts = (Vector3[])(value ?? new Vector3[0]).Clone(); RecalculateBounds(); } }
        /// <summary>
        /// Assigning triangles leaves bounds unchanged, unlike Unity, which recalculates bounds
        /// when triangles are assigned.
        /// </summary>
        public int[] triangles { get; set; } = new int[0];
        public Color[] colors { get; set; } = new Color[0];
        public Matrix4x4[] bindposes { get; set; } = new Matrix4x4[0];
        public Bounds bounds { get; set; }
        public int vertexCount => verts.Length;
        public int subMeshCount { get; set; } = 1;
        public void Clear() { verts = new Vector3[0]; triangles = new int[0]; colors = new Color[0]; bounds = default; }
        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = default; return; }
            var b = new Bounds(verts[0], Vector3.zero);
            foreach (var v in verts) b.Encapsulate(v);
            bounds = b;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }
}
