/*
 * Clears a trail each time its object is enabled by dropping the trail time to zero for one frame
 * and then restoring the time cached in Awake.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Elnevel.Utility
{
    [RequireComponent(typeof(TrailRenderer))]
    public class TrailRendererHelper : MonoBehaviour
    {
        private TrailRenderer trailRenderer;
        private float time;

        private void Awake()
        {
            trailRenderer = gameObject.GetComponent<TrailRenderer>();
            time = trailRenderer.time;
        }

        private void OnEnable()
        {
            if (trailRenderer == null) { return; }

            StartCoroutine(ResetTrail());
        }

        /// <summary>
        /// With time at 0, every existing trail point expires at once, so no segment links the old
        /// position to the new one.
        /// </summary>
        private IEnumerator ResetTrail()
        {
            trailRenderer.time = 0;
            yield return new WaitForEndOfFrame();
            trailRenderer.time = time;
        }
    }
}
