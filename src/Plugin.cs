/*
 * Builds a separate network prefab and enemy setup copied from the game's Runner enemy through
 * REPOLib, then spawns that copy once per detected gameplay level and on a configurable key press.
 * Update drives everything: it retries the build every 1.5 seconds until it succeeds, handles the
 * key each frame, and polls the level state once a second. The build also installs Harmony patches
 * on Runner methods once each. Those patches act through components or object names added during
 * the clone's visual setup. Visual setup replaces the copied Runner's renderers with a model
 * loaded from files beside the plugin, sizes and aligns it, and adds a trigger hitbox and a
 * marker. Game types are reached by name through reflection, so a missing member makes a step
 * return early or log instead of failing to compile.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace FanRunnerTestClone
{
    /// <summary>
    /// With a hard dependency, BepInEx does not load this plugin at all unless REPOLib is present,
    /// so the code below can expect REPOLib's assembly to be loaded eventually.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("REPOLib", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        private const string PluginGuid = "fenbeza.REPO.RunnerTestClone";
        private const string PluginName = "Runner Test Clone";
        private const string PluginVersion = "0.4.0";
        /// <summary>
        /// Only the prefab name and the holder name use this constant. The network ID string passed
        /// to RegisterNetworkPrefab and the damage proxy name are separate literals, so a rename
        /// has to keep those in line by hand.
        /// </summary>
        private const string ClonePrefabName = "Fan_RunnerTestClone";
        private const string CloneSetupName = "Enemy - Runner Test Clone";
        private const string CloneDisplayName = "RUNNER TEST CLONE";
        /// <summary>
        /// NonPublic is included because most game members are reached by name, and many of them
        /// are private.
        /// </summary>
        private const BindingFlags InstanceFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        private const BindingFlags StaticFlags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        private ConfigEntry<KeyCode> _spawnKey;
        /// <summary>
        /// Holds the instantiated copy of the Runner's setup object. It is typed as object because
        /// its type is only known through reflection. Spawning needs it, _spawnEnemyMethod and
        /// _registered all to be set.
        /// </summary>
        private object _cloneSetup;
        private MethodInfo _spawnEnemyMethod;
        /// <summary>
        /// The holder stays inactive and survives scene loads. The copied prefab under it stays
        /// inactive in the hierarchy, so it acts as a dormant template rather than a live enemy.
        /// </summary>
        private GameObject _prefabHolder;
        private bool _registered;
        /// <summary>
        /// All timers below compare against Time.unscaledTime, so pausing or changing the time
        /// scale does not stall retries or delays.
        /// </summary>
        private float _nextRegistrationAttempt;
        private float _nextSpawnAllowed;
        private float _nextAutoSpawnPoll;
        private float _autoSpawnNotBefore;
        /// <summary>
        /// Level tracking state: whether the last poll saw gameplay, whether this level already got
        /// its automatic spawn, and the token that identifies the current level.
        /// </summary>
        private bool _wasInLevel;
        private bool _autoSpawnedThisLevel;
        private string _activeLevelToken = string.Empty;
        private Harmony _harmony;
        /// <summary>
        /// Each flag is set before its patch attempt, so a patch is tried at most once even when
        /// installing it fails.
        /// </summary>
        private bool _movementPatchAttempted;
        private bool _visionPatchAttempted;
        private bool _attackSlashPatchAttempted;
        private bool _runnerDeathPatchAttempted;
        private ConfigEntry<float> _modelYawCorrection;

        /// <summary>
        /// The original Runner spawn pool is untouched. A separate clone setup is spawned once per
        /// detected gameplay level, and the manual F7 spawn remains available.
        /// </summary>
        private void Awake()
        {
            _spawnKey = Config.Bind("Controls", "SpawnKey", KeyCode.F7, "Key that manually spawns an additional Runner test clone in front of the host player.");
            // Any saved F6 value is rewritten to F7 on load, so F6 cannot be kept as the spawn
            // key.
            if (_spawnKey.Value == KeyCode.F6)
            {
                _spawnKey.Value = KeyCode.F7;
                Logger.LogInfo("Migrated SpawnKey from F6 to F7.");
            }
            _modelYawCorrection = Config.Bind("Model", "YawCorrection", 180f, "Yaw correction for the Minecraft model. 180 degrees matches the verified forward-facing orientation from the working build.");
            // DeltaAngle treats 0 and 360 alike, so a saved value within 0.01 degrees of either is
            // rewritten to 180. Other angles are kept.
            if (Mathf.Abs(Mathf.DeltaAngle(_modelYawCorrection.Value, 0f)) < 0.01f)
            {
                _modelYawCorrection.Value = 180f;
                Logger.LogInfo("Migrated YawCorrection from 0 to the verified 180-degree orientation.");
            }
            // Only the Harmony instance is created here. The patches are installed later, from
            // TryBuildClone, once the Runner type has been found.
            _harmony = new Harmony("fenbeza.REPO.RunnerTestClone.movementfix");
            Logger.LogInfo("Loaded v" + PluginVersion + ". Keeps the original Runner spawn pool intact; adds one guaranteed clone spawn per level, F7 manual spawn, and clone-only movement collision guarding.");
        }

        private void Update()
        {
            // The build is retried every 1.5 seconds until it sets _registered. This covers both
            // cases: REPOLib's enemy list not being filled yet, and a build that failed and was
            // cleaned up.
            if (!_registered && Time.unscaledTime >= _nextRegistrationAttempt)
            {
                _nextRegistrationAttempt = Time.unscaledTime + 1.5f;
                TryBuildClone();
            }

            // Key presses are checked every frame. SpawnClone applies its own 0.75 second
            // cooldown.
            if (Input.GetKeyDown(_spawnKey.Value))
                SpawnClone();

            // The level check runs at most once per second. This limits the reflection lookups and
            // the player search it performs.
            if (Time.unscaledTime >= _nextAutoSpawnPoll)
            {
                _nextAutoSpawnPoll = Time.unscaledTime + 1f;
                UpdateAutomaticLevelSpawn();
            }
        }

        private void UpdateAutomaticLevelSpawn()
        {
            // Any exception pushes the next automatic spawn back by 5 seconds. Level detection
            // itself keeps running on the next poll.
            try { UpdateAutomaticLevelSpawnInternal(); }
            catch (Exception exception) { _autoSpawnNotBefore = Time.unscaledTime + 5f; Logger.LogWarning("Automatic clone spawn check failed safely and will retry: " + Unwrap(exception)); }
        }

        /// <summary>
        /// A small state machine. Leaving gameplay clears the tracking. Entering gameplay, or
        /// seeing a new level token, arms a delayed spawn and returns. Later polls spawn once the
        /// delay has passed. For example, a level detected at t=10 sets the earliest spawn to t=16,
        /// and the poll at or after 16 spawns the clone.
        /// </summary>
        private void UpdateAutomaticLevelSpawnInternal()
        {
            if (!_registered || _cloneSetup == null || _spawnEnemyMethod == null)
                return;
            // Clients return here without updating the level tracking, so only the host or a
            // single player ever arms or performs the automatic spawn.
            if (!IsHostOrSinglePlayer())
                return;

            Component player = GetLocalPlayerAvatar();
            if (!IsLevelGameplayReady(player))
            {
                if (_wasInLevel)
                    Logger.LogInfo("Level ended or unloaded; automatic clone spawn will be re-armed for the next level.");
                _wasInLevel = false;
                _autoSpawnedThisLevel = false;
                _activeLevelToken = string.Empty;
                return;
            }

            string levelToken = GetCurrentLevelToken();
            // A token change while still in gameplay re-arms the spawn, just like entering a level
            // from outside.
            if (!_wasInLevel || !string.Equals(levelToken, _activeLevelToken, StringComparison.Ordinal))
            {
                _wasInLevel = true;
                _activeLevelToken = levelToken;
                _autoSpawnedThisLevel = false;
                // The 6 second delay gives the level time to finish its own setup before the clone
                // is spawned.
                _autoSpawnNotBefore = Time.unscaledTime + 6f;
                Logger.LogInfo("Gameplay level detected (" + levelToken + "). A separate Runner Test Clone will spawn automatically after level setup.");
                return;
            }

            // Once _autoSpawnedThisLevel is set, no further automatic spawn happens until the
            // level ends or its token changes.
            if (_autoSpawnedThisLevel || Time.unscaledTime < _autoSpawnNotBefore)
                return;

            Vector3 spawnPosition;
            Quaternion spawnRotation;
            if (!TryFindAutomaticSpawnPoint(player, out spawnPosition, out spawnRotation))
            {
                // TryFindAutomaticSpawnPoint returns false only for a null player; every other
                // path returns true.
                _autoSpawnNotBefore = Time.unscaledTime + 3f;
                Logger.LogWarning("Automatic clone spawn point is not ready yet; retrying after the level navigation is available.");
                return;
            }

            if (SpawnRegisteredClone(spawnPosition, spawnRotation, "automatic level spawn"))
            {
                _autoSpawnedThisLevel = true;
                Logger.LogInfo("Guaranteed clone spawn completed for level " + levelToken + ". The vanilla Runner setup and its original spawn chance were not modified.");
            }
            else
            {
                // A failed spawn on the same level is retried 5 seconds later. It does not wait
                // for the next level.
                _autoSpawnNotBefore = Time.unscaledTime + 5f;
                Logger.LogWarning("Automatic clone spawn failed; it will retry on this level.");
            }
        }

        private static bool IsLevelGameplayReady(Component player)
        {
            // An inactive or missing player means no gameplay, and the caller then clears its
            // level tracking.
            if (player == null || !player.gameObject.activeInHierarchy)
                return false;

            Type semi = FindLoadedType("SemiFunc");
            if (semi != null)
            {
                // Only the parameterless RunIsLevel overload is accepted. Its bool result is final
                // whenever it can be obtained.
                MethodInfo runIsLevel = semi.GetMethod("RunIsLevel", StaticFlags, null, Type.EmptyTypes, null);
                if (runIsLevel != null)
                {
                    try
                    {
                        object result = runIsLevel.Invoke(null, null);
                        if (result is bool)
                            return (bool)result;
                    }
                    catch
                    {
                        // Fall through to the conservative scene/player check.
                    }
                }
            }

            // This fallback is reached only when SemiFunc or RunIsLevel is absent, the call
            // throws, or it returns a non-bool. It then requires a GameDirector instance and a
            // valid scene for the player.
            Type director = FindLoadedType("GameDirector");
            object directorInstance = director != null ? GetStaticMember(director, "instance") : null;
            return directorInstance != null && player.gameObject.scene.IsValid();
        }

        /// <summary>
        /// Builds a string that changes from one level to the next. For example, a scene with
        /// handle 42 named Arena, plus a RunManager field level=3, gives "42:Arena|level=3".
        /// Without RunManager, only the scene part is returned.
        /// </summary>
        private static string GetCurrentLevelToken()
        {
            var scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene();
            string scenePart = scene.IsValid() ? scene.handle + ":" + scene.name : "unknown-scene";
            Type runManager = FindLoadedType("RunManager");
            object instance = runManager != null ? GetStaticMember(runManager, "instance") : null;
            // The candidate names are tried in order. The first one holding a primitive, string or
            // enum value is appended, and object-valued members are skipped.
            string[] levelMembers = { "level", "currentLevel", "levelNumber", "Level", "CurrentLevel" };
            for (int i = 0; i < levelMembers.Length; i++)
            {
                object value = GetMemberValue(instance, levelMembers[i]);
                if (value != null)
                {
                    Type valueType = value.GetType();
                    if (valueType.IsPrimitive || value is string || valueType.IsEnum)
                    {
                        scenePart += "|" + levelMembers[i] + "=" + value;
                        break;
                    }
                }
            }
            return scenePart;
        }

        /// <summary>
        /// Tries eight points around the player: four at 14 units along and across the flattened
        /// facing, then four diagonals at 17 units. Each is snapped to the nav mesh, or else to
        /// ground below, and must be free of overlaps. For a player facing +Z, side is +X, the
        /// first candidate is (0,0,14) from the player, and the first diagonal is about
        /// (12.02,0,12.02).
        /// </summary>
        private static bool TryFindAutomaticSpawnPoint(Component player, out Vector3 position, out Quaternion rotation)
        {
            position = Vector3.zero;
            rotation = Quaternion.identity;
            if (player == null)
                return false;

            Transform playerTransform = player.transform;
            Vector3 forward = playerTransform.forward;
            forward.y = 0f;
            // When the player looks almost straight up or down, the flattened forward is near
            // zero, so world +Z is used instead.
            if (forward.sqrMagnitude < 0.001f)
                forward = Vector3.forward;
            forward.Normalize();

            Vector3 side = Vector3.Cross(Vector3.up, forward).normalized;
            Vector3[] offsets =
            {
                forward * 14f, side * 14f, -forward * 14f, -side * 14f,
                (forward + side).normalized * 17f, (forward - side).normalized * 17f,
                (-forward + side).normalized * 17f, (-forward - side).normalized * 17f
            };

            for (int i = 0; i < offsets.Length; i++)
            {
                Vector3 candidate = playerTransform.position + offsets[i];
                Vector3 sampled;
                bool found = TrySampleNavMesh(candidate, out sampled);
                if (!found)
                    found = TryRaycastGround(candidate, out sampled);
                if (!found)
                    continue;

                // Skip candidates blocked by nearby geometry.
                if (Physics.CheckCapsule(sampled + Vector3.up * 0.32f, sampled + Vector3.up * 1.48f, 0.28f, ~0, QueryTriggerInteraction.Ignore))
                    continue;

                position = sampled + Vector3.up * 0.12f;
                // Looking along the negated offset turns the clone to face back toward the
                // player's position.
                rotation = Quaternion.LookRotation(-offsets[i].normalized, Vector3.up);
                return true;
            }

            // Last-resort fallback spawns the clone in the player's forward direction.
            position = playerTransform.position + forward * 14f + Vector3.up * 0.2f;
            // The fallback position is used as it is, without nav mesh sampling, a ground raycast
            // or an overlap check.
            rotation = Quaternion.LookRotation(-forward, Vector3.up);
            return true;
        }

        private static bool TrySampleNavMesh(Vector3 candidate, out Vector3 position)
        {
            position = Vector3.zero;
            // Both NavMesh types are found by name in the loaded assemblies. If either is not
            // loaded, the caller falls back to the ground raycast.
            Type navMesh = FindLoadedType("UnityEngine.AI.NavMesh");
            Type hitType = FindLoadedType("UnityEngine.AI.NavMeshHit");
            if (navMesh == null || hitType == null)
                return false;

            MethodInfo sample = null;
            MethodInfo[] methods = navMesh.GetMethods(StaticFlags);
            for (int i = 0; i < methods.Length; i++)
            {
                if (!string.Equals(methods[i].Name, "SamplePosition", StringComparison.Ordinal))
                    continue;
                ParameterInfo[] parameters = methods[i].GetParameters();
                // Selects the overload SamplePosition(Vector3, out NavMeshHit, float, int) by its
                // exact parameter types.
                if (parameters.Length == 4 && parameters[0].ParameterType == typeof(Vector3) && parameters[1].ParameterType.IsByRef && parameters[1].ParameterType.GetElementType() == hitType && parameters[2].ParameterType == typeof(float) && parameters[3].ParameterType == typeof(int))
                {
                    sample = methods[i];
                    break;
                }
            }
            if (sample == null)
                return false;

            try
            {
                // Search radius 6 and area mask -1, which covers all areas. Because the hit is an
                // out parameter, reflection writes it back into arguments[1], which is read after
                // the call.
                object[] arguments = { candidate, Activator.CreateInstance(hitType), 6f, -1 };
                object result = sample.Invoke(null, arguments);
                if (!(result is bool) || !(bool)result)
                    return false;
                object hit = GetMemberValue(arguments[1], "position");
                if (!(hit is Vector3))
                    return false;
                position = (Vector3)hit;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Casts down from 8 units above the candidate over 18 units, so it reaches ground from 8
        /// above to 10 below. Hits whose normal has y below 0.55 are rejected, which means surfaces
        /// steeper than about 56.6 degrees.
        /// </summary>
        private static bool TryRaycastGround(Vector3 candidate, out Vector3 position)
        {
            position = Vector3.zero;
            RaycastHit hit;
            if (!Physics.Raycast(candidate + Vector3.up * 8f, Vector3.down, out hit, 18f, ~0, QueryTriggerInteraction.Ignore))
                return false;
            if (hit.normal.y < 0.55f)
                return false;
            position = hit.point;
            return true;
        }

        /// <summary>
        /// Takes these steps in order: find REPOLib's Enemies and NetworkPrefabs modules and the
        /// game types; install the patches; find the first registered setup whose spawn objects
        /// include a prefab containing EnemyRunner; copy that prefab under the holder and configure
        /// it; register it as a network prefab; then copy the setup with a spawn list holding only
        /// the new prefab reference. Early returns leave nothing built, and the next Update
        /// retries. Exceptions clean up and also retry.
        /// </summary>
        private void TryBuildClone()
        {
            try
            {
                Assembly repolib = FindAssembly("REPOLib");
                if (repolib == null)
                    return;

                Type enemies = repolib.GetType("REPOLib.Modules.Enemies", false);
                Type networkPrefabs = repolib.GetType("REPOLib.Modules.NetworkPrefabs", false);
                Type runnerType = FindLoadedType("EnemyRunner");
                Type enemyParentType = FindLoadedType("EnemyParent");
                if (enemies == null || networkPrefabs == null || runnerType == null || enemyParentType == null)
                    return;

                // Patches are installed before the setup search. Their flags limit them to the
                // first pass that reaches this point, whether or not a Runner setup is found.
                TryPatchRunnerOverMovement(runnerType);
                TryPatchRunnerOnVision(runnerType);
                TryPatchRunnerAttackSlash();
                TryPatchRunnerDeath(runnerType);

                PropertyInfo allEnemiesProperty = enemies.GetProperty("AllEnemies", StaticFlags);
                IEnumerable allEnemies = allEnemiesProperty == null ? null : allEnemiesProperty.GetValue(null, null) as IEnumerable;
                if (allEnemies == null)
                    return;

                object runnerSetup = null;
                GameObject runnerPrefab = null;
                // The first setup and prefab that match win, and the loop breaks out of both
                // levels.
                foreach (object candidate in allEnemies)
                {
                    if (candidate == null)
                        continue;
                    FieldInfo spawnObjectsField = candidate.GetType().GetField("spawnObjects", InstanceFlags);
                    IEnumerable spawnObjects = spawnObjectsField == null ? null : spawnObjectsField.GetValue(candidate) as IEnumerable;
                    if (spawnObjects == null)
                        continue;
                    foreach (object spawnObject in spawnObjects)
                    {
                        if (spawnObject == null)
                            continue;
                        PropertyInfo prefabProperty = spawnObject.GetType().GetProperty("Prefab", InstanceFlags);
                        GameObject possiblePrefab = prefabProperty == null ? null : prefabProperty.GetValue(spawnObject, null) as GameObject;
                        // The search includes inactive children, so a Runner component on a
                        // disabled child still counts.
                        if (possiblePrefab == null || possiblePrefab.GetComponentInChildren(runnerType, true) == null)
                            continue;
                        runnerSetup = candidate;
                        runnerPrefab = possiblePrefab;
                        break;
                    }
                    if (runnerPrefab != null)
                        break;
                }

                if (runnerSetup == null || runnerPrefab == null)
                    return;

                // The field is looked up on the setup's own runtime type so the copy's list can be
                // replaced through it.
                FieldInfo spawnObjectsFieldForSetup = runnerSetup.GetType().GetField("spawnObjects", InstanceFlags);
                if (spawnObjectsFieldForSetup == null)
                    throw new MissingFieldException(runnerSetup.GetType().FullName, "spawnObjects");

                _prefabHolder = new GameObject(ClonePrefabName + "_PrefabHolder");
                _prefabHolder.SetActive(false);
                Object.DontDestroyOnLoad(_prefabHolder);

                // The copy is instantiated under the inactive holder, so its components do not
                // start up here. Renaming and positioning only touch this template.
                GameObject clone = Object.Instantiate(runnerPrefab, _prefabHolder.transform);
                clone.name = ClonePrefabName;
                clone.transform.localPosition = Vector3.zero;
                clone.transform.localRotation = Quaternion.identity;
                // Only the copy's own active flag is set. It stays inactive in the hierarchy while
                // under the holder, but instances spawned from it start out active.
                clone.SetActive(true);

                Component parent = clone.GetComponentInChildren(enemyParentType, true);
                if (parent == null)
                    throw new InvalidOperationException("The Runner prefab has no EnemyParent component.");
                // The display name is written through a field, or through a writable property if
                // no field exists, and the localized name is cleared.
                SetMember(parent, "enemyName", CloneDisplayName);
                SetMember(parent, "enemyNameLocalized", null);

                Component runner = clone.GetComponentInChildren(runnerType, true);
                if (runner == null)
                    throw new InvalidOperationException("The cloned prefab has no EnemyRunner component.");

                // Visuals are attached to the template before registration, so every instance
                // spawned from the registered prefab carries them.
                ConfigureCloneVisuals(clone, runner.transform);

                MethodInfo register = networkPrefabs.GetMethod("RegisterNetworkPrefab", StaticFlags, null, new Type[] { typeof(string), typeof(GameObject) }, null);
                if (register == null)
                    throw new MissingMethodException(networkPrefabs.FullName, "RegisterNetworkPrefab(string, GameObject)");
                // The returned prefab reference is what goes into the copied setup's spawn list.
                // The string is the network ID that spawned instances are known by.
                object prefabRef = register.Invoke(null, new object[] { "Enemies/Fan_RunnerTestClone", clone });
                if (prefabRef == null)
                    throw new InvalidOperationException("REPOLib did not return a PrefabRef for the clone.");

                // The setup must be a UnityEngine.Object, otherwise the cast throws and the catch
                // below cleans up. Only the copy is changed, and the original setup and its spawn
                // chance are left as they were.
                Object cloneSetupObject = Object.Instantiate((Object)runnerSetup);
                cloneSetupObject.name = CloneSetupName;
                // A fresh instance of the field's own list type gives the copy a one-element list.
                // The original setup's list is never altered.
                object newList = Activator.CreateInstance(spawnObjectsFieldForSetup.FieldType);
                IList list = newList as IList;
                if (list == null)
                    throw new InvalidOperationException("EnemySetup.spawnObjects is not an IList.");
                list.Add(prefabRef);
                spawnObjectsFieldForSetup.SetValue(cloneSetupObject, newList);

                _cloneSetup = cloneSetupObject;
                // Matched against the original setup's runtime type, so the copied setup is
                // accepted by the same signature.
                _spawnEnemyMethod = FindSpawnEnemyMethod(enemies, runnerSetup.GetType());
                if (_spawnEnemyMethod == null)
                    throw new MissingMethodException(enemies.FullName, "SpawnEnemy(EnemySetup, Vector3, Quaternion, bool)");
                // Set only after every piece exists, so a partial build is never treated as ready.
                _registered = true;
                Logger.LogInfo("Runner clone prepared: original prefab was cloned; separate network ID is Enemies/Fan_RunnerTestClone.");
            }
            catch (Exception exception)
            {
                Logger.LogError("Could not prepare Runner clone: " + Unwrap(exception));
                // Cleanup leaves _registered false, so Update retries the build 1.5 seconds later.
                // The patches are not installed again.
                CleanupFailedBuild();
            }
        }

        private void SpawnClone()
        {
            // The cooldown starts before any check, so even a refused press blocks another attempt
            // for 0.75 seconds.
            if (Time.unscaledTime < _nextSpawnAllowed) return;
            _nextSpawnAllowed = Time.unscaledTime + 0.75f;

            if (!IsHostOrSinglePlayer())
            {
                Logger.LogWarning("Only the host can spawn the Runner test clone. Ask the host to press F7.");
                return;
            }
            if (!_registered || _cloneSetup == null || _spawnEnemyMethod == null)
            {
                Logger.LogWarning("Runner clone is not ready yet. Wait until the level finishes loading, then press F7 again.");
                return;
            }

            Component localPlayer = GetLocalPlayerAvatar();
            if (localPlayer == null)
            {
                Logger.LogWarning("Could not find PlayerAvatar. Start a run before pressing F7.");
                return;
            }

            try
            {
                Transform playerTransform = localPlayer.transform;
                Vector3 forward = playerTransform.forward;
                forward.y = 0f;
                if (forward.sqrMagnitude < 0.001f) forward = Vector3.forward;
                forward.Normalize();

                // Places the clone 3 units ahead of the player and 0.15 up, facing the same way
                // the player faces. For example, a player at the origin facing +X gives (3, 0.15,
                // 0).
                Vector3 spawnPosition = playerTransform.position + forward * 3f + Vector3.up * 0.15f;
                Quaternion spawnRotation = Quaternion.LookRotation(forward, Vector3.up);
                // A false result means SpawnEnemy returned nothing. Exceptions from the reflected
                // call land in the catch below instead.
                if (!SpawnRegisteredClone(spawnPosition, spawnRotation, "manual F7"))
                {
                    Logger.LogError("REPOLib SpawnEnemy returned no spawned EnemyParent. Check that a level is active and this client is host.");
                    ShowMissionText("RUNNER CLONE SPAWN FAILED - CHECK LOG", Color.red);
                }
            }
            catch (Exception exception)
            {
                Logger.LogError("Runner clone spawn failed: " + Unwrap(exception));
                ShowMissionText("RUNNER CLONE SPAWN FAILED", Color.red);
            }
        }

        /// <summary>
        /// Invokes SpawnEnemy(setup, position, rotation, false) and treats the result as a
        /// collection. An empty or null result counts as failure. Exceptions from Invoke are not
        /// caught here. They reach the caller's catch, or the automatic path's wrapper.
        /// </summary>
        private bool SpawnRegisteredClone(Vector3 position, Quaternion rotation, string source)
        {
            if (_cloneSetup == null || _spawnEnemyMethod == null)
                return false;
            object spawned = _spawnEnemyMethod.Invoke(null, new object[] { _cloneSetup, position, rotation, false });
            if (GetCollectionCount(spawned) <= 0)
                return false;

            // Existing players are added to the new clone's vision after the spawn succeeds,
            // before success is reported.
            RegisterExistingPlayersWithSpawnedClone(spawned);
            Logger.LogInfo("SUCCESS: spawned " + CloneDisplayName + " via " + source + ". Its separate network prefab/setup leaves the vanilla Runner spawn list untouched.");
            ShowMissionText(CloneDisplayName + " SPAWNED", new Color(0.35f, 1f, 0.35f));
            return true;
        }

        /// <summary>
        /// Returns the first static SpawnEnemy with exactly the parameters (setup type, Vector3,
        /// Quaternion, bool), or null.
        /// </summary>
        private static MethodInfo FindSpawnEnemyMethod(Type enemiesType, Type setupType)
        {
            MethodInfo[] methods = enemiesType.GetMethods(StaticFlags);
            for (int i = 0; i < methods.Length; i++)
            {
                if (methods[i].Name != "SpawnEnemy") continue;
                ParameterInfo[] parameters = methods[i].GetParameters();
                if (parameters.Length == 4 && parameters[0].ParameterType == setupType && parameters[1].ParameterType == typeof(Vector3) && parameters[2].ParameterType == typeof(Quaternion) && parameters[3].ParameterType == typeof(bool))
                    return methods[i];
            }
            return null;
        }

        /// <summary>
        /// Measures the original body first, then tries the baked animated model, then the static
        /// OBJ model, and otherwise recolours the original renderers. A loaded model is scaled to
        /// the original body height, moved under the Runner transform and aligned to the original
        /// footprint. It also gets a trigger hitbox, and the original renderers are hidden. A green
        /// marker sphere is added in every case.
        /// </summary>
        private void ConfigureCloneVisuals(GameObject clone, Transform visualFollowTransform)
        {
            if (visualFollowTransform == null)
                visualFollowTransform = clone.transform;

            // Collected before any model is attached, so this array holds only the Runner's own
            // renderers, including inactive ones.
            Renderer[] originalRenderers = clone.GetComponentsInChildren<Renderer>(true);
            Bounds originalBounds;
            bool foundOriginalBounds = TryGetBodyRendererBounds(originalRenderers, out originalBounds);

            // The asset files are expected in an assets folder beside the plugin assembly. A null
            // directory becomes an empty string so Path.Combine does not throw.
            string executingDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty;
            string assetDirectory = Path.Combine(executingDirectory, "assets");
            string objPath = Path.Combine(assetDirectory, "runner_test_clone.obj");
            string animationCachePath = Path.Combine(assetDirectory, "runner_animations.bin");
            string skinPath = Path.Combine(assetDirectory, "skin.png");
            string swordTexturePath = Path.Combine(assetDirectory, "sword.png");
            GameObject modelObject = null;
            try
            {
                modelObject = BakedMeshAnimationPlayer.Load(animationCachePath, objPath, skinPath, swordTexturePath, message => Logger.LogWarning(message));
                if (modelObject != null)
                {
                    var animationPlayer = modelObject.GetComponent<BakedMeshAnimationPlayer>();
                    Type runnerType = FindLoadedType("EnemyRunner");
                    Component runnerComponent = runnerType != null ? visualFollowTransform.GetComponent(runnerType) : null;
                    // The component passed here is the EnemyRunner on the follow transform, or
                    // null when that type or component is missing.
                    animationPlayer.BindRunner(runnerComponent);
                    Logger.LogInfo("Loaded baked MC_Walk, MC_Run and MC_Attack animation cache. Locomotion follows Runner states; the slash event starts MC_Attack.");
                }
            }
            catch (Exception exception)
            {
                // A model created before the exception is destroyed so the static fallback does
                // not leave two models behind.
                if (modelObject != null)
                    Destroy(modelObject);
                modelObject = null;
                Logger.LogError("Baked Minecraft animation cache could not be loaded; trying the static OBJ fallback. " + exception);
            }
            if (modelObject == null)
            {
                try
                {
                    modelObject = RuntimeObjModel.Load(objPath, skinPath, swordTexturePath, message => Logger.LogWarning(message));
                }
                catch (Exception exception)
                {
                    Logger.LogError("Custom Minecraft model could not be loaded; keeping the red Runner fallback. " + exception);
                }
            }

            Bounds visualSizeBounds = foundOriginalBounds ? originalBounds : new Bounds(clone.transform.position, Vector3.up * 2f);
            bool visualAligned = foundOriginalBounds;
            if (modelObject != null)
            {
                // Each component is added only when absent, so calling this twice on the same
                // model does not stack duplicates.
                if (modelObject.GetComponent<CloneVisualLifetime>() == null)
                    modelObject.AddComponent<CloneVisualLifetime>();

                // Attach under the clone root first so the model's bounds can be measured and scaled.
                modelObject.transform.SetParent(clone.transform, false);
                modelObject.transform.localPosition = Vector3.zero;
                // The configured yaw rotates the model about Y relative to the clone root. The
                // default is 180.
                modelObject.transform.localRotation = Quaternion.Euler(0f, _modelYawCorrection.Value, 0f);
                modelObject.transform.localScale = Vector3.one;

                Renderer[] visualRenderers = modelObject.GetComponentsInChildren<Renderer>(true);
                CloneVisualVisibility visibility = clone.GetComponent<CloneVisualVisibility>();
                if (visibility == null)
                    visibility = clone.AddComponent<CloneVisualVisibility>();
                // The visibility component sits on the clone root. The OnVision postfix finds it
                // from the Runner with GetComponentInParent.
                visibility.Initialize(visualRenderers);
                Bounds modelBounds;
                bool foundModelBounds = TryGetVisualBodyRendererBounds(visualRenderers, out modelBounds);
                if (foundOriginalBounds && foundModelBounds && modelBounds.size.y > 0.001f)
                {
                    // Matches the model's body height to the Runner's, clamped to a factor between
                    // 0.05 and 20. For example, an original height of 1.8 and a model height of 32
                    // give 0.05625. Bounds are measured again afterwards because scaling changes
                    // them.
                    float heightScale = Mathf.Clamp(originalBounds.size.y / modelBounds.size.y, 0.05f, 20f);
                    modelObject.transform.localScale = Vector3.one * heightScale;
                    foundModelBounds = TryGetVisualBodyRendererBounds(visualRenderers, out modelBounds);
                }

                // The world pose is captured so that moving the model under the Runner transform
                // keeps it where it was measured. The uniform scale factor is applied again after
                // the move.
                Vector3 transferredWorldPosition = modelObject.transform.position;
                Quaternion transferredWorldRotation = modelObject.transform.rotation;
                float transferredWorldScale = modelObject.transform.localScale.x;

                // Re-parent under the Runner transform while keeping the world pose.
                modelObject.transform.SetParent(visualFollowTransform, true);
                modelObject.transform.position = transferredWorldPosition;
                modelObject.transform.rotation = transferredWorldRotation;
                modelObject.transform.localScale = Vector3.one * transferredWorldScale;

                foundModelBounds = TryGetVisualBodyRendererBounds(visualRenderers, out modelBounds);
                if (foundOriginalBounds && foundModelBounds)
                {
                    // Moves the model so its body centre lines up on X and Z and its lowest point
                    // matches the original's. For example, an original min.y of 0 and a model
                    // min.y of 0.3 shift the model down by 0.3.
                    Vector3 worldCorrection = new Vector3(
                        originalBounds.center.x - modelBounds.center.x,
                        originalBounds.min.y - modelBounds.min.y,
                        originalBounds.center.z - modelBounds.center.z);
                    modelObject.transform.position += worldCorrection;
                    foundModelBounds = TryGetVisualBodyRendererBounds(visualRenderers, out modelBounds);
                }
                Logger.LogInfo("Bound Minecraft visual in EnemyRunner-local space. Verified yaw correction=" + _modelYawCorrection.Value.ToString("F1") + " degrees.");

                Component enemyComponent = GetEnemyComponent(clone);
                if (modelObject.GetComponent<CloneVisualFallFollower>() == null)
                    modelObject.AddComponent<CloneVisualFallFollower>();
                Logger.LogInfo("Installed runtime-bound whole-body fall follower on the visual prefab. Each spawned clone will resolve its own Runner, Enemy and physics Rigidbody in Start().");

                // The hitbox needs both the model's body bounds and the Enemy component. Without
                // them, only the original colliders remain.
                if (foundModelBounds && enemyComponent != null)
                    CreateVisualDamageProxy(clone, enemyComponent, modelObject.transform, modelBounds);
                else
                    Logger.LogWarning("Could not create the full-body damage proxy: custom bounds or Enemy component was missing. Original Runner colliders remain active.");

                // Only the renderers are disabled. The original objects and their colliders stay
                // in place.
                for (int i = 0; i < originalRenderers.Length; i++)
                    if (originalRenderers[i] != null) originalRenderers[i].enabled = false;
                if (foundModelBounds) { visualSizeBounds = modelBounds; visualAligned = true; }
                Logger.LogInfo("Loaded Minecraft visual. Applied yaw correction=" + _modelYawCorrection.Value.ToString("F1") + " degrees; model follows EnemyRunner.transform. Clone-only death cleanup and Runner-state locomotion/attack animation bridge are active when the baked animation cache is present.");
            }
            else
            {
                // Accessing materials creates per-renderer material instances, so the shared
                // materials used by vanilla Runners keep their colour. Both _Color and _BaseColor
                // are set to cover shaders that use either name.
                Color cloneColor = new Color(0.78f, 0.035f, 0.025f, 1f);
                for (int i = 0; i < originalRenderers.Length; i++) {
                    if (originalRenderers[i] == null) continue;
                    Material[] materialList = originalRenderers[i].materials;
                    for (int j = 0; j < materialList.Length; j++) {
                        Material material = materialList[j];
                        if (material == null) continue;
                        if (material.HasProperty("_Color")) material.SetColor("_Color", cloneColor);
                        if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", cloneColor);
                    }
                }
            }

            Vector3 markerAnchor;
            // With aligned bounds, the marker sits 0.35 above the top of the body. Otherwise it
            // sits 2.5 above the clone root.
            if (visualAligned)
                markerAnchor = new Vector3(visualSizeBounds.center.x, visualSizeBounds.max.y + 0.35f, visualSizeBounds.center.z);
            else
                markerAnchor = clone.transform.position + Vector3.up * 2.5f;

            GameObject marker = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            marker.name = "RUNNER_TEST_CLONE_GREEN_MARKER";
            Transform markerParent = modelObject != null ? modelObject.transform : visualFollowTransform;
            marker.transform.SetParent(markerParent, false);
            // The world anchor is converted into the parent's local space, so that setting the
            // parent without keeping world position still lands the marker on the anchor.
            marker.transform.localPosition = markerParent.InverseTransformPoint(markerAnchor);
            // The scale is relative to the parent. Under a model scaled by 0.5, the unit sphere is
            // 0.11 wide in the world.
            marker.transform.localScale = Vector3.one * 0.22f;
            Collider markerCollider = marker.GetComponent<Collider>();
            // The sphere primitive comes with a collider. Removing it keeps the marker from
            // blocking anything.
            if (markerCollider != null) Destroy(markerCollider);
            MeshRenderer markerRenderer = marker.GetComponent<MeshRenderer>();
            if (markerRenderer != null)
            {
                // The shaders are tried in order. If none is found, the primitive keeps its
                // default material.
                Shader shader = Shader.Find("Standard");
                if (shader == null) shader = Shader.Find("Universal Render Pipeline/Lit");
                if (shader == null) shader = Shader.Find("Unlit/Color");
                if (shader != null)
                {
                    Material markerMaterial = new Material(shader);
                    Color green = new Color(0.05f, 1f, 0.08f, 1f);
                    if (markerMaterial.HasProperty("_Color")) markerMaterial.SetColor("_Color", green);
                    if (markerMaterial.HasProperty("_BaseColor")) markerMaterial.SetColor("_BaseColor", green);
                    // Emission is turned on with the green doubled, so the marker glows brighter
                    // than its base colour.
                    if (markerMaterial.HasProperty("_EmissionColor"))
                    {
                        markerMaterial.EnableKeyword("_EMISSION");
                        markerMaterial.SetColor("_EmissionColor", green * 2f);
                    }
                    markerRenderer.material = markerMaterial;
                }
            }
        }

        private static Component GetEnemyComponent(GameObject clone)
        {
            Type enemyType = FindLoadedType("Enemy");
            // Searches children including inactive ones. Returns null when no type named Enemy is
            // loaded.
            return enemyType == null ? null : clone.GetComponentInChildren(enemyType, true);
        }

        private static Component GetRunnerPhysicsComponent(GameObject clone, Component enemyComponent)
        {
            Component linked = GetMemberValue(enemyComponent, "Rigidbody") as Component;
            if (linked != null)
                return linked;
            Type rigidbodyType = FindLoadedType("EnemyRigidbody");
            return rigidbodyType == null ? null : clone.GetComponentInChildren(rigidbodyType, true);
        }

        /// Lets the clone react to its custom renderer being seen: while the renderer is visible to the
        /// camera, the Runner state machine moves from Sneak to Notice.
        private bool TryPatchRunnerOnVision(Type runnerType)
        {
            // Later calls return true whether or not the first attempt succeeded.
            if (_visionPatchAttempted) return true;
            _visionPatchAttempted = true;
            try
            {
                MethodInfo target = AccessTools.Method(runnerType, "OnVision");
                MethodInfo handler = AccessTools.Method(typeof(Plugin), nameof(RunnerOnVisionPostfix));
                if (target == null || handler == null || _harmony == null)
                {
                    Logger.LogWarning("Could not find EnemyRunner.OnVision for the visibility bridge. Vanilla Sneak/Notice selection remains active.");
                    return false;
                }
                _harmony.Patch(target, postfix: new HarmonyMethod(handler));
                Logger.LogInfo("Installed visibility-aware OnVision postfix: when the custom Minecraft renderer is actually visible, the clone transitions from Sneak to Notice just like a visible vanilla Runner.");
                return true;
            }
            catch (Exception exception)
            {
                Logger.LogWarning("Could not install Runner visibility bridge: " + exception);
                return false;
            }
        }

        /// <summary>
        /// Runs after every OnVision on any Runner but only acts when the Runner has a
        /// CloneVisualVisibility above it that reports the model as visible. The state is compared
        /// by its enum name, and Sneak is moved to Notice through the Runner's own UpdateState. If
        /// there is no Notice value, Enum.Parse throws and the catch ignores it.
        /// </summary>
        private static void RunnerOnVisionPostfix(object __instance)
        {
            try
            {
                Component runner = __instance as Component;
                if (runner == null)
                    return;
                CloneVisualVisibility visibility = runner.GetComponentInParent<CloneVisualVisibility>();
                if (visibility == null || !visibility.IsVisibleToCamera())
                    return;

                Type runnerType = runner.GetType();
                FieldInfo stateField = runnerType.GetField("currentState", InstanceFlags);
                if (stateField == null)
                    return;
                object currentState = stateField.GetValue(runner);
                if (currentState == null || !string.Equals(currentState.ToString(), "Sneak", StringComparison.Ordinal))
                    return;

                // Only an UpdateState overload taking exactly the state field's enum type is
                // accepted.
                MethodInfo updateState = runnerType.GetMethod("UpdateState", InstanceFlags, null, new Type[] { stateField.FieldType }, null);
                if (updateState == null)
                    return;
                object noticeState = Enum.Parse(stateField.FieldType, "Notice");
                updateState.Invoke(runner, new object[] { noticeState });
            }
            catch
            {
                // A visibility bridge must never disturb the enemy simulation. Vanilla Sneak remains safe.
            }
        }

        private bool TryPatchRunnerDeath(Type runnerType)
        {
            // As with the other patch helpers, the flag makes this a one-time attempt.
            if (_runnerDeathPatchAttempted) return true;
            _runnerDeathPatchAttempted = true;
            try
            {
                MethodInfo target = AccessTools.Method(runnerType, "OnDeath");
                MethodInfo handler = AccessTools.Method(typeof(Plugin), nameof(RunnerOnDeathPostfix));
                if (target == null || handler == null || _harmony == null)
                {
                    Logger.LogWarning("Could not find EnemyRunner.OnDeath. The custom visual may remain visible during the death/despawn sequence.");
                    return false;
                }
                _harmony.Patch(target, postfix: new HarmonyMethod(handler));
                Logger.LogInfo("Installed clone-only death visual cleanup on EnemyRunner.OnDeath.");
                return true;
            }
            catch (Exception exception)
            {
                Logger.LogWarning("Could not install the Runner death visual cleanup: " + exception);
                return false;
            }
        }

        /// Runs after the native OnDeath so the custom visual and the damage proxy are hidden once
        /// the vanilla death handling has finished.
        private static void RunnerOnDeathPostfix(object __instance)
        {
            try
            {
                Component runner = __instance as Component;
                if (runner == null)
                    return;

                // Runs for every Runner's death, and hiding is left to
                // CloneVisualLifetime.HideForRunner.
                CloneVisualLifetime.HideForRunner(runner);

                // Deactivate the clone's damage proxy under the Enemy object.
                Component enemy = GetMemberValue(runner, "enemy") as Component;
                if (enemy != null)
                {
                    Transform[] enemyTransforms = enemy.GetComponentsInChildren<Transform>(true);
                    for (int i = 0; i < enemyTransforms.Length; i++)
                    {
                        // The name must match the one given to the proxy in
                        // CreateVisualDamageProxy. The search includes inactive objects, and the
                        // proxy is only deactivated, not destroyed.
                        if (enemyTransforms[i] != null && enemyTransforms[i].name == "Fan_RunnerTestClone_VisualDamageProxy")
                            enemyTransforms[i].gameObject.SetActive(false);
                    }
                }
            }
            catch
            {
                // The visual cleanup is cosmetic and must never disturb vanilla enemy deletion.
            }
        }

        private bool TryPatchRunnerAttackSlash()
        {
            if (_attackSlashPatchAttempted) return true;
            _attackSlashPatchAttempted = true;
            try
            {
                // The target lives on EnemyRunnerAnim rather than EnemyRunner. If that type is
                // missing, the patch is skipped and logged.
                Type animType = FindLoadedType("EnemyRunnerAnim");
                MethodInfo target = animType == null ? null : AccessTools.Method(animType, "SfxAttackSlash");
                MethodInfo handler = AccessTools.Method(typeof(Plugin), nameof(RunnerAttackSlashPostfix));
                if (target == null || handler == null || _harmony == null)
                {
                    Logger.LogWarning("Could not find EnemyRunnerAnim.SfxAttackSlash. MC_Attack will not receive the original slash-event trigger.");
                    return false;
                }
                _harmony.Patch(target, postfix: new HarmonyMethod(handler));
                Logger.LogInfo("Installed clone-only attack animation bridge on EnemyRunnerAnim.SfxAttackSlash.");
                return true;
            }
            catch (Exception exception)
            {
                Logger.LogWarning("Could not install the slash-event animation bridge: " + exception);
                return false;
            }
        }

        private static void RunnerAttackSlashPostfix(object __instance)
        {
            try
            {
                // Follows the animation component's controller member and looks for a
                // BakedMeshAnimationPlayer beneath it. The animated model is parented under the
                // Runner transform, so a Runner without that model gets no attack call.
                Component animator = GetMemberValue(__instance, "controller") as Component;
                if (animator == null)
                    return;
                BakedMeshAnimationPlayer player = animator.GetComponentInChildren<BakedMeshAnimationPlayer>(true);
                if (player != null)
                    player.PlayAttack();
            }
            catch
            {
                // Attack animation is cosmetic; never disturb the original sound/hit event.
            }
        }

        /// <summary>
        /// For each spawned item, which may be a Component or a GameObject, finds the Enemy and the
        /// EnemyVision on the same object. It then calls PlayerAdded with the PhotonView ID of
        /// every player in GameDirector.PlayerList. Players already present in VisionTriggered are
        /// skipped. The whole step is best effort and only logs a warning on failure.
        /// </summary>
        private void RegisterExistingPlayersWithSpawnedClone(object spawned)
        {
            try
            {
                IEnumerable result = spawned as IEnumerable;
                if (result == null)
                    return;

                Type enemyType = FindLoadedType("Enemy");
                Type visionType = FindLoadedType("EnemyVision");
                Type directorType = FindLoadedType("GameDirector");
                Type photonViewType = FindLoadedType("Photon.Pun.PhotonView");
                if (enemyType == null || visionType == null || directorType == null || photonViewType == null)
                    return;

                object director = GetStaticMember(directorType, "instance");
                IEnumerable playerList = GetMemberValue(director, "PlayerList") as IEnumerable;
                if (playerList == null)
                    return;
                MethodInfo playerAdded = visionType.GetMethod("PlayerAdded", InstanceFlags, null, new Type[] { typeof(int) }, null);
                if (playerAdded == null)
                    return;

                foreach (object item in result)
                {
                    Component enemyRoot = item as Component;
                    if (enemyRoot == null && item is GameObject) enemyRoot = ((GameObject)item).transform;
                    if (enemyRoot == null) continue;
                    Component enemyComponent = enemyRoot.GetComponentInChildren(enemyType, true);
                    Component vision = enemyComponent == null ? null : enemyComponent.GetComponent(visionType);
                    if (vision == null) continue;

                    FieldInfo triggeredField = visionType.GetField("VisionTriggered", InstanceFlags);
                    // If the field is missing or is not an IDictionary, no player is skipped and
                    // PlayerAdded is called for all of them.
                    IDictionary triggered = triggeredField == null ? null : triggeredField.GetValue(vision) as IDictionary;

                    foreach (object player in playerList)
                    {
                        Component playerComponent = player as Component;
                        if (playerComponent == null) continue;
                        Component photonView = playerComponent.GetComponent(photonViewType);
                        if (photonView == null) continue;
                        PropertyInfo viewIDProperty = photonViewType.GetProperty("ViewID", InstanceFlags);
                        object viewIDObject = viewIDProperty == null ? null : viewIDProperty.GetValue(photonView, null);
                        if (!(viewIDObject is int)) continue;
                        int viewID = (int)viewIDObject;
                        if (triggered != null && triggered.Contains(viewID)) continue;
                        // Each call is wrapped separately, so one failing player does not stop the
                        // others from being registered.
                        try { playerAdded.Invoke(vision, new object[] { viewID }); } catch { }
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.LogWarning("Could not refresh the clone's existing player vision registrations: " + exception.Message);
            }
        }

        /// <summary>
        /// Looks for a field first, then a property, on the instance's runtime type. A null
        /// instance, or a missing member, returns null.
        /// </summary>
        private static object GetMemberValue(object instance, string name)
        {
            if (instance == null) return null;
            Type type = instance.GetType();
            FieldInfo field = type.GetField(name, InstanceFlags);
            if (field != null) return field.GetValue(instance);
            PropertyInfo property = type.GetProperty(name, InstanceFlags);
            return property == null ? null : property.GetValue(instance, null);
        }

        /// A non-visible trigger hitbox sized from the visual's body bounds, kept in line with the
        /// visual by its follower component.
        private void CreateVisualDamageProxy(GameObject clone, Component enemyComponent, Transform visualFollowTransform, Bounds worldBounds)
        {
            try
            {
                int enemyLayer = LayerMask.NameToLayer("Enemy");
                // Uses the layer named Enemy when it exists. Otherwise it falls back to the layer
                // most used by the clone's solid colliders.
                int proxyLayer = enemyLayer >= 0 ? enemyLayer : FindMostCommonEnemyColliderLayer(clone, enemyComponent);

                // Convert all eight visible-body corners instead of assuming the visual transform is unscaled
                // or unrotated.
                Bounds localProxyBounds = ConvertWorldBoundsToLocal(worldBounds, visualFollowTransform);

                // This name is matched by the OnDeath postfix to deactivate the proxy.
                GameObject proxy = new GameObject("Fan_RunnerTestClone_VisualDamageProxy");
                proxy.layer = proxyLayer;
                proxy.transform.SetParent(enemyComponent.transform, false);

                BoxCollider collider = proxy.AddComponent<BoxCollider>();
                collider.isTrigger = true;
                // The collider is centred on the proxy object, and its size and placement are
                // handed to the follower instead of being set here.
                collider.center = Vector3.zero;

                proxy.AddComponent<VisualDamageHitboxFollower>().Initialize(visualFollowTransform, localProxyBounds.center, localProxyBounds.size * 1.08f, collider);
                Logger.LogInfo("Created visual body damage proxy. Layer=" + proxyLayer + " (" + LayerMask.LayerToName(proxyLayer) + "), size=" + localProxyBounds.size.ToString("F2") + ", linked Enemy=" + enemyComponent.name + ". Trigger collider follows the visible Minecraft body without changing the original physical colliders.");
            }
            catch (Exception exception)
            {
                Logger.LogWarning("Could not create visual damage proxy: " + exception.Message);
            }
        }

        /// Converts every corner of a world-space bound into the target's local space and returns
        /// the local bounds that enclose them.
        private static Bounds ConvertWorldBoundsToLocal(Bounds worldBounds, Transform target)
        {
            Vector3 min = worldBounds.min;
            Vector3 max = worldBounds.max;
            Vector3[] worldCorners = new Vector3[]
            {
                new Vector3(min.x, min.y, min.z), new Vector3(min.x, min.y, max.z),
                new Vector3(min.x, max.y, min.z), new Vector3(min.x, max.y, max.z),
                new Vector3(max.x, min.y, min.z), new Vector3(max.x, min.y, max.z),
                new Vector3(max.x, max.y, min.z), new Vector3(max.x, max.y, max.z)
            };
            // Seeding from the first corner with zero size, instead of using a default Bounds,
            // keeps the local origin out of the result unless a corner lies there.
            Bounds localBounds = new Bounds(target.InverseTransformPoint(worldCorners[0]), Vector3.zero);
            for (int i = 1; i < worldCorners.Length; i++)
                localBounds.Encapsulate(target.InverseTransformPoint(worldCorners[i]));
            return localBounds;
        }

        /// <summary>
        /// Counts enabled non-trigger colliders per layer and returns the layer with the highest
        /// count. For example, three on layer 9 and one on layer 0 give 9. On a tie, whichever
        /// layer the dictionary yields first is kept. With no qualifying colliders, the Enemy
        /// object's layer is used, or the clone's layer.
        /// </summary>
        private static int FindMostCommonEnemyColliderLayer(GameObject clone, Component enemyComponent)
        {
            Dictionary<int, int> layerCounts = new Dictionary<int, int>();
            Collider[] colliders = clone.GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < colliders.Length; i++)
            {
                if (colliders[i] == null || !colliders[i].enabled || colliders[i].isTrigger)
                    continue;
                int count;
                layerCounts.TryGetValue(colliders[i].gameObject.layer, out count);
                layerCounts[colliders[i].gameObject.layer] = count + 1;
            }

            int bestLayer = enemyComponent != null ? enemyComponent.gameObject.layer : clone.layer;
            int bestCount = -1;
            foreach (KeyValuePair<int, int> pair in layerCounts)
            {
                if (pair.Value <= bestCount)
                    continue;
                bestLayer = pair.Key;
                bestCount = pair.Value;
            }
            return bestLayer;
        }

        /// Makes the agent speed used by StateAttackPlayerOver frame-rate independent and runs a
        /// clone-only world collision guard after the over-navigation and return-to-NavMesh movement.
        private bool TryPatchRunnerOverMovement(Type runnerType)
        {
            // A repeated call returns true without patching again, whatever the first attempt's
            // outcome.
            if (_movementPatchAttempted)
                return true;

            _movementPatchAttempted = true;
            try
            {
                MethodInfo target = AccessTools.Method(runnerType, "StateAttackPlayerOver");
                MethodInfo backTarget = AccessTools.Method(runnerType, "StateAttackPlayerBackToNavMesh");
                MethodInfo transpilerMethod = AccessTools.Method(typeof(Plugin), nameof(SmoothAttackOverMovementTranspiler));
                MethodInfo collisionPostfix = AccessTools.Method(typeof(Plugin), nameof(RunnerMovementCollisionPostfix));
                if (target == null || transpilerMethod == null || collisionPostfix == null || _harmony == null)
                {
                    Logger.LogWarning("Runner over-navigation collision patch could not find its target methods. Vanilla movement remains active.");
                    return false;
                }

                // The transpiler and the postfix both go on StateAttackPlayerOver, while the
                // return-to-NavMesh method only gets the postfix. The transpiler changes that
                // method for every Runner, not just clones. The method still returns true when the
                // second target is missing.
                _harmony.Patch(target, postfix: new HarmonyMethod(collisionPostfix), transpiler: new HarmonyMethod(transpilerMethod));
                if (backTarget != null)
                {
                    _harmony.Patch(backTarget, postfix: new HarmonyMethod(collisionPostfix));
                    Logger.LogInfo("Installed clone-only world collision guard on Runner over-navigation and return-to-NavMesh movement.");
                }
                else
                {
                    Logger.LogWarning("Could not find StateAttackPlayerBackToNavMesh; the collision guard only covers StateAttackPlayerOver in this game build.");
                }
                return true;
            }
            catch (Exception exception)
            {
                Logger.LogWarning("Could not install Runner movement smoothing/collision guard: " + exception);
                return false;
            }
        }

        private static void RunnerMovementCollisionPostfix(object __instance)
        {
            try
            {
                Component runner = __instance as Component;
                if (runner == null)
                    return;

                // Hard safety boundary: no Runner that lacks the clone's custom visual follower gets a
                // component, colliders, references or behaviour from this mod.
                if (runner.GetComponentInChildren<CloneVisualFallFollower>(true) == null)
                    return;

                // The guard is added to a Runner object the first time the postfix runs for it,
                // and is reused after that.
                RunnerWorldCollisionGuard guard = runner.GetComponent<RunnerWorldCollisionGuard>();
                if (guard == null)
                    guard = runner.gameObject.AddComponent<RunnerWorldCollisionGuard>();
                guard.ResolveAfterMovement();
            }
            catch (Exception exception)
            {
                // Unity's logger is used because this method is static and cannot reach the
                // plugin's instance Logger.
                UnityEngine.Debug.LogWarning("[RunnerTestClone] Clone collision guard failed safely: " + exception.Message);
            }
        }

        /// <summary>
        /// Buffers the instructions so each one can look at the next. After every ldfld of
        /// agentSpeed that is not already followed by a call to Time.deltaTime, it inserts that
        /// call and a multiply. The value on the stack then becomes agentSpeed times the frame
        /// time. For example, 5 at a frame time of 0.016 gives 0.08. If the field or getter cannot
        /// be found, the method is returned unchanged.
        /// </summary>
        private static IEnumerable<CodeInstruction> SmoothAttackOverMovementTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> codes = new List<CodeInstruction>(instructions);
            Type runnerType = AccessTools.TypeByName("EnemyRunner");
            FieldInfo speedField = runnerType == null ? null : AccessTools.Field(runnerType, "agentSpeed");
            MethodInfo deltaGetter = AccessTools.PropertyGetter(typeof(Time), "deltaTime");
            if (speedField == null || deltaGetter == null)
            {
                for (int i = 0; i < codes.Count; i++) yield return codes[i];
                yield break;
            }

            for (int i = 0; i < codes.Count; i++)
            {
                CodeInstruction instruction = codes[i];
                yield return instruction;
                // Multiply each agentSpeed load by Time.deltaTime unless it is already followed by that call.
                if (instruction.opcode == System.Reflection.Emit.OpCodes.Ldfld && Equals(instruction.operand, speedField)
                    && !(i + 1 < codes.Count && (codes[i + 1].opcode == System.Reflection.Emit.OpCodes.Call || codes[i + 1].opcode == System.Reflection.Emit.OpCodes.Callvirt) && Equals(codes[i + 1].operand, deltaGetter)))
                {
                    // The inserted call pushes deltaTime and the multiply replaces the two stack
                    // values with their product. The stack depth after the pair is the same as
                    // after the original load.
                    yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Call, deltaGetter);
                    yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Mul);
                }
            }
        }

        /// Combined world bounds of all mesh and skinned mesh renderers that have a non-zero size.
        private static bool TryGetBodyRendererBounds(Renderer[] renderers, out Bounds bounds)
        {
            // Only mesh and skinned mesh renderers count, so particles, lines and similar
            // renderers do not widen the body. A bound counts as empty when its size length is
            // below 0.001. The first non-empty bound seeds the result.
            bool found = false;
            bounds = new Bounds(Vector3.zero, Vector3.zero);
            if (renderers == null) return false;

            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer == null) continue;
                if (!(renderer is MeshRenderer || renderer is SkinnedMeshRenderer)) continue;

                Bounds candidate = GetMeshWorldBounds(renderer);
                if (candidate.size.sqrMagnitude < 0.000001f) continue;

                if (!found)
                {
                    bounds = candidate;
                    found = true;
                }
                else
                {
                    bounds.Encapsulate(candidate);
                }
            }
            return found;
        }

        /// Renderer.bounds is empty while its object is inactive, as the clone under the inactive
        /// prefab holder is, so the box is taken around the corners of the mesh's own bounds.
        private static Bounds GetMeshWorldBounds(Renderer renderer)
        {
            SkinnedMeshRenderer skinned = renderer as SkinnedMeshRenderer;
            MeshFilter filter = renderer.GetComponent<MeshFilter>();
            Mesh mesh = skinned != null ? skinned.sharedMesh : filter != null ? filter.sharedMesh : null;
            // A renderer without a mesh yields a zero-size bound, which the callers drop by their
            // size check.
            if (mesh == null) return new Bounds(renderer.transform.position, Vector3.zero);
            Vector3 min = mesh.bounds.min;
            Vector3 max = mesh.bounds.max;
            Bounds worldBounds = new Bounds(renderer.transform.TransformPoint(min), Vector3.zero);
            // Bits 0, 1 and 2 of i select max or min on X, Y and Z, and i=0, the min corner, seeds
            // the box. For example, i=5, binary 101, gives (max.x, min.y, max.z). The eight
            // transformed corners enclose a rotated or scaled mesh.
            for (int i = 1; i < 8; i++)
                worldBounds.Encapsulate(renderer.transform.TransformPoint(new Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z)));
            return worldBounds;
        }

        /// Same renderer bound, but excluding objects named like a sword or weapon, so the visual is
        /// aligned only from its body.
        private static bool TryGetVisualBodyRendererBounds(Renderer[] renderers, out Bounds bounds)
        {
            bool found = false;
            bounds = new Bounds(Vector3.zero, Vector3.zero);
            if (renderers == null) return false;

            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer candidateRenderer = renderers[i];
                if (candidateRenderer == null) continue;
                if (!(candidateRenderer is MeshRenderer || candidateRenderer is SkinnedMeshRenderer)) continue;

                // The name test uses only the renderer's own object name and is case-insensitive.
                // A child named Sword_Blade is excluded, but its siblings are not.
                string rendererName = candidateRenderer.gameObject == null ? string.Empty : candidateRenderer.gameObject.name;
                if (rendererName.IndexOf("sword", StringComparison.OrdinalIgnoreCase) >= 0 || rendererName.IndexOf("weapon", StringComparison.OrdinalIgnoreCase) >= 0)
                    continue;

                Bounds candidate = GetMeshWorldBounds(candidateRenderer);
                if (candidate.size.sqrMagnitude < 0.000001f) continue;

                if (!found)
                {
                    bounds = candidate;
                    found = true;
                }
                else
                {
                    bounds.Encapsulate(candidate);
                }
            }
            return found;
        }

        private static Component GetLocalPlayerAvatar()
        {
            Type avatarType = FindLoadedType("PlayerAvatar");
            if (avatarType == null) return null;
            // The static instance is preferred. When it is missing, the code falls back to a scene
            // search, which runs on every poll while there is no instance.
            object instance = GetStaticMember(avatarType, "instance");
            Component component = instance as Component;
            if (component != null) return component;
            return Object.FindObjectOfType(avatarType) as Component;
        }

        private static bool IsHostOrSinglePlayer()
        {
            Type semi = FindLoadedType("SemiFunc");
            // Any missing type, missing method or non-bool result counts as host, so the spawn
            // paths are not blocked when the check cannot run.
            if (semi == null) return true;
            MethodInfo method = semi.GetMethod("IsMasterClientOrSingleplayer", StaticFlags);
            if (method == null) return true;
            object value = method.Invoke(null, null);
            return !(value is bool) || (bool)value;
        }

        private void ShowMissionText(string message, Color color)
        {
            try
            {
                Type missionUi = FindLoadedType("MissionUI");
                if (missionUi == null) return;
                object instance = GetStaticMember(missionUi, "instance");
                if (instance == null) return;
                MethodInfo method = missionUi.GetMethod("MissionText", InstanceFlags, null, new Type[] { typeof(string), typeof(Color), typeof(Color), typeof(float) }, null);
                // The same colour is passed for both colour parameters and the duration is 3. Any
                // error is ignored because the text is only feedback.
                if (method != null) method.Invoke(instance, new object[] { message, color, color, 3f });
            }
            catch { }
        }

        private static object GetStaticMember(Type type, string name)
        {
            // Checks a static field first, then a static property. The type must not be null, and
            // all callers check this first.
            FieldInfo field = type.GetField(name, StaticFlags);
            if (field != null) return field.GetValue(null);
            PropertyInfo property = type.GetProperty(name, StaticFlags);
            return property == null ? null : property.GetValue(null, null);
        }

        private static void SetMember(object instance, string name, object value)
        {
            if (instance == null) return;
            Type type = instance.GetType();
            FieldInfo field = type.GetField(name, InstanceFlags);
            // A field wins over a property of the same name. A property is only set when it has a
            // setter, and otherwise nothing happens.
            if (field != null)
            {
                field.SetValue(instance, value);
                return;
            }
            PropertyInfo property = type.GetProperty(name, InstanceFlags);
            if (property != null && property.CanWrite)
                property.SetValue(instance, value, null);
        }

        private static int GetCollectionCount(object value)
        {
            // Uses ICollection.Count when available, otherwise a reflected int Count property.
            // Anything else counts as 0, which SpawnRegisteredClone treats as a failed spawn.
            if (value == null) return 0;
            ICollection collection = value as ICollection;
            if (collection != null) return collection.Count;
            PropertyInfo countProperty = value.GetType().GetProperty("Count", InstanceFlags);
            object count = countProperty == null ? null : countProperty.GetValue(value, null);
            return count is int ? (int)count : 0;
        }

        private static Type FindLoadedType(string fullName)
        {
            // Scans every loaded assembly on each call, and the first one that defines the full
            // name wins. Names without a namespace only match types in the global namespace.
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < assemblies.Length; i++)
            {
                Type type = assemblies[i].GetType(fullName, false);
                if (type != null) return type;
            }
            return null;
        }

        private static Assembly FindAssembly(string simpleName)
        {
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            // Compares the simple assembly name without regard to case, so the version and culture
            // do not matter.
            for (int i = 0; i < assemblies.Length; i++)
                if (string.Equals(assemblies[i].GetName().Name, simpleName, StringComparison.OrdinalIgnoreCase))
                    return assemblies[i];
            return null;
        }

        /// <summary>
        /// Destroying the holder also destroys the copied prefab under it; the setup copy is
        /// destroyed too, so retries leave none behind. Installed patches stay
        /// in place, and their attempted flags keep them from being added again.
        /// </summary>
        private void CleanupFailedBuild()
        {
            _registered = false;
            // Called from the build's catch, so any of these fields may or may not be set. The
            // setup copy is only assigned late in the build, so it is null after an earlier
            // failure.
            if (_cloneSetup is Object) Destroy((Object)_cloneSetup);
            _cloneSetup = null;
            _spawnEnemyMethod = null;
            if (_prefabHolder != null) Destroy(_prefabHolder);
            _prefabHolder = null;
        }

        private static string Unwrap(Exception exception)
        {
            TargetInvocationException tie = exception as TargetInvocationException;
            // Reflection calls wrap a thrown exception in TargetInvocationException, and one level
            // is unwrapped so the log shows the actual error and its stack.
            return tie != null && tie.InnerException != null ? tie.InnerException.ToString() : exception.ToString();
        }
    }
}
