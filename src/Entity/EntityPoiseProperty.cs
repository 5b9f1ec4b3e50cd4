/*
 * Inspector settings for poise. It holds an enable switch (off by default) and a maximum (100 by
 * default). It also holds recovery delay, tick time and tick amount (defaults 5, 3 and 25) and a
 * break cooldown (0 by default). The class only stores and exposes these values.
 */
using System;
using UnityEngine;

namespace Elnevel.Entity
{
    [Serializable]
    public class EntityPoiseProperty
    {
        [SerializeField] private bool enabled;
        [SerializeField] private int amountMax = 100;
        [SerializeField] private float recoveryDelayTime = 5f;
        [SerializeField] private float recoveryTickTime = 3f;
        [SerializeField] private int recoveryTickAmount = 25;
        [SerializeField] private float breakCooldown;

        public bool Enabled => enabled;
        public int AmountMax => amountMax;
        public float RecoveryDelayTime => recoveryDelayTime;
        public float RecoveryTickTime => recoveryTickTime;
        public int RecoveryTickAmount => recoveryTickAmount;
        public float BreakCooldown => breakCooldown;
    }
}
