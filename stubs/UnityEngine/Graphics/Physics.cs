// Stand-in for the Unity engine: colliders, RaycastHit and Physics queries. There is no simulation;
// ray casts are computed for real against the enabled colliders of active objects (spheres exactly,
// boxes and capsules as boxes in their local space).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct RaycastHit
    {
        internal Collider mCollider;

        public Collider collider => mCollider;
        public Vector3 point { get; set; }
        public float distance { get; set; }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;

        /// <summary>The world-space box around the collider.</summary>
        public virtual Bounds bounds
        {
            get { return new Bounds(transform.position, Vector3.zero); }
        }

        /// <summary>Casts the ray against this collider only.</summary>
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = new RaycastHit();
            float distance;
            if (!Intersect(ray, out distance) || distance > maxDistance)
                return false;
            hitInfo.mCollider = this;
            hitInfo.distance = distance;
            hitInfo.point = ray.origin + ray.direction * distance;
            return true;
        }

        internal virtual bool Intersect(Ray ray, out float distance)
        {
            distance = 0f;
            return false;
        }

        /// <summary>Ray against a local box (center, size), in the transform's space.</summary>
        protected bool IntersectLocalBox(Ray ray, Vector3 center, Vector3 size, out float distance)
        {
            distance = 0f;
            Matrix4x4 toLocal = transform.worldToLocalMatrix;
            Matrix4x4 toWorld = transform.localToWorldMatrix;
            Vector3 o = toLocal.MultiplyPoint3x4(ray.origin);
            Vector3 d = toLocal.MultiplyVector(ray.direction);
            Vector3 min = center - size * 0.5f, max = center + size * 0.5f;
            float tMin = float.NegativeInfinity, tMax = float.PositiveInfinity;
            for (int axis = 0; axis < 3; axis++)
            {
                float oa = axis == 0 ? o.x : axis == 1 ? o.y : o.z;
                float da = axis == 0 ? d.x : axis == 1 ? d.y : d.z;
                float mina = axis == 0 ? min.x : axis == 1 ? min.y : min.z;
                float maxa = axis == 0 ? max.x : axis == 1 ? max.y : max.z;
                if (Math.Abs(da) < 1e-9f)
                {
                    if (oa < mina || oa > maxa)
                        return false;
                    continue;
                }
                float t1 = (mina - oa) / da, t2 = (maxa - oa) / da;
                if (t1 > t2)
                {
                    float tmp = t1; t1 = t2; t2 = tmp;
                }
                if (t1 > tMin)
                    tMin = t1;
                tMax = Math.Min(tMax, t2);
                if (tMin > tMax)
                    return false;
            }
            if (tMax < 0f)
                return false;
            if (tMin < 0f)
                return false; // the ray starts inside: Unity reports no hit then
            Vector3 localHit = o + d * tMin;
            Vector3 worldHit = toWorld.MultiplyPoint3x4(localHit);
            distance = (worldHit - ray.origin).magnitude;
            return true;
        }

        /// <summary>World box around a local box (center, size) under the transform.</summary>
        protected Bounds WorldBoundsOfLocalBox(Vector3 center, Vector3 size)
        {
            Matrix4x4 toWorld = transform.localToWorldMatrix;
            Vector3 h = size * 0.5f;
            float minX = float.PositiveInfinity, minY = float.PositiveInfinity, minZ = float.PositiveInfinity;
            float maxX = float.NegativeInfinity, maxY = float.NegativeInfinity, maxZ = float.NegativeInfinity;
            for (int i = 0; i < 8; i++)
            {
                var corner = new Vector3((i & 1) != 0 ? h.x : -h.x, (i & 2) != 0 ? h.y : -h.y, (i & 4) != 0 ? h.z : -h.z);
                Vector3 p = toWorld.MultiplyPoint3x4(center + corner);
                minX = Math.Min(minX, p.x); minY = Math.Min(minY, p.y); minZ = Math.Min(minZ, p.z);
                maxX = Math.Max(maxX, p.x); maxY = Math.Max(maxY, p.y); maxZ = Math.Max(maxZ, p.z);
            }
            return new Bounds(new Vector3((minX + maxX) * 0.5f, (minY + maxY) * 0.5f, (minZ + maxZ) * 0.5f),
                new Vector3(maxX - minX, maxY - minY, maxZ - minZ));
        }

        internal bool IsLive => this != null && enabled && gameObject.activeInHierarchy;
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }

        public float radius { get; set; } = 0.5f;

        private float WorldRadius
        {
            get
            {
                Vector3 s = transform.lossyScale;
                return radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
            }
        }

        public override Bounds bounds
        {
            get
            {
                float r = WorldRadius;
                return new Bounds(transform.TransformPoint(center), new Vector3(2f * r, 2f * r, 2f * r));
            }
        }

        internal override bool Intersect(Ray ray, out float distance)
        {
            distance = 0f;
            Vector3 c = transform.TransformPoint(center);
            float r = WorldRadius;
            Vector3 dir = ray.direction;
            Vector3 oc = ray.origin - c;
            float b = Vector3.Dot(oc, dir);
            float cc = Vector3.Dot(oc, oc) - r * r;
            if (cc <= 0f)
                return false; // starts inside
            float disc = b * b - cc;
            if (disc < 0f)
                return false;
            float t = -b - (float)Math.Sqrt(disc);
            if (t < 0f)
                return false;
            distance = t;
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }

        public Vector3 size { get; set; } = Vector3.one;

        public override Bounds bounds => WorldBoundsOfLocalBox(center, size);

        internal override bool Intersect(Ray ray, out float distance)
        {
            return IntersectLocalBox(ray, center, size, out distance);
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }

        public float radius { get; set; } = 0.5f;

        public float height { get; set; } = 2f;

        /// <summary>Axis of the capsule: 0 = x, 1 = y, 2 = z.</summary>
        public int direction { get; set; } = 1;

        private Vector3 BoxSize
        {
            get
            {
                float d = 2f * radius, h = Math.Max(height, d);
                return new Vector3(direction == 0 ? h : d, direction == 1 ? h : d, direction == 2 ? h : d);
            }
        }

        public override Bounds bounds => WorldBoundsOfLocalBox(center, BoxSize);

        internal override bool Intersect(Ray ray, out float distance)
        {
            return IntersectLocalBox(ray, center, BoxSize, out distance);
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);

        private static List<RaycastHit> Cast(Ray ray, float maxDistance, int layerMask)
        {
            var hits = new List<RaycastHit>();
            var dir = ray.direction;
            if (dir.sqrMagnitude < 1e-12f)
                return hits;
            ray = new Ray(ray.origin, dir.normalized);
            foreach (var c in Object.FindObjectsOfType<Collider>())
            {
                if (!c.IsLive || ((1 << c.gameObject.layer) & layerMask) == 0)
                    continue;
                RaycastHit hit;
                if (c.Raycast(ray, out hit, maxDistance))
                    hits.Add(hit);
            }
            // Sorted nearest first so Raycast can take hits[0]; Unity's RaycastAll returns its
            // hits in no set order.
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
        {
            var hits = Cast(new Ray(origin, direction), maxDistance, layerMask);
            hitInfo = hits.Count > 0 ? hits[0] : new RaycastHit();
            return hits.Count > 0;
        }

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
        {
            return Cast(ray, maxDistance, layerMask).ToArray();
        }
    }
}
