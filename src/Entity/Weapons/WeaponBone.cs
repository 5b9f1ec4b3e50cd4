/*
 * Serializable named bone reference that pairs a lookup name with a Transform and an attach
 * rotation; the constructor leaves attachRotation at Vector3.zero.
 */
using UnityEngine;

namespace Elnevel.Entity.Weapons
{
	[System.Serializable]
	public class WeaponBone
	{
		public string BoneName { get { return name; } }
		public Transform Transform { get { return transform; } }
		public Vector3 AttachRotation { get { return attachRotation; } }

		public WeaponBone(string name, Transform transform)
		{
			this.name = name;
			this.transform = transform;
		}

		[SerializeField] private string name;
		[SerializeField] private Transform transform;
		[SerializeField] private Vector3 attachRotation;
	}
}
