// Small working replacement for REPOLib's network prefab module: keeps prefabs under their ids.
using System.Collections.Generic;
using UnityEngine;

namespace REPOLib.Modules
{
    public static class NetworkPrefabs
    {
        private static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();

        /// <summary>A later registration under the same id replaces the earlier prefab.</summary>
        public static PrefabRef RegisterNetworkPrefab(string prefabId, GameObject prefab)
        {
            if (string.IsNullOrEmpty(prefabId) || prefab == null)
                return null;
            Prefabs[prefabId] = prefab;
            return new PrefabRef { Prefab = prefab };
        }

        /// <summary>The prefab kept under the id, or null.</summary>
        public static GameObject GetNetworkPrefab(string prefabId)
        {
            GameObject prefab;
            return prefabId != null && Prefabs.TryGetValue(prefabId, out prefab) ? prefab : null;
        }
    }
}
