/*
 * Drives a renderer's shader fill amount from an entity's health percentage. SetEntity subscribes
 * to the health component's percentage-change event and writes the current value at once. Each
 * later change sets a new target, and Update eases the fill from the previous value to the target
 * over changeTime seconds through a MaterialPropertyBlock. OnDestroy unsubscribes from the health
 * component.
 */
using UnityEngine;

namespace Elnevel.Entity
{
    public class EntityHealthBar : MonoBehaviour
    {
        [SerializeField] private Renderer renderer;
        [SerializeField] private float changeTime = 1.0f;
        private float fillPercentage;
        private float targetFillPercentage;
        private float lastFillPercentage;
        private float fillTimer;
        private static readonly int fillPropID = Shader.PropertyToID("_FillAmount");
        /// <summary>
        /// A property block sets this renderer's value without creating a separate material
        /// instance.
        /// </summary>
        private MaterialPropertyBlock block;
        private EntityHealth health;
        public float FillPercentage => fillPercentage;

        private void Awake()
        {
            block = new MaterialPropertyBlock();
        }

        public void SetEntity(EntityBehaviour entityBehaviour)
        {
            if (entityBehaviour && entityBehaviour.TryGetComponent(out health))
            {
                health.OnChangedPercentage += SetTargetFillAmount;
                fillPercentage = health.LifePercentage;
                // Reading the block first keeps any other properties already set on the renderer.
                renderer.GetPropertyBlock(block);
                block.SetFloat(fillPropID, fillPercentage);
                renderer.SetPropertyBlock(block);
            }
        }

        private void SetTargetFillAmount(float percentage)
        {
            // The start point is the fill currently shown, so a change mid-animation continues
            // from wherever the bar is.
            lastFillPercentage = fillPercentage;
            targetFillPercentage = percentage;

            // A changeTime of 0 or less skips the animation and jumps straight to the target.
            if (changeTime > 0.0f)
            {
                fillTimer = changeTime;
            }
            else
            {
                fillPercentage = targetFillPercentage;
                renderer.GetPropertyBlock(block);
                block.SetFloat(fillPropID, fillPercentage);
                renderer.SetPropertyBlock(block);
            }
        }

        private void Update()
        {
            if (fillTimer > 0.0f)
            {
                fillTimer -= Time.deltaTime;
                // With changeTime 1, last 0.8 and target 0.5, 0.25 s in the timer is 0.75 and the
                // fill is 0.725. Once the timer goes negative the factor exceeds 1, and Mathf.Lerp
                // clamps it so the fill lands exactly on the target.
                fillPercentage = Mathf.Lerp(lastFillPercentage, targetFillPercentage, changeTime > 0.0f ? 1.0f - fillTimer / changeTime : 1.0f);
                renderer.GetPropertyBlock(block);
                block.SetFloat(fillPropID, fillPercentage);
                renderer.SetPropertyBlock(block);
            }
        }

        private void OnDestroy()
        {
            if (health)
            {
                health.OnChangedPercentage -= SetTargetFillAmount;
            }
        }
    }
}
