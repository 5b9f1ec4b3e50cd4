/*
 * Holds the settings for a field of view kick as an asset made from the editor's Create menu under
 * Configs/FX. Each value lives in a private serialized field, so it is set in the inspector and
 * saved with the asset. Code reads it only through the matching get-only property and cannot
 * change it at runtime.
 */
using UnityEngine;
using Elnevel;

namespace Elnevel.Cameras
{
	/// <summary>
	/// Config bundle for camera Field of View kicks
	/// </summary>
	[CreateAssetMenu(fileName = "FOVKick", menuName = "Configs/FX/FOV Kick", order = 40)]
	public class FOVKickConfig : ScriptableObject
	{
		public float Amount
		{
			get { return amount; }
		}
		public float DelayTime
		{
			get { return delayTime; }
		}
		public float FreezeTime
		{
			get { return freezeTime; }
		}
		public float Speed
		{
			get { return speed; }
		}
		public float ResetSpeed
		{
			get { return resetSpeed; }
		}
		public bool ResetOnly
		{
			get { return resetOnly; }
		}

		[SerializeField]
		private float amount;
		[SerializeField]
		private float delayTime;
		[SerializeField]
		private float freezeTime;
		[SerializeField]
		private float speed;
		[SerializeField]
		private float resetSpeed;
		[SerializeField]
		private bool resetOnly;
	}
}
