// Stand-in for UnityEngine physics (Rigidbody, Collider and its kinds, Physics queries): plain code written for this
// project that lets the plug-in run outside Unity; it is not Unity. There is no collision: queries find nothing, and
// StandInEngine's fixed step only moves bodies by their velocity (and gravity).
using System;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { Ignore = 1 }

    public struct RaycastHit
    {
        public Vector3 point;
        public Transform transform => null;
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;

        internal override void OnAttached() => StandInEngine.bodies.Add(this);

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public void MoveRotation(Quaternion rotation) => transform.rotation = rotation;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
    }

    public class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            return false;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Array.Empty<Collider>();

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore) { }
    }
}
