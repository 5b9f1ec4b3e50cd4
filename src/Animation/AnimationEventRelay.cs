/*
 * MonoBehaviour whose public Play method plays its serialized play parameters on the assigned
 * animated model, and does nothing when no model is assigned.
 */
using Elnevel.Entity;
using UnityEngine;
using UnityEngine.Playables;

namespace Elnevel.Animation
{
	public class AnimationEventRelay : MonoBehaviour
	{
		[SerializeField] private Animator animator;
		[SerializeField] private EntityAnimatedModel animatedModel;
		[SerializeField] private AnimatorPlayParameters playParams;

		public void Play()
		{
			if (animatedModel)
			{
				animatedModel.PlayAnimation(playParams);
            }
		}
	}
}
