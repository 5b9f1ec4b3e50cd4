/*
 * Looks up per-model effects for AI alert levels. Each serialized entry pairs an inclusive range
 * of alert levels with blend shape settings and a sound asset. TryGetAlertLevelFX returns the
 * first entry whose range contains the given level.
 */
using System;
using Elnevel.Entity;
using Elnevel.Sound;
using UnityEngine;

namespace Elnevel.AI
{
    [CreateAssetMenu(fileName = "AIModel", menuName = "Entity/AI/Model")]
    public class AIModelConfig : ActorModelConfig
    {
        [Serializable]
        public class BlendShape
        {
            public int index;
            public float weight;
            public float time;
        }

        [Serializable]
        public class AlertLevelFX
        {
            public AIAlertLevel alertLevelMin;
            public AIAlertLevel alertLevelMax;
            public BlendShape[] blendShapes;
            public SoundAsset soundAsset;
        }

        [SerializeField] private AlertLevelFX[] alertLevelFX;

        public bool TryGetAlertLevelFX(AIAlertLevel alertLevel, out AlertLevelFX fx)
        {
            if (alertLevelFX.Length > 0)
            {
                for (int i = 0; i < alertLevelFX.Length; i++)
                {
                    // Entries are checked in array order, so where ranges overlap the earlier
                    // entry wins. When nothing matches, fx is null and the result is false.
                    if (alertLevel >= alertLevelFX[i].alertLevelMin && alertLevel <= alertLevelFX[i].alertLevelMax)
                    {
                        fx = alertLevelFX[i];
                        return true;
                    }
                }
            }

            fx = null;
            return false;
        }
    }
}
