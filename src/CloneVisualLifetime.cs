/*
 * Hides a clone visual once its Runner goes away. Each instance binds to the nearest EnemyRunner
 * above it, matched by type name, and retries every LateUpdate until one is found. It then
 * registers in a static table keyed by that Runner's instance id. Once bound, it deactivates its
 * own object when the Runner is destroyed or when the Runner's or its Enemy's state reads Despawn.
 * HideForRunner hides a visual directly, using the table first and a child search second.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace FanRunnerTestClone
{
    /// <summary>
    /// Scene-visual lifetime authority for the optional clone. The attached visual is parented to
    /// the Runner hierarchy and is hidden as soon as the Runner or its Enemy enters the Despawn
    /// state, or the Runner is destroyed.
    /// </summary>
    internal sealed class CloneVisualLifetime : MonoBehaviour
    {
        /// <summary>
        /// Shared by all instances; a later binding to the same Runner overwrites the earlier
        /// entry.
        /// </summary>
        private static readonly Dictionary<int, CloneVisualLifetime> ByRunnerId =
            new Dictionary<int, CloneVisualLifetime>();
        private static readonly BindingFlags Flags =
            BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

        private Component _runner;
        private FieldInfo _runnerStateField;
        private Component _enemy;
        private FieldInfo _enemyStateField;
        private int _runnerId;
        private bool _ownerResolved;
        private bool _hidden;

        private void Start()
        {
            TryBindOwner();
        }

        private void LateUpdate()
        {
            if (_hidden) return;
            // Binding is retried each frame; state checks start the frame after it succeeds.
            if (!_ownerResolved)
            {
                TryBindOwner();
                return;
            }
            // Unity's null check also catches a destroyed Runner.
            if (_runner == null)
            {
                HideVisual();
                return;
            }
            // Exact, case-sensitive match on the state's ToString; an unreadable state gives the
            // empty string and never matches.
            if (ReadStateName(_runner, _runnerStateField) == "Despawn" ||
                ReadStateName(_enemy, _enemyStateField) == "Despawn")
            {
                HideVisual();
            }
        }

        private void TryBindOwner()
        {
            // Starts at the parent, so a Runner component on this object itself is not matched;
            // the nearest ancestor wins.
            for (Transform current = transform.parent; current != null; current = current.parent)
            {
                var candidates = current.GetComponents<Component>();
                for (int i = 0; i < candidates.Length; i++)
                {
                    Component candidate = candidates[i];
                    if (candidate == null || !string.Equals(candidate.GetType().Name, "EnemyRunner", StringComparison.Ordinal)) continue;
                    _runner = candidate;
                    _runnerId = candidate.GetInstanceID();
                    _runnerStateField = candidate.GetType().GetField("currentState", Flags);
                    object enemy = ReadMember(candidate, "enemy");
                    _enemy = enemy as Component;
                    // The Enemy's field is CurrentState, the Runner's is currentState.
                    _enemyStateField = _enemy != null ? _enemy.GetType().GetField("CurrentState", Flags) : null;
                    _ownerResolved = true;
                    ByRunnerId[_runnerId] = this;
                    Debug.Log($"[RunnerTestClone] Visual lifetime bound to Runner instance {_runnerId}.");
                    return;
                }
            }
        }

        /// <summary>
        /// Checks a field before a property and excludes indexers; no base-type walk is made, so
        /// private members declared on base types are not reached.
        /// </summary>
        private static object ReadMember(object instance, string name)
        {
            if (instance == null) return null;
            Type type = instance.GetType();
            FieldInfo field = type.GetField(name, Flags);
            if (field != null) return field.GetValue(instance);
            PropertyInfo property = type.GetProperty(name, Flags);
            return property != null && property.GetIndexParameters().Length == 0 ? property.GetValue(instance, null) : null;
        }

        private static string ReadStateName(Component owner, FieldInfo stateField)
        {
            if (owner == null || stateField == null) return string.Empty;
            try
            {
                object state = stateField.GetValue(owner);
                return state != null ? state.ToString() : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Hides the visual attached to the given Runner, if one is registered or found among its children.
        /// </summary>
        public static void HideForRunner(Component runner)
        {
            if (runner == null) return;
            CloneVisualLifetime lifetime;
            // The extra null test skips entries whose visual object has been destroyed.
            if (ByRunnerId.TryGetValue(runner.GetInstanceID(), out lifetime) && lifetime != null)
            {
                lifetime.HideVisual();
                return;
            }
            // Includes inactive children, for a visual not found in the table.
            lifetime = runner.GetComponentInChildren<CloneVisualLifetime>(true);
            if (lifetime != null) lifetime.HideVisual();
        }

        public void HideVisual()
        {
            // Idempotent; the flag also stops LateUpdate for good.
            if (_hidden) return;
            _hidden = true;
            // A zero id means the visual was never bound, so there is nothing to remove. Only this
            // visual's own entry goes; a newer visual that replaced it keeps its registration.
            if (_runnerId != 0) ((ICollection<KeyValuePair<int, CloneVisualLifetime>>)ByRunnerId).Remove(new KeyValuePair<int, CloneVisualLifetime>(_runnerId, this));
            // Deactivating rather than destroying hides the whole visual object and its children.
            gameObject.SetActive(false);
            Debug.Log("[RunnerTestClone] Custom Minecraft visual hidden after Runner death/despawn.");
        }

        private void OnDestroy()
        {
            // Same pair removal as in HideVisual, so a destroyed visual leaves no entry while a
            // newer one for the same Runner stays.
            if (_runnerId != 0) ((ICollection<KeyValuePair<int, CloneVisualLifetime>>)ByRunnerId).Remove(new KeyValuePair<int, CloneVisualLifetime>(_runnerId, this));
        }
    }
}
