// Plain stand-in for Unity's MonoBehaviour: messages (Awake, OnEnable, Start, Update, ...) found by name via reflection.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public partial class MonoBehaviour : Behaviour
    {
        private static readonly List<MonoBehaviour> s_all = new List<MonoBehaviour>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();
        private static readonly Dictionary<Type, int> s_order = new Dictionary<Type, int>();
        [NonSerialized] internal bool m_started;

        internal static void Register(MonoBehaviour behaviour) => s_all.Add(behaviour);

        internal override void OnAwakeInternal() => SendMessageInternal("Awake");
        internal override void OnEnableInternal() => SendMessageInternal("OnEnable");
        internal override void OnDisableInternal() => SendMessageInternal("OnDisable");

        internal static MethodInfo FindMessage(Type type, string message)
        {
            if (s_messages.TryGetValue((type, message), out MethodInfo method)) return method;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && method == null; t = t.BaseType)
                method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return s_messages[(type, message)] = method;
        }

        /// <summary>Calls the named message if this behaviour's type has it; exceptions are logged as Unity does.</summary>
        internal bool SendMessageInternal(string message)
        {
            MethodInfo method = FindMessage(GetType(), message);
            if (method == null) return false;
            try
            {
                method.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
            return true;
        }

        internal static int ExecutionOrder(Type type)
        {
            if (s_order.TryGetValue(type, out int order)) return order;
            var attribute = (DefaultExecutionOrder)Attribute.GetCustomAttribute(type, typeof(DefaultExecutionOrder), true);
            return s_order[type] = attribute?.order ?? 0;
        }

        /// <summary>Live behaviours in [DefaultExecutionOrder] order, then creation order.</summary>
        internal static List<MonoBehaviour> Snapshot()
        {
            s_all.RemoveAll(b => b.m_destroyed);
            var list = new List<MonoBehaviour>(s_all);
            var index = new Dictionary<MonoBehaviour, int>();
            for (int i = 0; i < list.Count; i++) index[list[i]] = i;
            // Ties in execution order fall back to creation order here; Unity gives no fixed order
            // among behaviours with the same execution order.
            list.Sort((a, b) =>
            {
                int c = ExecutionOrder(a.GetType()).CompareTo(ExecutionOrder(b.GetType()));
                return c != 0 ? c : index[a].CompareTo(index[b]);
            });
            return list;
        }

        internal static void ClearAll() => s_all.Clear();

        internal bool Runs => !m_destroyed && m_awoken && enabled && m_gameObject.activeInHierarchy;
    }
}
