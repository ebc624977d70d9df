/*
 * Stand-in for Unity's 2D physics: colliders are axis-aligned boxes or circles in world space, and
 * Physics2D answers line, ray, box, circle and overlap queries against the enabled colliders of
 * active objects by walking the path in small steps. Rigidbody2D only holds a velocity.
 */
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ForceMode2D { Force, Impulse }

    public struct LayerMask
    {
        private static readonly string[] Names = { "Default", "TransparentFX", "IgnorePlayer", "IgnoreRaycast", "Water", "UI", "Player", "Projectile", "BackgroundObject" };
        public int value;
        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new LayerMask { value = value };
        public static int NameToLayer(string name) => System.Array.IndexOf(Names, name);
        public static int GetMask(params string[] names) => names.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (m, l) => m | (1 << l));
    }

    public struct ContactFilter2D
    {
        public bool useTriggers, useLayerMask;
        public LayerMask layerMask;
        internal bool Accepts(Collider2D c) => (useTriggers || !c.isTrigger) && (!useLayerMask || (layerMask.value & (1 << c.gameObject.layer)) != 0);
    }

    public struct RaycastHit2D
    {
        public Collider2D collider;
        public Vector2 point, normal;
        public float distance, fraction;
        public Transform transform => collider == null ? null : collider.transform;
        public static implicit operator bool(RaycastHit2D hit) => hit.collider != null;
    }

    public class Collider2D : Behaviour
    {
        public bool isTrigger;
        public Vector2 offset;
        public Rigidbody2D attachedRigidbody => GetComponentInParent<Rigidbody2D>();
        protected Vector2 Center => (Vector2)transform.TransformPoint(offset);
        public virtual Bounds bounds => new Bounds(Center, Vector3.zero);
        public virtual bool OverlapPoint(Vector2 point) => bounds.Contains(point);
        internal virtual bool Overlaps(Vector2 point, float radius)
        {
            Vector2 closest = bounds.ClosestPoint(point);
            return (closest - point).sqrMagnitude <= radius * radius;
        }
    }

    public class BoxCollider2D : Collider2D
    {
        public Vector2 size = Vector2.one;
        public override Bounds bounds
        {
            get { Vector3 s = transform.lossyScale; return new Bounds(Center, new Vector3(size.x * Mathf.Abs(s.x), size.y * Mathf.Abs(s.y), 0f)); }
        }
    }

    public class CircleCollider2D : Collider2D
    {
        public float radius = 0.5f;
        private float WorldRadius { get { Vector3 s = transform.lossyScale; return radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y)); } }
        public override Bounds bounds => new Bounds(Center, Vector3.one * WorldRadius * 2f);
        internal override bool Overlaps(Vector2 point, float r) => (point - Center).magnitude <= WorldRadius + r;
        public override bool OverlapPoint(Vector2 point) => Overlaps(point, 0f);
    }

    public class PolygonCollider2D : Collider2D
    {
        private Vector2[] points = new Vector2[0];
        /// <summary>
        /// SetPath ignores the index and replaces the single path, and queries treat the shape as
        /// its bounding box, unlike Unity, which keeps each path and tests the polygon itself.
        /// </summary>
        public void SetPath(int index, Vector2[] path) => points = path ?? new Vector2[0];
        public override Bounds bounds
        {
            get
            {
                if (points.Length == 0) return new Bounds(Center, Vector3.zero);
                var b = new Bounds(transform.TransformPoint(points[0]), Vector3.zero);
                foreach (Vector2 p in points) b.Encapsulate(new Bounds(transform.TransformPoint(p), Vector3.zero));
                return b;
            }
        }
    }

    public class Rigidbody2D : Component
    {
        public Vector2 velocity;
        public float mass = 1f, gravityScale = 1f, angularVelocity;
        public bool isKinematic, simulated = true;
        public void AddForce(Vector2 force, ForceMode2D mode = ForceMode2D.Force) =>
            velocity += mode == ForceMode2D.Impulse ? force / mass : force / mass * Time.fixedDeltaTime;
    }

    public static class Physics2D
    {
        /// <summary>
        /// Unity computes exact contact points and surface normals; this stub samples the path
        /// every 0.05 units, so a hit's point and distance fall on a sample and its normal is
        /// always the reverse of the cast direction.
        /// </summary>
        private const float Step = 0.05f;
        /// <summary>
        /// Unity's DefaultRaycastLayers is a constant that leaves out layer 2; this field is
        /// writable and leaves out layer 3, while the query defaults of -5 here leave out layer 2.
        /// </summary>
        public static int DefaultRaycastLayers = ~(1 << 3);

        private static IEnumerable<Collider2D> Colliders(ContactFilter2D filter) =>
            GameObject.all.Where(g => g.activeInHierarchy).SelectMany(g => g.GetComponents<Collider2D>())
                .Where(c => c.enabled && filter.Accepts(c));

        private static ContactFilter2D Mask(int mask) => new ContactFilter2D { useTriggers = true, useLayerMask = true, layerMask = mask };

        /// <summary>Sweeps a circle (radius 0 for a ray) and returns the colliders met, nearest first.</summary>
        private static List<RaycastHit2D> Sweep(Vector2 origin, Vector2 direction, float distance, float radius, ContactFilter2D filter, Vector2 halfBox = default)
        {
            var hits = new List<RaycastHit2D>();
            Vector2 dir = direction.normalized;
            Collider2D[] candidates = Colliders(filter).ToArray();
            int steps = Mathf.Max(1, Mathf.CeilToInt(distance / Step));
            for (int i = 0; i <= steps; i++)
            {
                float travelled = Mathf.Min(distance, i * Step);
                Vector2 at = origin + dir * travelled;
                foreach (Collider2D c in candidates)
                {
                    if (hits.Any(h => h.collider == c)) continue;
                    bool touching = halfBox == default ? c.Overlaps(at, radius) : new Bounds(at, (Vector3)halfBox * 2f).Intersects(c.bounds);
                    if (touching) hits.Add(new RaycastHit2D { collider = c, point = at, normal = -dir, distance = travelled, fraction = distance > 0 ? travelled / distance : 0 });
                }
            }
            return hits;
        }

        private static int Fill(List<RaycastHit2D> hits, RaycastHit2D[] results)
        {
            int count = Mathf.Min(hits.Count, results.Length);
            for (int i = 0; i < count; i++) results[i] = hits[i];
            return count;
        }

        public static RaycastHit2D Linecast(Vector2 start, Vector2 end, int layerMask = -5) =>
            Sweep(start, end - start, (end - start).magnitude, 0f, Mask(layerMask)).FirstOrDefault();
        public static int Linecast(Vector2 start, Vector2 end, ContactFilter2D filter, RaycastHit2D[] results) =>
            Fill(Sweep(start, end - start, (end - start).magnitude, 0f, filter), results);
        /// <summary>
        /// Unity casts an unbounded ray when no distance is given; this stub stops ray, box and
        /// circle casts at 1000 units.
        /// </summary>
        public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction, float distance = float.PositiveInfinity, int layerMask = -5) =>
            Sweep(origin, direction, Mathf.Min(distance, 1000f), 0f, Mask(layerMask)).FirstOrDefault();
        /// <summary>
        /// The angle is ignored here, unlike Unity, which rotates the box.
        /// </summary>
        public static RaycastHit2D BoxCast(Vector2 origin, Vector2 size, float angle, Vector2 direction, float distance = float.PositiveInfinity, int layerMask = -5) =>
            Sweep(origin, direction, Mathf.Min(distance, 1000f), 0f, Mask(layerMask), size * 0.5f).FirstOrDefault();
        public static int CircleCast(Vector2 origin, float radius, Vector2 direction, ContactFilter2D filter, RaycastHit2D[] results, float distance = float.PositiveInfinity) =>
            Fill(Sweep(origin, direction, Mathf.Min(distance, 1000f), radius, filter), results);
        public static int OverlapCircle(Vector2 point, float radius, ContactFilter2D filter, Collider2D[] results)
        {
            Collider2D[] found = Colliders(filter).Where(c => c.Overlaps(point, radius)).ToArray();
            int count = Mathf.Min(found.Length, results.Length);
            System.Array.Copy(found, results, count);
            return count;
        }
        public static Collider2D OverlapCircle(Vector2 point, float radius, int layerMask = -5) =>
            Colliders(Mask(layerMask)).FirstOrDefault(c => c.Overlaps(point, radius));
    }
}
