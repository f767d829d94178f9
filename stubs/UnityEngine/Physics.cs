// Stand-in for the Unity engine (plain, for running the plugin outside the game): colliders and raycasts.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore }

    public struct RaycastHit
    {
        public Collider collider { get; set; }
        public Vector3 point { get; set; }
        public float distance { get; set; }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;

        // Ray with a unit world direction; distance in world units. Shapes override it.
        internal virtual bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            return false;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        // Slab test in the collider's local space; the local direction keeps the scale, so t stays in world units.
        internal override bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Vector3 p = transform.InverseTransformPoint(origin) - center, d = transform.InverseTransformVector(direction);
            float[] o = { p.x, p.y, p.z }, dir = { d.x, d.y, d.z }, half = { size.x * 0.5f, size.y * 0.5f, size.z * 0.5f };
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(dir[i]) < 1e-9f)
                {
                    if (o[i] < -half[i] || o[i] > half[i]) return false;
                    continue;
                }
                float t1 = (-half[i] - o[i]) / dir[i], t2 = (half[i] - o[i]) / dir[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                near = Mathf.Max(near, t1);
                far = Mathf.Min(far, t2);
            }
            // A ray starting inside the box does not hit it, as in Unity.
            if (near < 0f || near > far || near > maxDistance) return false;
            hit = new RaycastHit
            {
                collider = this,
                point = transform.TransformPoint(p + d * near + center),
                distance = near,
            };
            return true;
        }
    }

    public static class Physics
    {
        public const int AllLayers = -1;
        public const int DefaultRaycastLayers = -5;

        // Every enabled box collider active in the hierarchy is tested; hits come in no set order.
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            foreach (BoxCollider c in Object.FindObjectsOfType<BoxCollider>())
            {
                if (!c.enabled || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.Raycast(origin, dir, maxDistance, out RaycastHit hit)) hits.Add(hit);
            }
            return hits.ToArray();
        }
    }
}
