/*
 * Puts the LightSource on the same object where ThunderController can find it; it is fetched in
 * Awake.
 */
using UnityEngine;
using Elnevel.World.Lighting;

namespace Elnevel.World.Weather
{
    public class ThunderLight : MonoBehaviour
    {
        private LightSource lightSource;

        public LightSource LightSource { get { return lightSource; } }

        void Awake()
        {
            lightSource = GetComponent<LightSource>();
        }
    }
}
