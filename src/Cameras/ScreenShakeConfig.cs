using UnityEngine;
using Elnevel;

namespace Elnevel.Cameras
{
	/// <summary>
	/// Config bundle for view wobble / involuntary camera shake type moves
	/// </summary>
	[CreateAssetMenu(fileName = "ScreenShake", menuName = "Entity/Player/Camera/Screen Shake")]
	public class ScreenShakeConfig : ScriptableObject
	{
		#region Public interface

		/// <summary>
		/// Randomize?
		/// </summary>
		public bool Randomize
		{
			get { return randomize; }
		}
		/// <summary>
		/// Direction
		/// </summary>
		public Vector3 Direction
		{
			get
			{
				// Random direction 
				if (randomize)
					return new Vector3(direction.x * MathHelper.RandomSign(), direction.y * MathHelper.RandomSign(), direction.z * MathHelper.RandomSign());

				return direction;
			}
		}
		/// <summary>
		/// Overall bounce strength
		/// </summary>
		public float Strength
		{
			get
			{
				// Equal bounds skip the random call, so a fixed strength is always returned
				// exactly.
				if (strengthMin == strengthMax)
				{
					return strengthMin;
				}

				// Random value betrween min and max
				return MathHelper.RandomFloat(strengthMin, strengthMax);
			}
		}
		/// <summary>
		/// Duration in secs
		/// </summary>
		public float Duration
		{
			get { return duration; }
		}


		#endregion

		#region Private members

		[SerializeField]
		private Vector3 direction = new Vector3(0.5f, 1, 0f);
		[SerializeField]
		private bool randomize = true;
		[SerializeField]
		private float strengthMin = 1;
		[SerializeField]
		private float strengthMax = 1;
		[SerializeField]
		private float duration = 0.5f;


		#endregion
	}
}
