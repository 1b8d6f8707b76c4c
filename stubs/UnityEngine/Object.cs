// Plain stand-in for Unity's Object: Unity's null, names, instance ids, Instantiate (hierarchy clone) and Destroy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;

namespace UnityEngine
{
    public partial class Object
    {
        private static int s_nextInstanceId;
        [NonSerialized] private int m_instanceId = Interlocked.Increment(ref s_nextInstanceId);
        [NonSerialized] internal bool m_destroyed;
        [NonSerialized] private string m_name = "";

        public virtual string name { get => m_name; set => m_name = value ?? ""; }
        public int GetInstanceID() => m_instanceId;

        /// <summary>Unity's null: a destroyed object compares equal to null.</summary>
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.m_destroyed, bNull = b is null || b.m_destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o.m_destroyed;
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => m_instanceId;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        /// <summary>
        /// Does nothing here, while Unity keeps the target alive across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        // ---------------------------------------------------------------- Destroy

        private static readonly List<(Object Target, float Time)> s_delayedDestroys = new List<(Object, float)>();

        /// <summary>Destroys at once (this stand-in does not wait for the end of the frame); with a delay, at the end of the frame that reaches it.</summary>
        public static void Destroy(Object obj, float t = 0f)
        {
            if (t > 0f) s_delayedDestroys.Add((obj, Time.time + t));
            else DestroyImmediate(obj);
        }

        /// <summary>
        /// allowDestroyingAssets is ignored here, while Unity refuses to destroy an asset unless it
        /// is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false)
        {
            if (obj is null || obj.m_destroyed) return;
            switch (obj)
            {
                case GameObject go: go.DestroyGameObject(); break;
                case Transform transform: transform.gameObject.DestroyGameObject(); break;
                case Component component: component.DestroyComponent(); break;
                default: obj.m_destroyed = true; break;
            }
        }

        internal static void RunDelayedDestroys()
        {
            for (int i = s_delayedDestroys.Count - 1; i >= 0; i--)
            {
                if (s_delayedDestroys[i].Time > Time.time) continue;
                Object target = s_delayedDestroys[i].Target;
                s_delayedDestroys.RemoveAt(i);
                DestroyImmediate(target);
            }
        }

        internal static void ClearDelayedDestroys() => s_delayedDestroys.Clear();

        // ---------------------------------------------------------------- Instantiate

        public static Object Instantiate(Object original) => Clone(original, null, false, null, null);
        public static Object Instantiate(Object original, Transform parent) => Clone(original, parent, false, null, null);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => Clone(original, parent, instantiateInWorldSpace, null, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Clone(original, null, true, position, rotation);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => Clone(original, parent, true, position, rotation);
        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Clone(original, parent, true, position, rotation);

        /// <summary>Copy of a non-GameObject object (Material, Mesh, ...); overridden where the data must not be shared.</summary>
        internal virtual Object CloneAsset()
        {
            Object copy = (Object)MemberwiseClone();
            copy.m_instanceId = Interlocked.Increment(ref s_nextInstanceId);
            return copy;
        }

        private static Object Clone(Object original, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation)
        {
            if (original is null || original.m_destroyed) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                Object asset = original.CloneAsset();
                asset.name = original.name + "(Clone)";
                return asset;
            }
            var map = new Dictionary<object, object>(ReferenceComparer.Instance);
            GameObject clone = source.CloneHierarchy(map);
            foreach (KeyValuePair<object, object> pair in new List<KeyValuePair<object, object>>(map))
                if (pair.Key is Component from) CopyFields(from, pair.Value, map);
            clone.name = source.name + "(Clone)";
            Transform t = clone.transform, st = source.transform;
            if (parent == null || worldSpace)
            {
                t.localPosition = st.position;
                t.localRotation = st.rotation;
                t.localScale = st.lossyScale;
            }
            if (parent != null) t.AttachSilently(parent, worldSpace && position == null);
            if (position != null)
            {
                t.position = position.Value;
                t.rotation = rotation.Value;
            }
            GameObject.Register(clone);
            if (clone.activeInHierarchy) clone.ActivateTree();
            return map[original] as Object;
        }

        private static readonly Dictionary<Type, FieldInfo[]> s_fieldCache = new Dictionary<Type, FieldInfo[]>();

        internal static FieldInfo[] InstanceFields(Type type)
        {
            if (s_fieldCache.TryGetValue(type, out FieldInfo[] fields)) return fields;
            var list = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsNotSerialized) list.Add(f);
            return s_fieldCache[type] = list.ToArray();
        }

        /// <summary>
        /// Copies every instance field; references into the copied hierarchy are pointed at the copies, arrays and lists
        /// are copied, [Serializable] classes deep-copied, other objects shared. Delegates and other system collections
        /// (dictionaries, sets, queues) are not copied: the copy keeps its own, as Unity does not serialize them.
        /// </summary>
        private static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            foreach (FieldInfo field in InstanceFields(from.GetType()))
            {
                object value = field.GetValue(from);
                if (value is Delegate || (value is IEnumerable && !(value is string) && !(value is Array) && !IsList(value.GetType()) && IsSystemType(value.GetType()))) continue;
                field.SetValue(to, CopyValue(value, map));
            }
        }

        private static bool IsSystemType(Type type) => type.Namespace != null && type.Namespace.StartsWith("System");
        private static bool IsList(Type type) => type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>);

        private static object CopyValue(object value, Dictionary<object, object> map)
        {
            if (value == null || value is string || value.GetType().IsValueType || value is Delegate) return value;
            if (map.TryGetValue(value, out object mapped)) return mapped;
            if (value is Object) return value;
            Type type = value.GetType();
            if (value is Array array)
            {
                Array copy = (Array)array.Clone();
                map[value] = copy;
                if (!type.GetElementType().IsValueType)
                    for (int i = 0; i < copy.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), map), i);
                return copy;
            }
            if (IsList(type))
            {
                IList copy = (IList)Activator.CreateInstance(type);
                map[value] = copy;
                foreach (object item in (IList)value) copy.Add(CopyValue(item, map));
                return copy;
            }
            if (type.IsSerializable && !IsSystemType(type) && type.GetConstructor(Type.EmptyTypes) != null)
            {
                object copy = Activator.CreateInstance(type, true);
                map[value] = copy;
                CopyFields(value, copy, map);
                return copy;
            }
            return value;
        }

        private sealed class ReferenceComparer : IEqualityComparer<object>
        {
            internal static readonly ReferenceComparer Instance = new ReferenceComparer();
            public new bool Equals(object a, object b) => ReferenceEquals(a, b);
            public int GetHashCode(object o) => RuntimeHelpers.GetHashCode(o);
        }
    }

    /// <summary>Orders Update/LateUpdate between behaviour types (lower first).</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed partial class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }
}
