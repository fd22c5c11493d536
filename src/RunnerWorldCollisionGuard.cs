/*
 * Clamps a clone's horizontal movement against world colliders after the movement has happened.
 * Each ResolveAfterMovement call compares the current position with the one saved on the previous
 * call and sweeps a capsule along that horizontal step. If a wall-like non-trigger collider lies
 * in the way, the object is pulled back to just short of it, keeping its current height. The saved
 * position and time are the only state between calls; the first call, or one after a long gap,
 * only records a baseline.
 */
using UnityEngine;

namespace FanRunnerTestClone
{
    /// <summary>
    /// Test-only movement safety for the spawned clone. This guard samples the movement that
    /// actually occurred and stops the clone before it crosses a non-trigger world collider.
    /// </summary>
    internal sealed class RunnerWorldCollisionGuard : MonoBehaviour
    {
        /// <summary>
        /// The capsule spans 0.01 to 1.75 above the origin: sphere centers at 0.30 and 1.46 with
        /// radius 0.29.
        /// </summary>
        private const float Radius = 0.29f;
        private const float LowerHeight = 0.30f;
        private const float UpperHeight = 1.46f;
        /// <summary>
        /// Horizontal steps longer than this are accepted unchecked and only rebase; so is any call
        /// more than 0.45 s after the last.
        /// </summary>
        private const float MaxStepDistance = 4.5f;
        private const float ResetAfterSeconds = 0.45f;

        private Vector3 _lastPosition;
        private float _lastCallTime;
        private bool _initialized;
        private bool _reportedBlock;

        public void ResolveAfterMovement()
        {
            float now = Time.time;
            Vector3 current = transform.position;
            if (!_initialized || now - _lastCallTime > ResetAfterSeconds)
            {
                _lastPosition = current;
                _lastCallTime = now;
                _initialized = true;
                return;
            }

            Vector3 delta = current - _lastPosition;
            // Height changes are dropped, so only horizontal travel is swept.
            delta.y = 0f;
            float distance = delta.magnitude;
            if (distance > MaxStepDistance)
            {
                _lastPosition = current;
                _lastCallTime = now;
                return;
            }

            // Steps under 0.001 skip the sweep but still rebase below.
            if (distance > 0.001f)
            {
                Vector3 direction = delta / distance;
                Vector3 lower = _lastPosition + Vector3.up * LowerHeight;
                Vector3 upper = _lastPosition + Vector3.up * UpperHeight;
                // Cast from the previous position over the step plus 0.04, on all layers, ignoring
                // triggers.
                RaycastHit[] hits = Physics.CapsuleCastAll(
                    lower,
                    upper,
                    Radius,
                    direction,
                    distance + 0.04f,
                    ~0,
                    QueryTriggerInteraction.Ignore);

                float nearest = float.MaxValue;
                Collider blockingCollider = null;
                for (int i = 0; i < hits.Length; i++)
                {
                    Collider collider = hits[i].collider;
                    if (collider == null || collider.isTrigger) continue;
                    // Skips this object's own colliders, its children's and any ancestor's.
                    if (collider.transform == transform || collider.transform.IsChildOf(transform) || transform.IsChildOf(collider.transform)) continue;
                    if (IsPlayerCollider(collider)) continue;
                    // Do not convert steep ground/ramps into wall blocks; only vertical/wall-ish hits stop horizontal movement.
                    if (hits[i].normal.y > 0.68f) continue;
                    if (hits[i].distance < nearest)
                    {
                        nearest = hits[i].distance;
                        blockingCollider = collider;
                    }
                }

                if (blockingCollider != null)
                {
                    // Stops 0.05 short of the nearest hit, kept within 0 and the step; a 0.5 step
                    // hitting at 0.3 is cut to 0.25.
                    float allowed = Mathf.Clamp(nearest - 0.05f, 0f, distance);
                    Vector3 clamped = _lastPosition + direction * allowed;
                    clamped.y = current.y;
                    transform.position = clamped;
                    // Logged once per component.
                    if (!_reportedBlock)
                    {
                        _reportedBlock = true;
                        Debug.Log($"[RunnerTestClone] Clone movement was clamped by world collider '{blockingCollider.name}'.");
                    }
                }
            }

            // The baseline is the possibly clamped position, so the next step is measured from
            // where the clone actually stands.
            _lastPosition = transform.position;
            _lastCallTime = now;
        }

        /// <summary>
        /// Any collider under a PlayerAvatar component is ignored. The type is looked up across
        /// loaded assemblies on each call, and if it is not found no collider counts as a player.
        /// </summary>
        private static bool IsPlayerCollider(Collider collider)
        {
            System.Type playerType = FindPlayerAvatarType();
            return playerType != null && collider != null && collider.GetComponentInParent(playerType) != null;
        }

        private static System.Type FindPlayerAvatarType()
        {
            foreach (var assembly in System.AppDomain.CurrentDomain.GetAssemblies())
            {
                var type = assembly.GetType("PlayerAvatar", false);
                if (type != null) return type;
            }
            return null;
        }
    }
}
