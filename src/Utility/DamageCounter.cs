/*
 * Accumulates damage and shows the running total and a damage-per-second figure on two optional
 * text meshes. AddDamage adds to the total and refreshes both texts. Update advances the DPS clock
 * and, when enabled, two idle timers: one clears the total and one restarts the DPS clock. The
 * prolong flags make each hit restart those timers, so a reset only happens after a quiet spell.
 */
using TMPro;
using UnityEngine;

namespace Elnevel.Utility
{
    public class DamageCounter : MonoBehaviour
    {
        public float damageResetTime = 5;
        public float dpsResetTime = 5;
        public bool resetDamage;
        public bool resetDPS;
        public bool prolongDamageReset;
        public bool prolongDPSReset;
        public TextMeshPro damageTextMesh;
        public TextMeshPro dpsTextMesh;

        private float currentDamageCount;
        private float currentDamageResetTime;
        private float currentDPSResetTime;
        private float currentLifetime;        
        private float currentDPSTime;

        public float DamagePerSecond
        {
            // Divides by the elapsed DPS time, clamped to at least 0.0001 s, and rounds to two
            // decimals: 250 damage over 4 s gives 62.5.
            get => Mathf.Round((currentDamageCount / Mathf.Clamp(currentDPSTime, 0.0001f, 100000f))*100)/100;
        }

        void Start()
        {
            if (damageTextMesh)
                damageTextMesh.text = "0";

            if (dpsTextMesh)
                dpsTextMesh.text = "0";
        }

        void Update()
        {
            currentDPSTime += Time.deltaTime;
            currentLifetime += Time.deltaTime;

            // The timer only advances while resetDamage is on. Once it reaches damageResetTime,
            // the next frame clears the total and restarts the timer.
            if (resetDamage)
            {
                if (currentDamageResetTime < damageResetTime)
                {
                    currentDamageResetTime += Time.deltaTime;
                }
                else
                {
                    currentDamageCount = 0;
                    currentDamageResetTime = 0;

                    if (damageTextMesh)
                        damageTextMesh.text = currentDamageCount.ToString();
                }
            }

            // Restarting the DPS clock leaves the damage total untouched, so the figure shown
            // right after a reset is the whole total divided by one second.
            if (resetDPS)
            {
                if (currentDPSResetTime < dpsResetTime)
                {
                    currentDPSResetTime += Time.deltaTime;
                }
                else
                {
                    // Once the timer has expired, DPS time goes back to 1 s and the timer
                    // starts counting again.
                    currentDPSTime = 1;
                    currentDPSResetTime = 0;

                    if (dpsTextMesh)
                        dpsTextMesh.text = DamagePerSecond.ToString();
                }
            }
        }

        public void AddDamage(float amount)
        {
            currentDamageCount += amount;
            if (damageTextMesh)
                damageTextMesh.text = currentDamageCount.ToString();

            if (dpsTextMesh)
                dpsTextMesh.text = DamagePerSecond.ToString();

            // With prolongDamageReset on, a 5 s reset time and a hit every 3 s mean the total is
            // never cleared.
            if (prolongDamageReset)
                currentDamageResetTime = 0;

            if (prolongDPSReset)
                currentDPSResetTime = 0;
        }
    }
}
