// Small replacement for Jotunn's PrefabManager: finds prefabs and announces when the game's prefabs exist.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();

        /// <summary>Raised each time the game's ZNetScene has filled its prefabs (the world starts).</summary>
        public static event Action OnVanillaPrefabsAvailable;

        private readonly Dictionary<string, GameObject> m_prefabs = new Dictionary<string, GameObject>();
        private GameObject m_holder;

        static PrefabManager()
        {
            ZNetScene.OnPrefabsReady += () => OnVanillaPrefabsAvailable?.Invoke();
        }

        /// <summary>A prefab cloned here, else the game's ZNetScene prefab, else an ObjectDB item; null if none.</summary>
        public GameObject GetPrefab(string name)
        {
            if (m_prefabs.TryGetValue(name, out GameObject prefab) && prefab != null)
                return prefab;
            GameObject found = null;
            if (ZNetScene.instance != null)
                found = ZNetScene.instance.GetPrefab(name);
            if (found == null && ObjectDB.instance != null)
                found = ObjectDB.instance.GetItemPrefab(name);
            return found;
        }

        /// <summary>Copies a prefab under a new name, kept under a holder outside the scene so the copy never wakes.</summary>
        internal GameObject CreateClonedPrefab(string name, GameObject source)
        {
            if (m_holder == null)
            {
                m_holder = new GameObject("_JotunnPrefabs");
                m_holder.MarkAsPrefabAsset();
            }
            GameObject clone = Object.Instantiate(source, m_holder.transform);
            clone.name = name;
            m_prefabs[name] = clone;
            return clone;
        }
    }
}
