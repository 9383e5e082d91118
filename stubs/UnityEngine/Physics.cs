// Stand-in for Unity's physics queries over the scene's colliders (sphere overlap, line cast,
// ignored pairs), the collider shapes, Rigidbody (velocity moves the body each frame) and LayerMask.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        Ignore
    }

    // Bodies do not turn here, so freezing all is freezing the three position axes.
    [Flags]
    public enum RigidbodyConstraints
    {
        /// <summary>
        /// These flag values differ from Unity's. There, FreezePositionX is 2, Y is 4 and Z is 8,
        /// and FreezeAll also includes the rotation flags.
        /// </summary>
        FreezePositionX = 1,
        FreezePositionY = 2,
        FreezePositionZ = 4,
        FreezeAll = FreezePositionX | FreezePositionY | FreezePositionZ
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
    }

    public struct LayerMask
    {
        // The named layers the game's objects are put on.
        private static readonly string[] Names = { "Default", "character", "piece", "terrain", "static_solid", "item" };

        public static int NameToLayer(string layerName) => Array.IndexOf(Names, layerName);

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            // An unknown name gives layer -1, and C# masks the shift count to 31, so the name sets
            // bit 31. Unity's GetMask skips unknown names.
            foreach (string n in layerNames) mask |= 1 << NameToLayer(n);
            return mask;
        }
    }

    public abstract class Collider : Component
    {
        internal static readonly List<Collider> All = new List<Collider>();

        internal override void OnAttached() => All.Add(this);

        internal override void Kill()
        {
            base.Kill();
            All.Remove(this);
        }

        // Shape in the transform's local space: closest point (the point itself when inside) and half size.
        internal abstract Vector3 LocalClosest(Vector3 p);
        internal abstract Vector3 LocalCenter { get; }
        internal abstract Vector3 LocalExtents { get; }

        public Vector3 ClosestPoint(Vector3 position)
        {
            return transform.TransformPoint(LocalClosest(transform.InverseTransformPoint(position)));
        }

        public Bounds bounds
        {
            get
            {
                Matrix4x4 m = transform.localToWorldMatrix;
                Vector3 c = LocalCenter, e = LocalExtents;
                Vector3 min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), max = -min;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 p = m.MultiplyPoint3x4(c + Vector3.Scale(e, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
                    min = new Vector3(Math.Min(min.x, p.x), Math.Min(min.y, p.y), Math.Min(min.z, p.z));
                    max = new Vector3(Math.Max(max.x, p.x), Math.Max(max.y, p.y), Math.Max(max.z, p.z));
                }
                return new Bounds((min + max) * 0.5f, max - min);
            }
        }

        internal static Vector3 ClampToSphere(Vector3 p, Vector3 center, float radius)
        {
            Vector3 d = p - center;
            return d.sqrMagnitude <= radius * radius ? p : center + d.normalized * radius;
        }
    }

    public class CapsuleCollider : Collider
    {
        [SerializeField] private Vector3 m_Center;
        [SerializeField] private float m_Radius = 0.5f;
        [SerializeField] private float m_Height = 2f;

        public Vector3 center { get => m_Center; set => m_Center = value; }
        public float radius { get => m_Radius; set => m_Radius = value; }
        public float height { get => m_Height; set => m_Height = value; }

        // Upright: the axis is the transform's up.
        internal override Vector3 LocalCenter => m_Center;
        internal override Vector3 LocalExtents => Vector3.one * m_Radius + Vector3.up * Math.Max(0f, m_Height * 0.5f - m_Radius);

        internal override Vector3 LocalClosest(Vector3 p)
        {
            float half = Math.Max(0f, m_Height * 0.5f - m_Radius);
            Vector3 onAxis = m_Center + Vector3.up * Mathf.Clamp(p.y - m_Center.y, -half, half);
            return ClampToSphere(p, onAxis, m_Radius);
        }
    }

    public class BoxCollider : Collider
    {
        [SerializeField] private Vector3 m_Size = Vector3.one;

        // Centred on the transform.
        public Vector3 size { get => m_Size; set => m_Size = value; }
        internal override Vector3 LocalCenter => Vector3.zero;
        internal override Vector3 LocalExtents => m_Size * 0.5f;

        internal override Vector3 LocalClosest(Vector3 p)
        {
            Vector3 e = m_Size * 0.5f;
            return new Vector3(Mathf.Clamp(p.x, -e.x, e.x), Mathf.Clamp(p.y, -e.y, e.y), Mathf.Clamp(p.z, -e.z, e.z));
        }
    }

    public class Rigidbody : Component
    {
        private static readonly List<Rigidbody> All = new List<Rigidbody>();
        [SerializeField] private RigidbodyConstraints m_Constraints;

        public RigidbodyConstraints constraints { get => m_Constraints; set => m_Constraints = value; }
        public Vector3 linearVelocity { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }

        internal override void OnAttached() => All.Add(this);

        internal override void Kill()
        {
            base.Kill();
            All.Remove(this);
        }

        /// <summary>
        /// This moves each body on an active object by its velocity, with frozen axes zeroed.
        /// Unlike Unity, there is no gravity, drag or collision response, so bodies pass through
        /// colliders.
        /// </summary>
        internal static void Integrate(float deltaTime)
        {
            foreach (Rigidbody body in All)
            {
                if (!body.gameObject.activeInHierarchy) continue;
                Vector3 v = body.linearVelocity;
                RigidbodyConstraints c = body.m_Constraints;
                if ((c & RigidbodyConstraints.FreezePositionX) != 0) v.x = 0f;
                if ((c & RigidbodyConstraints.FreezePositionY) != 0) v.y = 0f;
                if ((c & RigidbodyConstraints.FreezePositionZ) != 0) v.z = 0f;
                if (v.sqrMagnitude > 0f) body.position += v * deltaTime;
            }
        }
    }

    public static class Physics
    {
        private static readonly HashSet<(int, int)> Ignored = new HashSet<(int, int)>();

        private static (int, int) Pair(Collider a, Collider b)
        {
            int x = a.GetInstanceID(), y = b.GetInstanceID();
            return x < y ? (x, y) : (y, x);
        }

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore)
        {
            if (ignore) Ignored.Add(Pair(collider1, collider2));
            else Ignored.Remove(Pair(collider1, collider2));
        }

        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) => Ignored.Contains(Pair(collider1, collider2));

        private static IEnumerable<Collider> Candidates(int layerMask)
        {
            foreach (Collider c in Collider.All)
                if (c.gameObject.activeInHierarchy && (layerMask & (1 << c.gameObject.layer)) != 0) yield return c;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var found = new List<Collider>();
            foreach (Collider c in Candidates(layerMask))
                if ((c.ClosestPoint(position) - position).sqrMagnitude <= radius * radius) found.Add(c);
            return found.ToArray();
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Collider[] found = OverlapSphere(position, radius, layerMask, queryTriggerInteraction);
            int n = Math.Min(found.Length, results.Length);
            Array.Copy(found, results, n);
            return n;
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Linecast(start, end, out _, layerMask, queryTriggerInteraction);
        }

        // The first collider met along the segment; colliders that contain the start are not hit.
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            // Only collider is ever filled in; the point, normal and distance stay at their
            // defaults, unlike Unity's hit.
            hitInfo = default;
            Vector3 dir = end - start;
            float length = dir.magnitude, best = float.MaxValue;
            if (length < 1e-6f) return false;
            dir /= length;
            foreach (Collider c in Candidates(layerMask))
            {
                if ((c.ClosestPoint(start) - start).sqrMagnitude < 1e-8f) continue;
                float t = 0f;
                // Each step advances by the distance to the collider's closest point, for at most
                // 100 steps. A segment that grazes a collider can use up the steps and miss a hit
                // that Unity would find.
                for (int i = 0; i < 100 && t <= length && t < best; i++)
                {
                    Vector3 p = start + dir * t;
                    float d = (c.ClosestPoint(p) - p).magnitude;
                    if (d < 1e-4f)
                    {
                        best = t;
                        hitInfo = new RaycastHit { collider = c };
                        break;
                    }
                    t += d;
                }
            }
            return hitInfo.collider != null;
        }
    }
}
