// Stand-in for the game engine's 2D physics: circle colliders, kinematic bodies, queries and
// trigger/collision messages after each fixed step. No forces and no collision response.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public struct Bounds
    {
        public Vector3 center, size;
    }

    public abstract class Collider2D : Behaviour
    {
        public bool isTrigger;
        internal abstract float LocalRadius { get; }
        internal float Radius
        {
            get
            {
                Vector3 s = transform.localScale;
                for (Transform t = transform.parent; t != null; t = t.parent) s = Vector3.Scale(s, t.localScale);
                return LocalRadius * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y));
            }
        }
        internal Vector2 Center => transform.position;
        internal Rigidbody2D Body => GetComponentInParent<Rigidbody2D>();
        internal bool Live => this && enabled && gameObject.activeInHierarchy;
        public Bounds bounds => new Bounds { center = transform.position, size = new Vector3(2 * Radius, 2 * Radius, 0) };
    }

    public class CircleCollider2D : Collider2D
    {
        public float radius = 0.5f;
        internal override float LocalRadius => radius;
    }

    // Treated as the circle of half its larger size.
    public class CapsuleCollider2D : Collider2D
    {
        public Vector2 size = new Vector2(0.5f, 1f);
        internal override float LocalRadius => Mathf.Max(size.x, size.y) / 2;
    }

    public class Rigidbody2D : Component
    {
        public Vector2 position { get => transform.position; set => transform.position = new Vector3(value.x, value.y, transform.position.z); }
        public float rotation { get => transform.rotation.eulerAngles.z; set => transform.rotation = Quaternion.Euler(0, 0, value); }
        /// <summary>
        /// The position changes at once here, while Unity moves the body during the next physics
        /// step.
        /// </summary>
        public void MovePosition(Vector2 p) => position = p;
    }

    public struct RaycastHit2D
    {
        public Collider2D collider;
        public Vector2 point, normal;
        public Transform transform => collider != null ? collider.transform : null;
        public static implicit operator bool(RaycastHit2D hit) => hit.collider != null;
    }

    public struct ContactPoint2D
    {
        public Vector2 point, normal;
    }

    public class Collision2D
    {
        public ContactPoint2D[] contacts;
        public int GetContacts(ContactPoint2D[] into)
        {
            int n = Math.Min(into.Length, contacts.Length);
            Array.Copy(contacts, into, n);
            return n;
        }
    }

    public static class LayerMask
    {
        static readonly List<string> layers = new List<string> { "Default" };
        public static int NameToLayer(string layerName)
        {
            // An unknown layer name is added here and given the next index, while Unity returns -1
            // for a name it does not have. GetMask therefore gives every name its own bit.
            if (!layers.Contains(layerName)) layers.Add(layerName);
            return layers.IndexOf(layerName);
        }
        public static int GetMask(params string[] layerNames) => layerNames.Aggregate(0, (mask, n) => mask | 1 << NameToLayer(n));
    }

    public static class Physics2D
    {
        static readonly HashSet<(int, int)> ignored = new HashSet<(int, int)>();
        static HashSet<(Collider2D, Collider2D)> touching = new HashSet<(Collider2D, Collider2D)>();

        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true)
        {
            if (ignore) { ignored.Add((layer1, layer2)); ignored.Add((layer2, layer1)); }
            else { ignored.Remove((layer1, layer2)); ignored.Remove((layer2, layer1)); }
        }

        static IEnumerable<Collider2D> All(int layerMask) =>
            Engine.Objects.Where(g => (layerMask & 1 << g.layer) != 0).SelectMany(g => g.components).OfType<Collider2D>().Where(c => c.Live);

        // The nearest collider on the mask that the ray meets; an origin inside a collider hits it at once.
        public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction, float distance, int layerMask)
        {
            Vector2 d = direction.normalized;
            RaycastHit2D best = default;
            float bestT = float.MaxValue;
            foreach (Collider2D c in All(layerMask))
            {
                Vector2 m = origin - c.Center;
                float r = c.Radius, b = Vector2.Dot(m, d), q = m.sqrMagnitude - r * r;
                float t = q <= 0 ? 0 : b > 0 || b * b - q < 0 ? -1 : -b - Mathf.Sqrt(b * b - q);
                if (t < 0 || t > distance || t >= bestT) continue;
                bestT = t;
                Vector2 point = origin + d * t;
                best = new RaycastHit2D { collider = c, point = point, normal = q <= 0 ? -d : (point - c.Center).normalized };
            }
            return best;
        }

        public static Collider2D[] OverlapCircleAll(Vector2 point, float radius, int layerMask = -1) =>
            All(layerMask).Where(c => (c.Center - point).magnitude < radius + c.Radius).ToArray();

        // After each fixed step: enter, stay and exit messages for each touching pair.
        internal static void Step()
        {
            var all = All(-1).Select(c => (c, body: c.Body, center: c.Center, radius: c.Radius)).ToArray();
            var now = new HashSet<(Collider2D, Collider2D)>();
            for (int i = 0; i < all.Length; i++)
                for (int j = i + 1; j < all.Length; j++)
                {
                    var (a, b) = (all[i], all[j]);
                    if (a.body == null && b.body == null || a.body == b.body || ignored.Contains((a.c.gameObject.layer, b.c.gameObject.layer))) continue;
                    if ((a.center - b.center).magnitude < a.radius + b.radius) now.Add((a.c, b.c));
                }
            foreach (var pair in now) Notify(pair, touching.Contains(pair) ? "Stay" : "Enter");
            foreach (var pair in touching.Where(p => !now.Contains(p)).ToList()) Notify(pair, "Exit");
            touching = now;
        }

        static void Notify((Collider2D a, Collider2D b) pair, string phase)
        {
            if (pair.a.isTrigger || pair.b.isTrigger)
            {
                Message(pair.a, "OnTrigger" + phase + "2D", pair.b);
                Message(pair.b, "OnTrigger" + phase + "2D", pair.a);
                return;
            }
            Message(pair.a, "OnCollision" + phase + "2D", Contact(pair.a, pair.b));
            Message(pair.b, "OnCollision" + phase + "2D", Contact(pair.b, pair.a));
        }

        static Collision2D Contact(Collider2D receiver, Collider2D other)
        {
            Vector2 toReceiver = (receiver.Center - other.Center).normalized;
            Vector2 point = other.Center + toReceiver * other.Radius;
            return new Collision2D { contacts = new[] { new ContactPoint2D { point = point, normal = toReceiver } } };
        }

        static void Message(Collider2D receiver, string message, object arg)
        {
            if (receiver.gameObject == null || !receiver.gameObject) return;
            foreach (Component c in receiver.gameObject.components.ToList()) if (c is MonoBehaviour && !c.destroyed) Engine.Send(c, message, arg);
        }

        internal static void Clear() => touching.Clear();
    }
}
