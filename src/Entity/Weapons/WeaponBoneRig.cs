/*
 * Lookup of serialized WeaponBones by name, built on the first call to any accessor. An unknown
 * name falls back to the bone stored under the key "root". A root can be installed by SetRootBone
 * or by a serialized bone with that name. GetRootBone throws KeyNotFoundException when neither
 * exists.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Elnevel.Entity.Weapons
{
	[System.Serializable]
	public class WeaponBoneRig
	{
		private const string rootKey = "root";

		[SerializeField] private WeaponBone[] bones;

		private bool initialized;
		private Dictionary<string, WeaponBone> boneDict;

		public void Initialize()
		{
			// Each call builds a new dictionary, so calling Initialize again drops any root added
			// earlier through SetRootBone.
			boneDict = new Dictionary<string, WeaponBone>();
			initialized = true;

			if (bones.Length > 0)
			{
				foreach (WeaponBone bone in bones)
				{
					// Bones with empty names are skipped; when two bones share a name, the later
					// one replaces the earlier.
					if (bone.BoneName != string.Empty)
					{
						boneDict[bone.BoneName] = bone;
					}
				}
			}
		}

		/// <summary>
		/// On a miss it returns false but still sets bone to the root, so callers get a usable
		/// fallback.
		/// </summary>
		public bool TryGetBone(string name, out WeaponBone bone)
		{
			if (!initialized)
			{
				Initialize();
			}

			if (!boneDict.TryGetValue(name, out bone))
			{
				bone = GetRootBone();
				return false;
			}

			return true;
		}

		public WeaponBone GetBone(string name)
		{
			if (!initialized)
			{
				Initialize();
			}

			WeaponBone bone;
			if (!boneDict.TryGetValue(name, out bone))
			{
				bone = GetRootBone();
			}

			return bone;
		}

		public void SetRootBone(Transform transform)
		{
			SetRootBone(new WeaponBone(rootKey, transform));
		}

		public void SetRootBone(WeaponBone bone)
		{
			if (!initialized)
			{
				Initialize();
			}

			boneDict[rootKey] = bone;
		}

		public WeaponBone GetRootBone()
		{
			if (!initialized)
			{
				Initialize();
			}

			return boneDict[rootKey];
		}
	}
}
