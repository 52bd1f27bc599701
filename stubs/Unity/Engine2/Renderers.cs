// Stand-in for UnityEngine's Renderer family (engine): materials, shadow settings and world bounds; nothing is drawn.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        private Material[] mats = new Material[0];
        private bool instanced;
        private MaterialPropertyBlock block = new();
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public Il2CppReferenceArray<Material> sharedMaterials { get => (Material[])mats.Clone(); set { mats = value != null ? (Material[])value : new Material[0]; instanced = false; } }
        public Material sharedMaterial { get => mats.Length > 0 ? mats[0] : null; set { mats = new[] { value }; instanced = false; } }
        // The first read makes the renderer its own copy, as the engine does.
        public Material material
        {
            get { if (!instanced && mats.Length > 0 && mats[0] != null) { mats = (Material[])mats.Clone(); mats[0] = new Material(mats[0]); instanced = true; } return sharedMaterial; }
            set => sharedMaterial = value;
        }
        public void GetPropertyBlock(MaterialPropertyBlock properties) => block.CopyTo(properties);
        /// <summary>
        /// Passing null throws here, while Unity clears the renderer's property block when given
        /// null.
        /// </summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties) => block = properties.CopyTo(new MaterialPropertyBlock());
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        // A local box pushed through a matrix into an axis-aligned world box.
        internal static Bounds Through(Matrix4x4 m, Bounds local)
        {
            var c = local.center; var e = local.extents;
            var acc = new Bounds(m.MultiplyPoint3x4(c), Vector3.zero);
            for (int i = 0; i < 8; i++)
                acc.Encapsulate(m.MultiplyPoint3x4(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
            return acc;
        }
    }

    public class MeshRenderer : Renderer
    {
        public override Bounds bounds
        {
            get { var f = GetComponent<MeshFilter>(); return f != null && f.sharedMesh != null ? Through(transform.localToWorldMatrix, f.sharedMesh.bounds) : base.bounds; }
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        private Transform[] boneList = new Transform[0];
        public Mesh sharedMesh { get; set; }
        public Il2CppReferenceArray<Transform> bones { get => (Transform[])boneList.Clone(); set => boneList = value != null ? (Transform[])value : new Transform[0]; }
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public override Bounds bounds
        {
            get
            {
                if (sharedMesh == null) return base.bounds;
                var bp = sharedMesh.bindposes;
                // Bounds come from the mesh bounds through the first bone and bindpose;
                // updateWhenOffscreen and rootBone are ignored, unlike Unity.
                if (boneList.Length > 0 && boneList[0] != null && bp.Length > 0) return Through(boneList[0].localToWorldMatrix * bp[0], sharedMesh.bounds);
                return Through(transform.localToWorldMatrix, sharedMesh.bounds);
            }
        }
    }

    public class TrailRenderer : Renderer
    {
        /// <summary>
        /// Does nothing, whereas Unity's Clear removes every point of the trail.
        /// </summary>
        public void Clear() { }
    }

    public class ParticleSystemRenderer : Renderer { }
}
