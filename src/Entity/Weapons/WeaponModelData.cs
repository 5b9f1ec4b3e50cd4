/*
 * Serializable struct holding a turn index and an array of per-loader data.
 */
using System;
using UnityEngine;

namespace Elnevel.Entity.Weapons
{
	[Serializable]
	public struct WeaponModelData
	{
		public int turnIndex;
		public WeaponLoaderData[] loaders;


		public int LoaderCount => loaders == null ? 0 : loaders.Length;


		public WeaponModelData(int loaderCount)
		{
			turnIndex = 0;
			// A count of zero or below leaves loaders null rather than allocating an empty array,
			// which is why LoaderCount checks for null.
			loaders = loaderCount > 0 ? new WeaponLoaderData[loaderCount] : null;
		}
	}
}
