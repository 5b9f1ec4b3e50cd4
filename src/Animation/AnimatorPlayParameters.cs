/*
 * Serializable, read-only values naming an animator parameter by string id, with its parameter
 * type, a layer index and one bool, float and int value; AnimationController and
 * AnimationEventRelay pass it to EntityAnimatedModel.PlayAnimation.
 */
using System;
using UnityEngine;
using UnityEngine.Playables;

namespace Elnevel.Animation
{
	[Serializable]
	public struct AnimatorPlayParameters
	{
		[SerializeField] private string animationId;
		[SerializeField] private AnimatorParameterType animationVarType;
        [SerializeField] private int animationLayer;
		[SerializeField] private bool boolValue;
		[SerializeField] private float floatValue;
		[SerializeField] private int intValue;

        /// <summary>
        /// Only checks that the id is non-empty, not that the Animator has such a parameter.
        /// </summary>
        public bool HasValidId => !string.IsNullOrEmpty(animationId);
		
		public string AnimationId => animationId;
		public AnimatorParameterType AnimationVarType => animationVarType;
        public int AnimationLayer => animationLayer;
        public bool BoolValue => boolValue;
		public float FloatValue => floatValue;
		public int IntValue => intValue;
	}
}
