// Plain stand-in for Unity's GameObject and Component: hierarchy activation, components by type/name, Awake/OnEnable/OnDisable/OnDestroy.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class GameObject : Object
    {
        private static readonly List<GameObject> s_live = new List<GameObject>();
        [NonSerialized] internal readonly List<Component> m_components = new List<Component>();
        [NonSerialized] private Transform m_transform;
        [NonSerialized] private bool m_activeSelf = true;
        [NonSerialized] private bool m_registered;
        [NonSerialized] private bool m_asset;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = Array.Exists(components, t => typeof(RectTransform).IsAssignableFrom(t));
            AttachSilently(rect ? new RectTransform() : new Transform());
            Register(this);
            foreach (Type type in components)
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        private GameObject(bool rect)
        {
            AttachSilently(rect ? new RectTransform() : new Transform());
        }

        /// <summary>
        /// Any string is taken as a tag here, unlike Unity, which throws when a tag not defined in
        /// the project is set.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        /// <summary>
        /// Any int is kept here, unlike Unity, which accepts only layers 0 to 31 and logs an error
        /// otherwise.
        /// </summary>
        public int layer { get; set; }
        public Transform transform => m_transform;
        public GameObject gameObject => this;
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => !m_destroyed && m_activeSelf && (m_transform.parent is null || m_transform.parent.gameObject.activeInHierarchy);
        public bool CompareTag(string tag) => this.tag == tag;

        internal static void Register(GameObject go)
        {
            foreach (Transform t in go.transform.SelfAndDescendants())
            {
                if (t.gameObject.m_registered) continue;
                t.gameObject.m_registered = true;
                s_live.Add(t.gameObject);
            }
        }

        /// <summary>
        /// Stand-in host API: marks this object (and all below it) as a prefab asset outside the scene. It counts as active
        /// for queries but never gets messages (no Awake, OnEnable, Update, ...), is not found by Find or physics, and
        /// Instantiate of it gives a normal live object. Build a prefab under an inactive parent, mark it, then detach it.
        /// </summary>
        public void MarkAsPrefabAsset() => m_asset = true;

        public bool isPrefabAsset
        {
            get
            {
                for (Transform t = m_transform; !(t is null); t = t.m_parent) if (t.gameObject.m_asset) return true;
                return false;
            }
        }

        /// <summary>Live scene objects (prefab assets excluded).</summary>
        internal static List<GameObject> AllLive(bool includeAssets = false)
        {
            s_live.RemoveAll(go => go.m_destroyed);
            return includeAssets ? new List<GameObject>(s_live) : s_live.FindAll(go => !go.isPrefabAsset);
        }

        /// <summary>
        /// Compares the whole name only, unlike Unity, which also accepts a path like Parent/Child.
        /// </summary>
        public static GameObject Find(string name)
        {
            foreach (GameObject go in AllLive())
                if (go.activeInHierarchy && go.name == name) return go;
            return null;
        }

        public void SetActive(bool value)
        {
            // A destroyed object is ignored silently here, unlike Unity, which throws
            // MissingReferenceException when it is used.
            if (m_activeSelf == value || m_destroyed) return;
            bool was = activeInHierarchy;
            m_activeSelf = value;
            bool now = activeInHierarchy;
            if (was == now) return;
            if (now) ActivateTree(); else DeactivateTree();
        }

        /// <summary>Awake (once) and OnEnable for the components of this now active object and its active children.</summary>
        internal void ActivateTree()
        {
            foreach (Component c in m_components.ToArray())
            {
                if (!activeInHierarchy) return;
                if (!c.m_destroyed) c.Activate();
            }
            foreach (Transform child in m_transform.Children())
                if (child.gameObject.m_activeSelf && activeInHierarchy) child.gameObject.ActivateTree();
        }

        internal void DeactivateTree()
        {
            foreach (Component c in m_components.ToArray())
                if (!c.m_destroyed) c.Deactivate();
            foreach (Transform child in m_transform.Children())
                if (child.gameObject.m_activeSelf) child.gameObject.DeactivateTree();
        }

        internal void DestroyGameObject()
        {
            if (m_destroyed) return;
            if (activeInHierarchy) DeactivateTree();
            Transform parent = m_transform.parent;
            DestroyTree();
            if (parent != null && !parent.m_destroyed)
            {
                parent.m_children.Remove(m_transform);
                m_transform.m_parent = null;
                parent.gameObject.SendToBehaviours("OnTransformChildrenChanged");
            }
        }

        private void DestroyTree()
        {
            foreach (Transform child in m_transform.Children()) child.gameObject.DestroyTree();
            foreach (Component c in m_components.ToArray())
            {
                if (c.m_awoken && c is MonoBehaviour mb) mb.SendMessageInternal("OnDestroy");
                c.m_destroyed = true;
            }
            m_destroyed = true;
        }

        internal void SendToBehaviours(string message)
        {
            foreach (Component c in m_components.ToArray())
                if (!c.m_destroyed && c.m_awoken && c is MonoBehaviour mb) mb.SendMessageInternal(message);
        }

        // ---------------------------------------------------------------- components

        internal void AttachSilently(Component c)
        {
            c.m_gameObject = this;
            if (c is Transform t)
            {
                if (m_transform != null)
                {
                    int index = m_components.IndexOf(m_transform);
                    m_components[index] = t;
                    t.CopyFrom(m_transform);
                }
                else m_components.Insert(0, t);
                m_transform = t;
            }
            else m_components.Add(c);
            if (c is MonoBehaviour mb) MonoBehaviour.Register(mb);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type == typeof(RectTransform) && !(m_transform is RectTransform)) AttachSilently(new RectTransform());
                return m_transform;
            }
            // RequireComponent and DisallowMultipleComponent are not honoured here, unlike Unity,
            // which adds required components and refuses a second instance of a disallowed type.
            var c = (Component)Activator.CreateInstance(type, true);
            AttachSilently(c);
            if (activeInHierarchy) c.Activate();
            return c;
        }

        internal GameObject CloneHierarchy(Dictionary<object, object> map)
        {
            var clone = new GameObject(m_transform is RectTransform) { name = name, tag = tag, layer = layer };
            clone.m_activeSelf = m_activeSelf;
            map[this] = clone;
            map[m_transform] = clone.m_transform;
            foreach (Component c in m_components)
            {
                if (c is Transform || c.m_destroyed) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                clone.AttachSilently(copy);
                map[c] = copy;
            }
            foreach (Transform child in m_transform.Children())
                child.gameObject.CloneHierarchy(map).transform.AttachSilently(clone.m_transform, false);
            return clone;
        }

        private static bool Matches(Component c, Type type) => !c.m_destroyed && type.IsInstanceOfType(c);
        private static bool Matches(Component c, string typeName) => !c.m_destroyed && (c.GetType().Name == typeName || c.GetType().FullName == typeName);

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_components) if (Matches(c, type)) return c;
            return null;
        }

        public Component GetComponent(string type)
        {
            foreach (Component c in m_components) if (Matches(c, type)) return c;
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>() => Collect<T>(typeof(T), false, false).ToArray();
        public Component[] GetComponents(Type type) => Collect<Component>(type, false, false).ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(Collect<T>(typeof(T), false, false)); }

        public T GetComponentInChildren<T>(bool includeInactive = false) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);

        public Component GetComponentInChildren(Type type, bool includeInactive = false)
        {
            foreach (Component c in Collect<Component>(type, true, includeInactive)) return c;
            return null;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Collect<T>(typeof(T), true, includeInactive).ToArray();
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => Collect<Component>(type, true, includeInactive).ToArray();
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(Collect<T>(typeof(T), true, includeInactive)); }

        public T GetComponentInParent<T>(bool includeInactive = false) => (T)(object)GetComponentInParent(typeof(T), includeInactive);

        public Component GetComponentInParent(Type type, bool includeInactive = false)
        {
            for (Transform t = m_transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                Component c = t.gameObject.GetComponent(type);
                if (c != null) return c;
            }
            return null;
        }

        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var result = new List<T>();
            for (Transform t = m_transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) result.AddRange(t.gameObject.Collect<T>(typeof(T), false, true));
            return result.ToArray();
        }

        private List<T> Collect<T>(Type type, bool children, bool includeInactive)
        {
            var result = new List<T>();
            if (children && !includeInactive && !activeInHierarchy) return result;
            foreach (Component c in m_components) if (Matches(c, type)) result.Add((T)(object)c);
            if (children)
                foreach (Transform child in m_transform.Children())
                    if (includeInactive || child.gameObject.m_activeSelf) result.AddRange(child.gameObject.Collect<T>(type, true, includeInactive));
            return result;
        }
    }

    public partial class Component : Object
    {
        [NonSerialized] internal GameObject m_gameObject;
        [NonSerialized] internal bool m_awoken;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.transform;
        public override string name { get => m_gameObject?.name ?? ""; set { if (m_gameObject != null) m_gameObject.name = value; } }
        public string tag { get => m_gameObject.tag; set => m_gameObject.tag = value; }
        public bool CompareTag(string tag) => m_gameObject.tag == tag;

        /// <summary>Called when its GameObject is (first) active: Awake once, then OnEnable.</summary>
        internal void Activate()
        {
            if (m_gameObject.isPrefabAsset) return;
            if (!m_awoken)
            {
                m_awoken = true;
                OnAwakeInternal();
            }
            if (!m_destroyed && m_gameObject.activeInHierarchy) OnActivatedInternal();
        }

        internal virtual void OnAwakeInternal() { }
        internal virtual void OnActivatedInternal() { }
        internal virtual void Deactivate() { }

        internal void DestroyComponent()
        {
            Deactivate();
            if (m_awoken && this is MonoBehaviour mb) mb.SendMessageInternal("OnDestroy");
            m_destroyed = true;
            m_gameObject?.m_components.Remove(this);
        }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_gameObject.GetComponent(type);
        public Component GetComponent(string type) => m_gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => m_gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => m_gameObject.GetComponents(results);
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => m_gameObject.GetComponentsInChildren(includeInactive, results);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => m_gameObject.GetComponentsInChildren(type, includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => m_gameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => m_gameObject.GetComponentsInParent<T>(includeInactive);
    }

    public partial class Behaviour : Component
    {
        [NonSerialized] internal bool m_enableSent;
        private bool m_enabled = true;

        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (m_destroyed || !m_awoken || !m_gameObject.activeInHierarchy) return;
                if (value) OnActivatedInternal(); else Deactivate();
            }
        }

        public bool isActiveAndEnabled => m_enabled && m_gameObject != null && m_gameObject.activeInHierarchy;

        internal override void OnActivatedInternal()
        {
            if (!m_enabled || m_enableSent) return;
            m_enableSent = true;
            OnEnableInternal();
        }

        internal override void Deactivate()
        {
            if (!m_enableSent) return;
            m_enableSent = false;
            OnDisableInternal();
        }

        internal virtual void OnEnableInternal() { }
        internal virtual void OnDisableInternal() { }
    }
}
