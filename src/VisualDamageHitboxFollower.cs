/*
 * Places this object at a box center given in the source's local space, copies the source's
 * rotation, and sizes the collider so its world size matches that local box scaled by the source.
 */
using UnityEngine;

namespace FanRunnerTestClone
{
    /// <summary>Keeps a box collider aligned with a box given in a source transform's local space.</summary>
    internal sealed class VisualDamageHitboxFollower : MonoBehaviour
    {
        [SerializeField] private Transform _source;
        [SerializeField] private Vector3 _localCenter;
        [SerializeField] private Vector3 _localSize;
        [SerializeField] private BoxCollider _box;

        public void Initialize(Transform source, Vector3 localCenter, Vector3 localSize, BoxCollider box)
        {
            _source = source;
            _localCenter = localCenter;
            _localSize = localSize;
            _box = box;
            // Applies once right away so the box is in place before the first LateUpdate.
            LateUpdate();
        }

        private void LateUpdate()
        {
            if (_source == null || _box == null) return;
            transform.position = _source.TransformPoint(_localCenter);
            transform.rotation = _source.rotation;
            Vector3 sourceScale = _source.lossyScale;
            Vector3 childScale = transform.lossyScale;
            _box.center = Vector3.zero;
            // Divides out this object's own scale, floored at 0.0001; with the box on this object,
            // local size 1, source scale 2 and own scale 0.5 give size 4, a world size of 2.
            _box.size = new Vector3(
                _localSize.x * Mathf.Abs(sourceScale.x) / Mathf.Max(0.0001f, Mathf.Abs(childScale.x)),
                _localSize.y * Mathf.Abs(sourceScale.y) / Mathf.Max(0.0001f, Mathf.Abs(childScale.y)),
                _localSize.z * Mathf.Abs(sourceScale.z) / Mathf.Max(0.0001f, Mathf.Abs(childScale.z)));
        }
    }
}
