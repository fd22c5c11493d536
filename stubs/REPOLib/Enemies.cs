// Small working replacement for REPOLib's enemy module: lists the game's enemy setups and spawns a
// setup's prefabs at a pose, on the host while a level runs.
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace REPOLib.Modules
{
    public static class Enemies
    {
        public static IReadOnlyList<EnemySetup> AllEnemies
        {
            get { return GameWorld.EnemySetups.AsReadOnly(); }
        }

        /// <summary>
        /// Every spawn object of the setup is instantiated at the pose, and the EnemyParent of each
        /// copy is returned. Nothing spawns outside a level or on a joined client. The stand-in game
        /// has no despawned start, so spawnDespawned changes nothing.
        /// </summary>
        public static List<EnemyParent> SpawnEnemy(EnemySetup enemySetup, Vector3 position, Quaternion rotation, bool spawnDespawned)
        {
            List<EnemyParent> spawned = new List<EnemyParent>();
            if (enemySetup == null || enemySetup.spawnObjects == null || !SemiFunc.RunIsLevel() || !SemiFunc.IsMasterClientOrSingleplayer())
                return spawned;

            foreach (PrefabRef spawnObject in enemySetup.spawnObjects)
            {
                GameObject prefab = spawnObject != null ? spawnObject.Prefab : null;
                if (prefab == null)
                    continue;
                GameObject instance = Object.Instantiate(prefab, position, rotation);
                EnemyParent parent = instance.GetComponentInChildren<EnemyParent>(true);
                if (parent != null)
                    spawned.Add(parent);
            }
            return spawned;
        }
    }
}
