// Stand-in for UnityEngine's Collider family and Rigidbody (engine): shapes with world bounds, a body that holds its state; no simulation.
namespace UnityEngine
{
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    public enum RigidbodyInterpolation { None, Interpolate }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
        // Nearest point of the world bounds; a point inside is its own closest point.
        public Vector3 ClosestPoint(Vector3 position)
        {
            // Unity finds the nearest point on the collider's real shape, so clamping to the world
            // box gives other points for spheres, capsules and rotated boxes.
            var b = bounds; Vector3 lo = b.min, hi = b.max;
            return new Vector3(Mathf.Clamp(position.x, lo.x, hi.x), Mathf.Clamp(position.y, lo.y, hi.y), Mathf.Clamp(position.z, lo.z, hi.z));
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds => Renderer.Through(transform.localToWorldMatrix, new Bounds(center, size));
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public override Bounds bounds
        {
            get { var s = transform.lossyScale; float r = radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z)); return new Bounds(transform.TransformPoint(center), Vector3.one * (2 * r)); }
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        public override Bounds bounds
        {
            get
            {
                var size = Vector3.one * (2 * radius);
                float h = Mathf.Max(height, 2 * radius);
                if (direction == 0) size.x = h; else if (direction == 1) size.y = h; else size.z = h;
                return Renderer.Through(transform.localToWorldMatrix, new Bounds(center, size));
            }
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public override Bounds bounds => sharedMesh != null ? Renderer.Through(transform.localToWorldMatrix, sharedMesh.bounds) : base.bounds;
    }

    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public bool detectCollisions { get; set; } = true;
        public float mass { get; set; } = 1f;
        public RigidbodyInterpolation interpolation { get; set; }
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        /// <summary>
        /// Moves the transform at once, whereas Unity applies MovePosition during the next physics
        /// step.
        /// </summary>
        public void MovePosition(Vector3 position) => transform.position = position;
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            // Velocity changes at once and nothing integrates it, whereas Unity applies added
            // force during the next physics step.
            switch (mode)
            {
                case ForceMode.VelocityChange: linearVelocity += force; break;
                case ForceMode.Impulse: linearVelocity += force / mass; break;
                case ForceMode.Acceleration: linearVelocity += force * Time.fixedDeltaTime; break;
                default: linearVelocity += force / mass * Time.fixedDeltaTime; break;
            }
        }
    }
}
