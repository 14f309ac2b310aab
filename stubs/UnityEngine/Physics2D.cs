// Stand-in for Unity's UnityEngine 2D physics (Collider2D family, Rigidbody2D, Physics2D): shapes and bodies hold their values; nothing simulates, queries find nothing.
using System;

namespace UnityEngine
{
    public enum RigidbodyType2D
    {
        Dynamic = 0,
        Kinematic = 1
    }

    public enum ForceMode2D
    {
        Impulse = 1
    }

    public partial class Collider2D : Behaviour
    {
        [SerializeField] Vector2 m_Offset;

        public Vector2 offset
        {
            get => m_Offset;
            set => m_Offset = value;
        }

        // The shape's outline in the collider's local space, before the offset.
        internal virtual Vector2[] Outline() => new[] { Vector2.zero };

        // The world-space box around the shape's outline.
        public Bounds bounds
        {
            get
            {
                var points = Outline();
                var first = transform.TransformPoint(points[0] + offset);
                var b = new Bounds(first, Vector3.zero);
                foreach (var p in points)
                    b.Encapsulate(transform.TransformPoint(p + offset));
                return b;
            }
        }

        // No simulation runs, so no contacts exist.
        public int GetContacts(ContactPoint2D[] contacts) => 0;
    }

    public partial class BoxCollider2D : Collider2D
    {
        [SerializeField] Vector2 m_Size = Vector2.one;

        public Vector2 size
        {
            get => m_Size;
            set => m_Size = value;
        }

        internal override Vector2[] Outline()
        {
            var h = size / 2f;
            return new[] { new Vector2(-h.x, -h.y), new Vector2(-h.x, h.y), new Vector2(h.x, h.y), new Vector2(h.x, -h.y) };
        }
    }

    public partial class CircleCollider2D : Collider2D
    {
        [SerializeField] float m_Radius = 0.5f;

        public float radius
        {
            get => m_Radius;
            set => m_Radius = value;
        }

        /// <summary>
        /// This stub treats the circle as its bounding square, so the box grows when the object is
        /// rotated and follows uneven scale; Unity keeps a circle scaled by the larger of the x and
        /// y scales, so rotation leaves its bounds unchanged.
        /// </summary>
        internal override Vector2[] Outline() =>
            new[] { new Vector2(-radius, -radius), new Vector2(-radius, radius), new Vector2(radius, radius), new Vector2(radius, -radius) };
    }

    public partial class PolygonCollider2D : Collider2D
    {
        [SerializeField] Vector2[] m_Points = new Vector2[0];

        public Vector2[] points
        {
            get => m_Points;
            set => m_Points = value;
        }

        internal override Vector2[] Outline() => points.Length > 0 ? points : base.Outline();
    }

    public partial class EdgeCollider2D : Collider2D
    {
        [SerializeField] Vector2[] m_Points = { Vector2.zero, Vector2.zero };

        public Vector2[] points
        {
            get => (Vector2[])m_Points.Clone();
            set => m_Points = value == null ? new Vector2[0] : (Vector2[])value.Clone();
        }

        public int pointCount => m_Points.Length;

        internal override Vector2[] Outline() => m_Points.Length > 0 ? m_Points : base.Outline();
    }

    public sealed partial class Rigidbody2D : Component
    {
        [SerializeField] RigidbodyType2D m_BodyType;

        public RigidbodyType2D bodyType
        {
            get => m_BodyType;
            set => m_BodyType = value;
        }

        [SerializeField] float m_Mass = 1f;

        public float mass
        {
            get => m_Mass;
            set => m_Mass = value;
        }
        public Vector2 velocity { get; set; }

        // Without a simulation, an impulse changes the velocity at once.
        public void AddForce(Vector2 force, ForceMode2D mode)
        {
            if (bodyType != RigidbodyType2D.Dynamic || mass <= 0f)
                return;
            velocity += force / mass;
        }
    }

    public partial struct ContactPoint2D
    {
        public Collider2D collider { get; internal set; }
        public Rigidbody2D rigidbody { get; internal set; }
    }

    public partial struct RaycastHit2D
    {
        public Collider2D collider { get; internal set; }
        public Transform transform => collider != null ? collider.transform : null;
    }

    public static partial class Physics2D
    {
        /// <summary>
        /// This stub misses whatever colliders exist, whereas Unity returns the first collider
        /// along the ray.
        /// </summary>
        public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction) => default;

        /// <summary>
        /// This stub finds nothing, whereas Unity lists every collider along the ray.
        /// </summary>
        public static RaycastHit2D[] RaycastAll(Vector2 origin, Vector2 direction) => Array.Empty<RaycastHit2D>();
    }
}
