/*
 * Gathers fog occluders, which add themselves to a group from their own Awake, and shows or hides
 * all of them with one shared fade time. The list is created on the first registration; until then
 * ShowGroup and HideGroup do nothing. isShown starts out true, so Start hides the group only when
 * startVisible is false and at least one occluder has joined.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Elnevel.World.Weather
{
    public class FogOccluderGroup : MonoBehaviour
    {
        public bool startVisible;
        public float fadeTime = 1f;

        private bool initialized = false;
        private bool isShown = true;
        private List<FogOccluder> occluders;

        public bool IsShown { get { return isShown; } }

        void Start()
        {
            if (!startVisible && initialized)
            {
                HideGroup();
            }
        }

        public void AddOccluder(FogOccluder occluder)
        {
            if (!initialized)
            {
                occluders = new List<FogOccluder>();
                initialized = true;
            }

            // Adding the same occluder twice is ignored, so each one fades only once per call.
            if (!occluders.Contains(occluder))
            {
                occluders.Add(occluder);
            }
        }

        public void ShowGroup()
        {
            if (!initialized)
                return;

            // Fades run only when the state really changes, so calling this again does not restart
            // fades already in progress.
            if (!isShown && occluders.Count > 0)
            {
                for (int i = 0; i < occluders.Count; i++)
                {
                    occluders[i].FadeIn(fadeTime);
                }
            }

            isShown = true;
        }

        public void HideGroup()
        {
            if (!initialized)
                return;

            if (isShown && occluders.Count > 0)
            {
                for (int i = 0; i < occluders.Count; i++)
                {
                    occluders[i].FadeOut(fadeTime);
                }
            }

            isShown = false;
        }
    }
}
