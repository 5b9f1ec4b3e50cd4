/*
 * Serializable description of how to play one AI animation: which states, on which layer and blend
 * mode, and with what speed, start time, priority, wrap and transition settings. The string ids
 * set in the inspector are turned lazily into Animator hashes and a PropertyName the first time
 * any hashed getter runs. They stay cached until OnValidate clears them. When several animation
 * ids are listed, GetAnimationHash() picks one at random on each call.
 */
using Elnevel.Animation;
using UnityEngine;

namespace Elnevel.AI
{
	[System.Serializable]
	public class AIAnimationPlayProperty
	{
		[SerializeField]
		private string propertyId = null;

		[SerializeField]
		private AnimationPlayPropertyMode actionType;

		[SerializeField]
		private string[] animationIds = null;

		[SerializeField]
		private AnimationBlendLayerMode layerMode;

		[SerializeField]
		private AIAnimationLayerFlags layer = AIAnimationLayerFlags.Action;

		[SerializeField]
		private string layerPropertyId = null;

		[SerializeField]
		[EnumMask]
		private AnimationLayerActionFlags layerActionFlags = 0;

		[SerializeField]
		private string nodeId = null;

		[SerializeField]
		private AnimationWrapFlags wrapMode;

		[SerializeField]
		private Vector2 position = Vector2.zero;

		[SerializeField]
		private float speed = 1.0f;

		[SerializeField]
		private float time = 0.0f;

		[SerializeField]
		private int priority = 0;

		[SerializeField]
		private AnimationOrderFlags orderFlags;

		[SerializeField]
		[EnumMask]
		private AnimationBlendFlags blendFlags = 0;

		[SerializeField]
		private AnimationPlayableTransitionParams enterTransition = default;

		[SerializeField]
		private AnimationPlayableTransitionParams exitTransition = default;

		public string PropertyId => propertyId;

		public AnimationPlayPropertyMode ActionType => actionType;

		public AIAnimationLayerFlags Layer => layer;

		public AnimationBlendLayerMode LayerMode => layerMode;

		public int LayerPropertyId => GetLayerPropertyHash();

		public AnimationLayerActionFlags LayerActionFlags => layerActionFlags;

		public PropertyName NodeId => GetNodePropertyId();

		public AnimationWrapFlags WrapMode => wrapMode;

		public Vector2 Position => position;

		public float Speed => speed;

		public float Time => time;

		public int Priority => priority;

		public AnimationOrderFlags OrderFlags => orderFlags;

		public AnimationBlendFlags BlendFlags => blendFlags;

		public AnimationPlayableTransitionParams EnterTransition => enterTransition;

		public AnimationPlayableTransitionParams ExitTransition => exitTransition;

		/// <summary>
		/// Cached forms of animationIds, layerPropertyId and nodeId; they are valid only while
		/// HasAnimationIdHash is true.
		/// </summary>
		private int[] animationHash;
		private int layerPropertyHash;
		private PropertyName nodePropertyId;

		private bool HasAnimationIdHash { get; set; }

		/// <summary>
		/// Clears the cache only if it was built, so the next getter rehashes edited ids. This is a
		/// plain serializable class and not a MonoBehaviour, so Unity does not call this method on
		/// its own; the owning component must call it.
		/// </summary>
		public void OnValidate()
		{
			if (HasAnimationIdHash)
			{
				animationHash = null;
				layerPropertyHash = 0;
				nodePropertyId = 0;
				HasAnimationIdHash = false;
			}
		}

		/// <summary>
		/// Returns -1 when no ids are set and the only hash when there is one. With three ids the
		/// index comes from MathHelper.RandomInt(0, 3), so repeated calls can return different
		/// states.
		/// </summary>
		public int GetAnimationHash()
		{
			if (!HasAnimationIdHash)
			{
				CacheAnimationHash();
			}

			int index = 0;
			int length = animationHash.Length;

			if (length > 0)
			{
				if (length > 1)
				{
					index = MathHelper.RandomInt(0, length);
				}

				return animationHash[index];
			}

			return -1;
		}

		/// <summary>
		/// The index is used unchecked against the cached array, so callers must stay within the
		/// length of animationIds.
		/// </summary>
		public int GetAnimationHash(int index)
		{
			if(!HasAnimationIdHash)
			{
				CacheAnimationHash();
			}

			return animationHash[index];
		}

		public bool HasValidPropertyId(int propertyId)
		{
			if(!HasAnimationIdHash)
			{
				CacheAnimationHash();
			}

			// A zero on either side works as a wildcard: an unset layerPropertyId matches any
			// caller id, and a caller passing 0 matches any layer; otherwise the two hashes must
			// be equal.
			return layerPropertyHash == 0 || propertyId == 0 || layerPropertyHash == propertyId;
		}

		private int GetLayerPropertyHash()
		{
			if(!HasAnimationIdHash)
			{
				CacheAnimationHash();
			}

			return layerPropertyHash;
		}

		private PropertyName GetNodePropertyId()
		{
			if(!HasAnimationIdHash)
			{
				CacheAnimationHash();
			}

			return nodePropertyId;
		}

		private void CacheAnimationHash()
		{
			// Requires animationIds to be non-null.
			int numAnimations = animationIds.Length;
			animationHash = new int[numAnimations];
			for (int i = 0; i < numAnimations; i++)
			{
				string animationStateId = animationIds[i];
				// Blank entries store 0 instead of a hash of the empty string, so each position
				// still lines up with animationIds.
				int hash = !string.IsNullOrEmpty(animationStateId) ? Animator.StringToHash(animationStateId) : 0;

				animationHash[i] = hash;
			}

			layerPropertyHash = !string.IsNullOrEmpty(layerPropertyId) ? Animator.StringToHash(layerPropertyId) : 0;
			nodePropertyId = new PropertyName(nodeId);

			// The flag is set only after every cached value is filled.
			HasAnimationIdHash = true;
		}
	}
}
