// Plain stand-in for Unity's physics queries: colliders with world bounds, overlap tests, LayerMask over a fixed layer table.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    [Serializable]
    public partial struct LayerMask
    {
        /// <summary>The fixed layer table (index = layer number).</summary>
        private static readonly string[] s_layers =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "",
            "terrain", "static_solid", "piece", "piece_nonsolid", "character", "character_net", "character_ghost", "character_noenv",
            "item", "vehicle", "Default_small", "viewblock", "pathblocker", "smoke", "hitbox", "effect",
            "character_trigger", "blocker", "WaterVolume", "weapon", "", "", "", "",
        };

        private int m_mask;
        public int value { get => m_mask; set => m_mask = value; }
        public static implicit operator int(LayerMask mask) => mask.m_mask;
        public static implicit operator LayerMask(int mask) => new LayerMask { m_mask = mask };
        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(s_layers, layerName);
        public static string LayerToName(int layer) => layer >= 0 && layer < s_layers.Length ? s_layers[layer] : "";

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string name in layerNames)
            {
                int layer = NameToLayer(name);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }

    public partial class Collider : Component
    {
        private static readonly List<Collider> s_all = new List<Collider>();
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        internal override void OnAwakeInternal() => s_all.Add(this);

        /// <summary>Bounds in this collider's local space.</summary>
        internal virtual Bounds LocalBounds => default;

        public Bounds bounds => Renderer.TransformBounds(LocalBounds, transform.localToWorldMatrix);

        internal static List<Collider> Live()
        {
            s_all.RemoveAll(c => c.m_destroyed);
            return s_all;
        }
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBounds => new Bounds(center, size);
    }

    public partial class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Bounds LocalBounds => new Bounds(center, Vector3.one * radius * 2f);
    }

    public partial class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        internal override Bounds LocalBounds
        {
            get
            {
                Vector3 size = Vector3.one * radius * 2f;
                size[direction] = Mathf.Max(height, radius * 2f);
                return new Bounds(center, size);
            }
        }
    }

    public partial class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        internal override Bounds LocalBounds => sharedMesh != null ? sharedMesh.bounds : default;
    }

    public partial class CharacterController : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        internal override Bounds LocalBounds => new Bounds(center, new Vector3(radius * 2f, Mathf.Max(height, radius * 2f), radius * 2f));
    }

    public partial class Rigidbody : Component
    {
    }

    public static partial class Physics
    {
        public const int AllLayers = -1;

        private static int Collect(Func<Bounds, bool> test, Collider[] results, int layerMask, QueryTriggerInteraction triggers)
        {
            int count = 0;
            foreach (Collider c in Live())
            {
                if (count >= results.Length) break;
                if (!c.enabled || !c.gameObject.activeInHierarchy || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.isTrigger && triggers == QueryTriggerInteraction.Ignore) continue;
                // Unity tests each collider's real shape, but this stub tests only the collider's
                // world-axis bounds (its local box pushed through the transform). A rotated box or
                // a sphere can therefore count as a hit where Unity finds no overlap.
                if (test(c.bounds)) results[count++] = c;
            }
            return count;
        }

        private static List<Collider> Live() => new List<Collider>(Collider.Live());

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Collect(b => b.SqrDistance(position) <= radius * radius, results, layerMask, queryTriggerInteraction);

        /// <summary>Tests the world-axis bounds of the oriented box against the colliders' world bounds.</summary>
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation = default, int mask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            if (orientation.x == 0f && orientation.y == 0f && orientation.z == 0f && orientation.w == 0f) orientation = Quaternion.identity;
            Bounds box = Renderer.TransformBounds(new Bounds(Vector3.zero, halfExtents * 2f), Matrix4x4.TRS(center, orientation, Vector3.one));
            return Collect(b => b.Intersects(box), results, mask, queryTriggerInteraction);
        }
    }
}
