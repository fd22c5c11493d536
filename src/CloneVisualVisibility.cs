using System;
using UnityEngine;

namespace FanRunnerTestClone
{
    /// <summary>
    /// Reports whether any of the clone's enabled, active renderers is currently visible to a camera.
    /// </summary>
    internal sealed class CloneVisualVisibility : MonoBehaviour
    {
        /// <summary>
        /// Starts empty so IsVisibleToCamera returns false before Initialize.
        /// </summary>
        [SerializeField] private Renderer[] _renderers = Array.Empty<Renderer>();

        public void Initialize(Renderer[] renderers)
        {
            _renderers = renderers ?? Array.Empty<Renderer>();
        }

        public bool IsVisibleToCamera()
        {
            for (int i = 0; i < _renderers.Length; i++)
            {
                Renderer renderer = _renderers[i];
                // Destroyed, disabled or inactive renderers are skipped. isVisible is true for any
                // camera, not a particular one.
                if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy) continue;
                if (renderer.isVisible) return true;
            }
            return false;
        }
    }
}
