/*
 * Serves as the base asset for AI action sequences. It holds the update timing, speed, move speed
 * and animation settings that a sequence shares with its states, along with the events to play on
 * interruption. Its state accessors are empty; subclasses override them to give out AIActionState
 * assets by index. The sequence id is turned into a PropertyName on first read and cached until
 * the asset is edited in the inspector.
 */
using System;
using UnityEngine;
using UnityEngine.Serialization;

namespace Elnevel.Entity.AI
{
    // Base class for an AI animation sequence.
    public class AIActionSequence : ScriptableObject
    {
        [SerializeField] private UpdateFrameTypes updateType = UpdateFrameTypes.Update;
        [SerializeField] private string sequenceId;
        [SerializeField] private float speed = 1.0f;
        [SerializeField, Min(0)] private float moveSpeedMod = 1.0f;

        [Header("Animation")]
        [SerializeField] private bool playAnimation = true;
        [SerializeField] private bool blendAnimation = false;
        /// <summary>
        /// FormerlySerializedAs makes Unity load data saved under the name animationIndex into this
        /// field.
        /// </summary>
        [SerializeField, FormerlySerializedAs("animationIndex")] private int animationIndexMin;
        [SerializeField] private int animationIndexMax;

        [SerializeField, Tooltip("Events to play if the sequence is interrupted.")] private EntityAnimEventAsset[] interruptEvents = Array.Empty<EntityAnimEventAsset>();

        private PropertyName sequencePropertyId;
        public PropertyName SequenceId => GetPropertyId();
        public UpdateFrameTypes UpdateType => updateType;
        public bool PlayAnimation => playAnimation;
        public bool BlendAnimation => blendAnimation;
        /// <summary>
        /// When min equals max, the value comes back directly with no random call. Otherwise both
        /// bounds go to MathHelper.RandomInt with a third argument of true, so each read can give a
        /// different index.
        /// </summary>
        public int AnimationIndex => animationIndexMin == animationIndexMax ? animationIndexMin : MathHelper.RandomInt(animationIndexMin, animationIndexMax, true);
        public float Speed => speed;
        public float MoveSpeedMod => moveSpeedMod;
        public int InterruptEventCount => interruptEvents == null ? 0 : interruptEvents.Length;
        public EntityAnimEventAsset[] InterruptEvents => interruptEvents;

        /// <summary>
        /// Unity does not serialize this auto-property, so the flag starts false on each load and
        /// the id is rebuilt on the first read.
        /// </summary>
        private bool HasPropertyId { get; set; }

        private void OnValidate()
        {
            // Dropping the cache after inspector edits makes a changed sequenceId take effect on
            // the next SequenceId read.
            if (HasPropertyId)
            {
                ClearPropertyId();
            }
        }

        private PropertyName GetPropertyId()
        {
            if (!HasPropertyId)
            {
                // A null or empty id falls back to the asset's instance ID, converted to a
                // PropertyName, so an unnamed sequence still gets its own key within a session.
                sequencePropertyId = string.IsNullOrEmpty(sequenceId) ? GetInstanceID() : new PropertyName(sequenceId);
                HasPropertyId = true;
            }
            return sequencePropertyId;
        }

        private void ClearPropertyId()
        {
            sequencePropertyId = default;
            HasPropertyId = false;
        }

        // Getters
        public virtual int GetStateCount()
        {
            // The base sequence has no states, so the getters below always report none.
            return 0;
        }

        // Get the next state.
        public virtual AIActionState GetState(int index)
        {
            return null;
        }

        // Get the next state.
        public virtual bool TryGetState(int index, out AIActionState state)
        {
            state = null;
            return false;
        }

        // Get the next valid state.
        public virtual bool TryGetNextState(AIActionState lastState, out AIActionState nextState, ref int index)
        {
            nextState = null;
            return false;
        }
    }
}
