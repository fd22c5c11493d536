/*
 * Poses a clone's visual model while its Runner is down. On Start it finds the Runner and Enemy
 * components by reflection from its own hierarchy and moves the model under the Runner. It then
 * records three things: the model's upright pose relative to the Runner, its body center relative
 * to both the model and the physics body, and the body's half sizes. Each LateUpdate reads the
 * stun state and the physics body's tilt. When either says down, the model is unparented and eased
 * toward a fallen pose turned about its body center; otherwise it waits for the tilt to drop below
 * the recovery angle, then eases back and reattaches. Nothing happens per frame unless binding
 * succeeded.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace FanRunnerTestClone
{
    /// <summary>
    /// Purely visual clone follower. Upright, the model keeps its original offset from the Runner.
    /// When the Runner is stunned or its physics body tilts, the model is detached and follows the
    /// physics body's orientation around the model's own bounds center. It reattaches once the body
    /// is upright again and the model has eased back into place.
    /// </summary>
    internal sealed class CloneVisualFallFollower : MonoBehaviour
    {
        /// <summary>
        /// Public and non-public instance members, so the reflected game fields and methods are
        /// found whatever their access.
        /// </summary>
        private static readonly BindingFlags Flags =
            BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

        // Angle thresholds in degrees and follow speeds.
        private const float TiltStartAngle = 14.0f;
        /// <summary>
        /// Recovery needs the tilt to fall to 9°, below the 14° that starts a fall, so a body
        /// wobbling near one value does not flip states each frame; at 12° a fallen model neither
        /// follows nor recovers and stays where it lies.
        /// </summary>
        private const float RecoverAngle = 9.0f;
        /// <summary>
        /// Used as per-second rates in Time.deltaTime * speed, clamped to 1: at 60 fps a fall
        /// covers about 30% of the remaining gap each frame and recovery about 5%, and a frame of
        /// 1/18 s or longer snaps a fall straight to its target.
        /// </summary>
        private const float FallFollowSpeed = 18.0f;
        private const float RecoverSpeed = 3.0f;

        private Transform _runnerTransform;
        private Transform _physicsTransform;
        private Transform _feetTransform;
        private Component _runnerComponent;
        private Component _enemyComponent;
        private MethodInfo _isStunnedMethod;
        private FieldInfo _runnerStateField;
        /// <summary>
        /// Model pose in Runner space captured at bind time; it is the reattach target and the base
        /// of the stunned pose.
        /// </summary>
        private Vector3 _uprightLocalPosition;
        private Quaternion _uprightLocalRotation;
        /// <summary>
        /// Body center and model rotation in the physics body's space, so a tilted body carries the
        /// model with it.
        /// </summary>
        private Vector3 _physicsLocalPivot;
        private Quaternion _physicsLocalRotation;
        /// <summary>
        /// Body center in the model's own local units; scaled by lossyScale and rotated it gives
        /// the offset from model origin to center, which lets poses turn about the center.
        /// </summary>
        private Vector3 _modelLocalPivot;
        /// <summary>
        /// Defaults until binding measures the body: half the standing height, and half the
        /// front-to-back depth along local Z, which becomes the vertical half-size once the model
        /// lies down.
        /// </summary>
        private float _modelHalfHeight = 0.9f;
        private float _modelHalfDepth = 0.25f;
        /// <summary>
        /// True while the model is detached in a fallen or recovering pose.
        /// </summary>
        private bool _fallen;
        /// <summary>
        /// Stays false if binding fails, which leaves LateUpdate inert and the model riding its
        /// parent.
        /// </summary>
        private bool _initialized;

        private void Start()
        {
            BindToThisSpawnedRunner();
        }

        private void BindToThisSpawnedRunner()
        {
            // Lookup is by exact full name over loaded assemblies; a null type makes the parent
            // search below return null.
            Type runnerType = FindLoadedType("EnemyRunner");
            Type enemyType = FindLoadedType("Enemy");
            // Searches this object and then each ancestor, taking the nearest match.
            _runnerComponent = FindComponentInParents(transform, runnerType);
            // The Runner's own reference to its Enemy is preferred; the parent search is the
            // fallback.
            _enemyComponent = ReadMember(_runnerComponent, "enemy") as Component;
            if (_enemyComponent == null)
            {
                _enemyComponent = FindComponentInParents(transform, enemyType);
            }

            // Without both components neither stun state nor physics body can be read, so this
            // returns before _initialized is set.
            if (_runnerComponent == null || _enemyComponent == null)
            {
                Debug.LogWarning("[RunnerTestClone] Fall follower could not bind to this spawned Runner/Enemy hierarchy. Model will continue to follow its parent without fall posing.");
                return;
            }

            _runnerTransform = _runnerComponent.transform;
            _feetTransform = ReadMember(_runnerComponent, "feetTransform") as Transform;
            // Falls back to the Runner itself when no physics body is found, so tilt then reads
            // the Runner's orientation.
            _physicsTransform = ResolvePhysicsTransform(_enemyComponent);
            if (_physicsTransform == null) _physicsTransform = _runnerTransform;
            // Reparenting keeps the world pose, so the upright offset recorded next is the model's
            // placement at spawn.
            if (transform.parent != _runnerTransform)
            {
                transform.SetParent(_runnerTransform, true);
            }
            _uprightLocalPosition = _runnerTransform.InverseTransformPoint(transform.position);
            _uprightLocalRotation = Quaternion.Inverse(_runnerTransform.rotation) * transform.rotation;

            Bounds worldBody;
            // Default box when no body renderer exists: 0.8 wide, 1.8 tall, 0.5 deep, centered 0.9
            // above the model origin.
            if (!TryGetOwnBodyBounds(out worldBody))
            {
                worldBody = new Bounds(transform.position + Vector3.up * 0.9f, new Vector3(0.8f, 1.8f, 0.5f));
            }
            _physicsLocalPivot = _physicsTransform.InverseTransformPoint(worldBody.center);
            _physicsLocalRotation = Quaternion.Inverse(_physicsTransform.rotation) * transform.rotation;
            _modelLocalPivot = transform.InverseTransformPoint(worldBody.center);
            // Converting through all eight corners keeps the half sizes measured along the model's
            // own axes even when the model is rotated.
            Bounds localBody = WorldBoundsToLocal(worldBody, transform);
            // Floored at 0.05 so the lying-height offsets stay positive.
            // Scaled back to world units, since the model itself is scaled to the Runner's height.
            _modelHalfHeight = Mathf.Max(0.05f, localBody.extents.y * Mathf.Abs(transform.lossyScale.y));
            _modelHalfDepth = Mathf.Max(0.05f, localBody.extents.z * Mathf.Abs(transform.lossyScale.z));

            // Only a parameterless IsStunned is taken; a missing method or field leaves that stun
            // source unused.
            _isStunnedMethod = _enemyComponent.GetType().GetMethod("IsStunned", Flags, null, Type.EmptyTypes, null);
            if (_runnerComponent != null)
            {
                _runnerStateField = _runnerComponent.GetType().GetField("currentState", Flags);
            }
            _initialized = true;
            string physicsName = _physicsTransform != null ? _physicsTransform.name : "<fallback Runner transform>";
            Debug.Log(
                $"[RunnerTestClone] Fall follower bound to spawned clone. Runner={_runnerTransform.name}; physics={physicsName}; bodyBounds={worldBody.size:F2}");
        }

        private void LateUpdate()
        {
            if (!_initialized) return;
            // A detached model is no longer destroyed together with the Runner, so it removes
            // itself once the Runner is gone.
            if (_runnerTransform == null)
            {
                Destroy(gameObject);
                return;
            }
            // If the physics body is destroyed, the Runner's own tilt is used from then on.
            if (_physicsTransform == null)
            {
                _physicsTransform = _runnerTransform;
            }

            bool stunned = IsRunnerStunned();
            // Angle between the body's up axis and world up, 0 to 180 degrees, measured every
            // frame even while stunned.
            float tiltAngle = Vector3.Angle(_physicsTransform.up, Vector3.up);
            bool physicallyDown = tiltAngle >= TiltStartAngle;

            // A stun alone is enough to fall, even with the body upright.
            if (stunned || physicallyDown)
            {
                if (!_fallen)
                {
                    _fallen = true;
                    // Unparenting with the world pose kept stops Runner movement from dragging the
                    // model; from here on positions are set in world space.
                    transform.SetParent(null, true);
                    Debug.Log($"[RunnerTestClone] Visual fall started. stunned={stunned}; physicalTilt={tiltAngle:F1}");
                }
                Quaternion targetRotation;
                Vector3 targetWorldCenter;
                // Physical tilt takes precedence over the stun pose when both hold.
                if (physicallyDown)
                {
                    // Follow the physics body's orientation and position.
                    targetRotation = _physicsTransform.rotation * _physicsLocalRotation;
                    targetWorldCenter = _physicsTransform.TransformPoint(_physicsLocalPivot);
                }
                else
                {
                    // Stunned but upright: the upright pose pitched 82° about its local X axis.
                    targetRotation = _runnerTransform.rotation * _uprightLocalRotation
                                   * Quaternion.Euler(82.0f, 0.0f, 0.0f); // tip over forward about X
                    // The upright body's bounds centre: the model origin plus its scaled pivot.
                    Vector3 uprightCenter = _runnerTransform.TransformPoint(_uprightLocalPosition)
                                          + _runnerTransform.rotation * _uprightLocalRotation * Vector3.Scale(_modelLocalPivot, transform.lossyScale);
                    // Lying down, the model's depth is its vertical size, so the center sits half
                    // the depth plus 0.02 above the feet.
                    if (_feetTransform != null)
                    {
                        uprightCenter.y = _feetTransform.position.y + _modelHalfDepth + 0.02f;
                    }
                    else
                    {
                        // Without feet, the standing center drops by the difference of the half
                        // sizes; 0.9 and 0.25 lower it by 0.65, and it is never raised.
                        uprightCenter.y -= Mathf.Max(0.0f, _modelHalfHeight - _modelHalfDepth);
                    }
                    targetWorldCenter = uprightCenter;
                }
                // Subtracting the rotated, scaled pivot turns a center target into a model origin,
                // so the model turns about its body center rather than its origin.
                Vector3 targetPosition = targetWorldCenter - targetRotation * Vector3.Scale(_modelLocalPivot, transform.lossyScale);
                float t = Mathf.Clamp01(Time.deltaTime * FallFollowSpeed);
                transform.position = Vector3.Lerp(transform.position, targetPosition, t);
                transform.rotation = Quaternion.Slerp(transform.rotation, targetRotation, t);
                return;
            }

            // Neither stunned nor tilted: ease the model back to its upright offset, then reattach.
            Vector3 uprightTarget = _runnerTransform.TransformPoint(_uprightLocalPosition);
            Quaternion uprightRotationTarget = _runnerTransform.rotation * _uprightLocalRotation;
            // Never fallen: stay attached and hard-set the upright local pose every frame,
            // overriding any other change to it.
            if (!_fallen)
            {
                if (transform.parent != _runnerTransform)
                {
                    transform.SetParent(_runnerTransform, true);
                }
                transform.localPosition = _uprightLocalPosition;
                transform.localRotation = _uprightLocalRotation;
                return;
            }

            if (tiltAngle > RecoverAngle)
            {
                // Wait until the body is close enough to vertical before recovering.
                return;
            }

            // Recovery eases in world space toward a target recomputed each frame from the Runner,
            // so it follows a Runner that keeps moving.
            float recoveryT = Mathf.Clamp01(Time.deltaTime * RecoverSpeed);
            transform.position = Vector3.Lerp(transform.position, uprightTarget, recoveryT);
            transform.rotation = Quaternion.Slerp(transform.rotation, uprightRotationTarget, recoveryT);
            // Within 0.025 units and 1.5° counts as arrived; the snap after reparenting closes the
            // last gap.
            bool nearlyUpright = Vector3.Distance(transform.position, uprightTarget) < 0.025f
                              && Quaternion.Angle(transform.rotation, uprightRotationTarget) < 1.5f;
            if (nearlyUpright)
            {
                transform.SetParent(_runnerTransform, true);
                transform.localPosition = _uprightLocalPosition;
                transform.localRotation = _uprightLocalRotation;
                _fallen = false;
                Debug.Log("[RunnerTestClone] Visual fall recovered; model reattached upright to Runner.");
            }
        }

        /// <summary>
        /// Either source is enough: IsStunned returning true, or the Runner state's name equal to
        /// Stun ignoring case. A read that throws counts as not stunned.
        /// </summary>
        private bool IsRunnerStunned()
        {
            if (_enemyComponent != null && _isStunnedMethod != null)
            {
                try
                {
                    object result = _isStunnedMethod.Invoke(_enemyComponent, null);
                    if (result is bool && (bool)result) return true;
                }
                catch { }
            }

            if (_runnerComponent != null && _runnerStateField != null)
            {
                try
                {
                    object state = _runnerStateField.GetValue(_runnerComponent);
                    if (state != null && string.Equals(state.ToString(), "Stun", StringComparison.OrdinalIgnoreCase))
                        return true;
                }
                catch { }
            }
            return false;
        }

        /// <summary>
        /// Tries the Enemy's Rigidbody member first, then an EnemyRigidbody component from the
        /// Runner upward. Through its physGrabObject's rb it takes a Unity Rigidbody's transform,
        /// then any component's, then the physGrabObject's, then the found component's own.
        /// ReadMember returns null for a null instance, so each missing link falls through.
        /// </summary>
        private Transform ResolvePhysicsTransform(Component enemyComponent)
        {
            Component rigidbody = ReadMember(enemyComponent, "Rigidbody") as Component;
            if (rigidbody == null)
            {
                Type enemyRigidbodyType = FindLoadedType("EnemyRigidbody");
                if (enemyRigidbodyType != null)
                {
                    rigidbody = FindComponentInParents(_runnerTransform, enemyRigidbodyType);
                }
            }
            if (rigidbody == null) return null;

            object physGrabObject = ReadMember(rigidbody, "physGrabObject");
            object physicsObject = ReadMember(physGrabObject, "rb");
            Rigidbody unityRigidbody = physicsObject as Rigidbody;
            if (unityRigidbody != null) return unityRigidbody.transform;
            Component physicsComponent = physicsObject as Component;
            if (physicsComponent != null) return physicsComponent.transform;
            Component physGrabComponent = physGrabObject as Component;
            if (physGrabComponent != null) return physGrabComponent.transform;
            return rigidbody.transform;
        }

        private bool TryGetOwnBodyBounds(out Bounds bounds)
        {
            bool initialized = false;
            bounds = new Bounds(transform.position, Vector3.zero);
            // Inactive children are included.
            Renderer[] renderers = GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer == null) continue;
                // Only mesh renderers measure the body; other renderer kinds are skipped.
                if (!(renderer is MeshRenderer) && !(renderer is SkinnedMeshRenderer)) continue;
                string rendererName = renderer.gameObject.name;
                if (rendererName.IndexOf("sword", StringComparison.OrdinalIgnoreCase) >= 0
                 || rendererName.IndexOf("weapon", StringComparison.OrdinalIgnoreCase) >= 0
                 || rendererName.IndexOf("marker", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    continue; // Weapons and markers are not part of the body.
                }
                // The first renderer seeds the bounds, so the zero-size box at the model origin is
                // not swept into the union.
                if (!initialized)
                {
                    bounds = renderer.bounds;
                    initialized = true;
                }
                else
                {
                    bounds.Encapsulate(renderer.bounds);
                }
            }
            // False when no renderer qualified; the caller then uses its default box.
            return initialized;
        }

        private static Component FindComponentInParents(Transform start, Type componentType)
        {
            if (start == null || componentType == null) return null;
            for (Transform current = start; current != null; current = current.parent)
            {
                Component component = current.GetComponent(componentType);
                if (component != null) return component;
            }
            return null;
        }

        /// <summary>
        /// Returns the type from the first loaded assembly that has that full name, or null;
        /// throwOnError false keeps missing names quiet.
        /// </summary>
        private static Type FindLoadedType(string typeName)
        {
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < assemblies.Length; i++)
            {
                Type type = assemblies[i].GetType(typeName, false);
                if (type != null) return type;
            }
            return null;
        }

        /// <summary>
        /// Walks the class chain with DeclaredOnly so private members declared on base types are
        /// found, checking a field before a property at each level. A read that throws moves on to
        /// the next level, and a member whose value is null looks the same as a missing one.
        /// </summary>
        private static object ReadMember(object instance, string memberName)
        {
            if (instance == null) return null;
            for (Type type = instance.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo field = type.GetField(memberName, Flags | BindingFlags.DeclaredOnly);
                if (field != null)
                {
                    try { return field.GetValue(instance); } catch { }
                }
                PropertyInfo property = type.GetProperty(memberName, Flags | BindingFlags.DeclaredOnly);
                if (property != null)
                {
                    try { return property.GetValue(instance, null); } catch { }
                }
            }
            return null;
        }

        /// <summary>
        /// All eight corners are transformed because a rotated box's min and max alone do not bound
        /// it; the result is axis-aligned in the target's local space and in its scaled units.
        /// </summary>
        private static Bounds WorldBoundsToLocal(Bounds worldBounds, Transform target)
        {
            Vector3 min = worldBounds.min;
            Vector3 max = worldBounds.max;
            Vector3[] corners = new Vector3[]
            {
                new Vector3(min.x, min.y, min.z), new Vector3(min.x, min.y, max.z),
                new Vector3(min.x, max.y, min.z), new Vector3(min.x, max.y, max.z),
                new Vector3(max.x, min.y, min.z), new Vector3(max.x, min.y, max.z),
                new Vector3(max.x, max.y, min.z), new Vector3(max.x, max.y, max.z)
            };
            Bounds local = new Bounds(target.InverseTransformPoint(corners[0]), Vector3.zero);
            for (int i = 1; i < corners.Length; i++)
            {
                local.Encapsulate(target.InverseTransformPoint(corners[i]));
            }
            return local;
        }
    }
}
