/*
 * Runs research on a linked ResearchItemReceptacle when a player interacts with the lens,
 * optionally animating a hinge transform while it does. A press of Interact or PrimaryFire calls
 * StartResearch, which asks the receptacle whether the instigator may research. If so, the
 * research sequence plays, its last segment calls Research, and Research plays the return
 * sequence, whose last segment calls EndResearch. Without animation the same steps run in one
 * call. OnUpdate advances whichever sequence is running, and ShouldSleep keeps the entity awake
 * only while one runs.
 */
using UnityEngine;

using Elnevel.Entity;
using Elnevel.Players;
using Elnevel.Animation;
using Elnevel.World;

namespace Elnevel.Research
{
    public class ResearchLens : EntityBehaviour
    {
        /// <summary>
        /// Receptacle whose item is researched; OnInitialize links it back to this lens, and
        /// SetTarget can replace it at runtime.
        /// </summary>
        [SerializeField, Space(20)]
        ResearchItemReceptacle targetResearchReceptacle;

        /// <summary>
        /// Transform that both animation sequences move.
        /// </summary>
        [SerializeField, Header("Research Animation")]
        Transform               lensHinge;

        /// <summary>
        /// Segments played by StartResearch; CacheAnimation rewires its last segment to call
        /// Research.
        /// </summary>
        [SerializeField]
        TransformAnimationBuilder researchAnimationBuilder;

        /// <summary>
        /// Segments played after Research; CacheAnimation rewires its last segment to call
        /// EndResearch.
        /// </summary>
        [SerializeField]
        TransformAnimationBuilder returnAnimationBuilder;
        
        /// <summary>
        /// HasCachedAnimation and hasAnimation are tested first, so the sequence fields are never
        /// read while CacheAnimation has not yet built them.
        /// </summary>
        public bool     InResearchAnimation { get { return HasCachedAnimation && hasAnimation && researchSequence.IsRunning; } }
        public bool     InReturnAnimation   { get { return HasCachedAnimation && hasAnimation && returnSequence.IsRunning; } }

        /// <summary>
        /// False until the first StartResearch that passes the receptacle check; it stays true
        /// afterwards even when no sequences were built.
        /// </summary>
        bool            HasCachedAnimation { get; set; }

        TransformAnimationSequence  researchSequence;
        TransformAnimationSequence  returnSequence;

        ResearchTable   owner;
        /// <summary>
        /// Set by CacheAnimation; true only when both builders had at least one segment.
        /// </summary>
        bool            hasAnimation;
        bool            isResearching;
        bool            canResearch;

        protected override void     OnInitialize()
        {
            base.OnInitialize();

            if (targetResearchReceptacle)
            {
                targetResearchReceptacle.SetResearchLens(this);
            }

            // The lens starts with selection disabled, and nothing in this class turns it back on.
            SetResearchAvailable(false);

            // Add the player input listener for interaction.
            if (base.model && base.model.Interaction)
            {
                InteractionEvent    interactionEvent = new InteractionEvent();
                // One event object carries StartResearch and is registered for both actions below,
                // so either button starts the same research.
                interactionEvent.AddListener(StartResearch);

                Input.InputParams   inputParams = new Input.InputParams() {
                    action = Input.InputActions.Interact,
                    inputType = Input.InputActivateTypes.Press
                };

                base.model.Interaction.AddInputEvent(inputParams, interactionEvent);

                // Only the action changes; the press activation type set above is kept for the
                // second binding.
                inputParams.action = Input.InputActions.PrimaryFire;
                base.model.Interaction.AddInputEvent(inputParams, interactionEvent);
            }
        }

        public void                 SetOwner(ResearchTable owner)
        {
            this.owner = owner;
        }

        protected override void     OnUpdate(float deltaTime)
        {
            // A sequence only advances while it is running; the Wake calls in StartResearch and
            // Research keep these updates coming.
            if (InResearchAnimation)
            {
                researchSequence.Update(deltaTime);
            }

            if (InReturnAnimation)
            {
                returnSequence.Update(deltaTime);
            }
        }

        /// <summary>
        /// Returning false while either sequence runs keeps OnUpdate ticking until the animation
        /// finishes.
        /// </summary>
        protected override bool     ShouldSleep()
        {
            if (InResearchAnimation)
            {
                return false;
            }

            if (InReturnAnimation)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Built lazily and once. If either builder is empty the lens skips animation, and
        /// StartResearch calls Research and EndResearch directly.
        /// </summary>
        void                        CacheAnimation()
        {
            // The sequences are only built when both builders have segments.
            if (researchAnimationBuilder.SegmentCount == 0 || returnAnimationBuilder.SegmentCount == 0)
            {
                hasAnimation = false;
            }
            else
            {
                // Both sequences drive the same hinge transform.
                researchSequence = new TransformAnimationSequence(lensHinge, researchAnimationBuilder);

                // Update the end of the research sequence to call back into this class for the research step.
                    int segmentsMax = researchSequence.SegmentCount - 1;
                    // Example: a builder with three segments gives segmentsMax 2, so the callback
                    // goes on the segment at index 2, which is fetched, given the callback and
                    // written back with SetSegment.
                    TransformAnimationSequence.AnimationSegment tempSegment = researchSequence.GetSegment(segmentsMax);
                    tempSegment.OnCompleteDynamic = Research;
                    researchSequence.SetSegment(segmentsMax, tempSegment);

                // Setup the return animation the same, but with a separate callback.
                returnSequence = new TransformAnimationSequence(lensHinge, returnAnimationBuilder);
                    segmentsMax = returnSequence.SegmentCount - 1;
                    tempSegment = returnSequence.GetSegment(segmentsMax);
                    tempSegment.OnCompleteDynamic = EndResearch;
                    returnSequence.SetSegment(segmentsMax, tempSegment);

                hasAnimation = true;
            }

            // Set even when no sequences were built, so the builder check runs only once per lens.
            HasCachedAnimation = true;
        }

        public void                 StartResearch(GameObject instigator)
        {
            // First do a check to confirm that the instigator can make use of data here.
            if (!targetResearchReceptacle.CanResearchItem(instigator))
            {
                // A refused attempt leaves isResearching, selection and the animation cache
                // untouched.
                return;
            }

            isResearching = true;
            // Selection stays off for the whole cycle, so the lens can't be picked again
            // mid-research.
            SetResearchAvailable(false);

            if (!HasCachedAnimation)
            {
                CacheAnimation();
            }

            if (hasAnimation)
            {
                if (targetResearchReceptacle)
                {
                    // Only the animated path tells the receptacle that research has started; the
                    // other path goes straight to Research.
                    targetResearchReceptacle.StartResearch(instigator);
                }

                // The final segment's Research callback receives this same instigator.
                researchSequence.SetInstigator(instigator);
                researchSequence.Play();

                // Without Wake the entity could stay asleep and OnUpdate would never advance the
                // sequence.
                Wake();
            }
            else
            {
                // Research runs now and, through its own else branch, EndResearch too, all within
                // this call.
                Research(instigator);
            }
        }

        public void                 Research(GameObject instigator)
        {
            if (targetResearchReceptacle)
            {
                // The receptacle does the actual research between the research and return
                // animations.
                targetResearchReceptacle.Research(instigator);
            }

            if (hasAnimation)
            {
                returnSequence.SetInstigator(instigator);
                returnSequence.Play();
                Wake();
            }
            else
            {
                EndResearch(instigator);
            }
        }

        public void                 EndResearch(GameObject instigator)
        {
            // The researching flag clears, but selection stays off until a later
            // SetResearchAvailable(true).
            isResearching = false;
            SetResearchAvailable(false);
        }

        public void                 SetTarget(ResearchItemReceptacle target)
        {
            // Passing the current receptacle does nothing, so it isn't unlinked and relinked.
            if (target == targetResearchReceptacle)
            {
                return;
            }

            if (targetResearchReceptacle)
            {
                // ResetTarget also clears the interaction's dynamic action list before the new
                // receptacle is linked.
                ResetTarget();
            }

            targetResearchReceptacle = target;
            targetResearchReceptacle.SetResearchLens(this);
        }

        public void                 ResetTarget()
        {
            // Remove the player input listener for interaction.
            if (base.model && base.model.Interaction)
            {
                base.model.Interaction.ClearDynamicActionList();
            }

            targetResearchReceptacle = null;
        }

        public void                 SetResearchAvailable(bool enabled)
        {
            canResearch = enabled;

            if (base.model && base.model.Interaction)
            {
                base.model.Interaction.SetSelectable(enabled);
            }
        }

        bool    isUsable = true;
        public void                 SetUsable(bool usable)
        {
            // Passing false turns selection off at once; passing true only records the flag and
            // leaves selection as it is.
            isUsable = usable;

            if (!usable)
            {   
                if (base.model && base.model.Interaction)
                {
                    base.model.Interaction.SetSelectable(usable);
                }
            }
        }
    }

}
