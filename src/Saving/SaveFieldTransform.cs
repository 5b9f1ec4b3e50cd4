/*
 * Stores a transform as world position, Euler rotation in degrees and local scale. Constructors
 * take a Transform, a quaternion or Euler angles, and convert quaternions through eulerAngles.
 * Clear resets the value to the identity pose.
 */
using UnityEngine;

namespace Elnevel.Saving
{
	public struct SaveFieldTransform
	{
		public Vector3 position;
		public Vector3 rotation;
		public Vector3 scale;

		public SaveFieldTransform(Transform transform)
		{
			// Position is world space while scale is local, so a parented object's scale is not
			// its world scale.
			position = transform.position;
			rotation = transform.rotation.eulerAngles;
			scale = transform.localScale;
		}

		public SaveFieldTransform(Vector3 position, Quaternion rotation, Vector3 scale)
		{
			this.position = position;
			this.rotation = rotation.eulerAngles;
			this.scale = scale;
		}

		public SaveFieldTransform(Vector3 position, Vector3 rotation, Vector3 scale)
		{
			this.position = position;
			this.rotation = rotation;
			this.scale = scale;
		}

		public void Clear()
		{
			position.x = 0f;
			position.y = 0f;
			position.z = 0f;

			rotation.x = 0f;
			rotation.y = 0f;
			rotation.z = 0f;

			// Scale resets to 1 rather than 0, so a cleared value is a usable identity transform.
			scale.x = 1f;
			scale.y = 1f;
			scale.z = 1f;
		}
	}
}
