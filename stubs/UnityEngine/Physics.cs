// Stand-in for Unity's physics (UnityEngine.PhysicsModule): rigidbodies, colliders with bounds
// from their transform, joints, a raycast against collider bounds and a step that moves each
// rigidbody by its velocity. Not the engine: no forces, contacts or friction.
using System;
using System.Linq;

namespace UnityEngine
{
    public enum RigidbodyConstraints { None = 0 }
    public enum CollisionDetectionMode { Discrete = 0, Continuous = 1 }
    public enum JointProjectionMode { None = 0, PositionAndRotation = 1 }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public float mass { get; set; } = 1f;
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public RigidbodyConstraints constraints { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        /// <summary>
        /// Unity derives this from the colliders and the centerOfMass setting. The stub always
        /// gives the transform's position.
        /// </summary>
        public Vector3 worldCenterOfMass => transform.position;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public class SphereCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
        public Vector3 center { get; set; }
        public override Bounds bounds
        {
            get
            {
                Vector3 s = transform.lossyScale;
                float d = 2f * radius * MathF.Max(MathF.Abs(s.x), MathF.Max(MathF.Abs(s.y), MathF.Abs(s.z)));
                return new Bounds(transform.WorldBounds(center, Vector3.zero).center, new Vector3(d, d, d));
            }
        }
    }

    public class CapsuleCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>0 = x, 1 = y, 2 = z.</summary>
        public int direction { get; set; } = 1;
        public Vector3 center { get; set; }
        public override Bounds bounds
        {
            get
            {
                float d = 2f * radius, h = MathF.Max(height, d);
                return transform.WorldBounds(center, new Vector3(direction == 0 ? h : d, direction == 1 ? h : d, direction == 2 ? h : d));
            }
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 size { get; set; } = Vector3.one;
        public Vector3 center { get; set; }
        public override Bounds bounds => transform.WorldBounds(center, size);
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public override Bounds bounds => sharedMesh == null ? base.bounds : transform.WorldBounds(sharedMesh.bounds.center, sharedMesh.bounds.size);
    }

    public struct JointDrive
    {
        public float positionSpring { get; set; }
        public float positionDamper { get; set; }
        public float maximumForce { get; set; }
    }

    /// <summary>
    /// Joints here only hold their settings, and nothing in the stub constrains bodies by them,
    /// unlike Unity.
    /// </summary>
    public class Joint : Component
    {
        public Rigidbody connectedBody { get; set; }
        public Vector3 anchor { get; set; }
        public Vector3 connectedAnchor { get; set; }
        public Vector3 axis { get; set; } = Vector3.right;
        public bool autoConfigureConnectedAnchor { get; set; } = true;
        public bool enablePreprocessing { get; set; } = true;
    }

    public class CharacterJoint : Joint { }

    public class ConfigurableJoint : Joint
    {
        public Vector3 secondaryAxis { get; set; } = Vector3.up;
        public bool configuredInWorldSpace { get; set; }
        public bool swapBodies { get; set; }
        public JointProjectionMode projectionMode { get; set; }
        public JointDrive xDrive { get; set; }
        public JointDrive yDrive { get; set; }
        public JointDrive zDrive { get; set; }
        public JointDrive slerpDrive { get; set; }
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        /// <summary>The stand-in has no triangles, so the UV is zero, as Unity gives for non-mesh colliders.</summary>
        public Vector2 textureCoord { get; internal set; }
    }

    public static class Physics
    {
        /// <summary>
        /// The nearest hit of the ray on the bounds of the scene's enabled, active, non-trigger
        /// colliders. A collider the ray starts inside is not hit, as in Unity.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            Vector3 d = direction.normalized;
            float best = maxDistance;
            foreach (var c in Object.FindObjectsOfType<Collider>(false))
            {
                // With default arguments, Unity's Raycast also hits triggers, skips the Ignore
                // Raycast layer and tests each collider's true shape. The stub skips triggers,
                // ignores layers and tests only the axis-aligned bounds.
                if (!c.enabled || c.isTrigger) continue;
                Bounds b = c.bounds;
                if (!Enter(origin, d, b.min, b.max, out float t) || t > best) continue;
                best = t;
                hitInfo = new RaycastHit { collider = c, point = origin + d * t };
            }
            return !(hitInfo.collider is null);
        }

        /// <summary>Slab test: the distance at which the ray enters the box, false if it misses or starts inside.</summary>
        private static bool Enter(Vector3 o, Vector3 d, Vector3 min, Vector3 max, out float enter)
        {
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            float[] os = { o.x, o.y, o.z }, ds = { d.x, d.y, d.z }, mins = { min.x, min.y, min.z }, maxs = { max.x, max.y, max.z };
            for (int i = 0; i < 3; i++)
            {
                if (MathF.Abs(ds[i]) < 1e-8f)
                {
                    if (os[i] < mins[i] || os[i] > maxs[i]) { enter = 0f; return false; }
                    continue;
                }
                float t1 = (mins[i] - os[i]) / ds[i], t2 = (maxs[i] - os[i]) / ds[i];
                near = MathF.Max(near, MathF.Min(t1, t2));
                far = MathF.Min(far, MathF.Max(t1, t2));
            }
            enter = near;
            return near <= far && near >= 0f;
        }

        /// <summary>One physics step: every active, non-kinematic rigidbody moves by its velocity.</summary>
        public static void Simulate(float step)
        {
            // Unity's step also applies gravity, drag and collisions. Here useGravity, drag and
            // mass have no effect.
            foreach (var rb in Object.FindObjectsOfType<Rigidbody>(false).Where(rb => !rb.isKinematic))
                rb.position += rb.velocity * step;
        }
    }
}
