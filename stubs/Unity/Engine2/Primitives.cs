// Stand-in for UnityEngine's built-in primitive meshes (engine): what GameObject.CreatePrimitive puts on a new object.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
}

namespace UnityEngine.StandIn
{
    public static class Primitives
    {
        private static readonly Dictionary<PrimitiveType, Mesh> meshes = new();

        // One shared mesh per shape, sized as the engine's (bounds only, no vertices).
        public static Mesh MeshOf(PrimitiveType type)
        {
            if (meshes.TryGetValue(type, out var m) && m != null) return m;
            var size = type switch
            {
                PrimitiveType.Capsule or PrimitiveType.Cylinder => new Vector3(1, 2, 1),
                PrimitiveType.Plane => new Vector3(10, 0, 10),
                PrimitiveType.Quad => new Vector3(1, 1, 0),
                _ => Vector3.one,
            };
            m = new Mesh { name = type.ToString(), bounds = new Bounds(Vector3.zero, size) };
            Object.DontDestroyOnLoad(m);
            return meshes[type] = m;
        }

        // Adds the mesh filter, renderer (default material) and collider the engine gives a primitive.
        public static void Fill(GameObject go, PrimitiveType type)
        {
            go.AddComponent<MeshFilter>().sharedMesh = MeshOf(type);
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                default: go.AddComponent<MeshCollider>().sharedMesh = MeshOf(type); break;
            }
        }
    }
}
