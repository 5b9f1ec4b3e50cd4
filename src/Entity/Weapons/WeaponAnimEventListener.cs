/*
 * AttackRecoilParams is a plain recoil data class defaulting to a 0.5 duration and zero ranges.
 * Each public method of the listener relays a call to the WeaponModel obtained by casting the
 * inherited target. It does nothing when that target is missing, destroyed or of another type, so
 * events arriving before a model is bound are dropped.
 */
using UnityEngine;

namespace Elnevel.Entity.Weapons
{
	[System.Serializable]
	public class AttackRecoilParams
	{
		public bool enabled = false;
		public float duration = 0.5f;
		public Vector2 rangeMin = Vector2.zero;
		public Vector2 rangeMax = Vector2.zero;
	}

	public class WeaponAnimEventListener : EntityModelAnimListener
	{
		/// <summary>
		/// The 'as' cast yields null for any other model type, so each handler's Unity boolean
		/// check also filters out a wrong target type.
		/// </summary>
		private WeaponModel WeaponModel => target as WeaponModel;

		public void OnShowWeapon(int value)
		{
			if (WeaponModel)
				WeaponModel.ShowWeapon(value);
		}

		/// <summary>
		/// Object is UnityEngine.Object here, and it is passed to the model unchanged.
		/// </summary>
		public void OnCycleChambers(Object obj)
		{
			if (WeaponModel)
				WeaponModel.OnCycleChambers(obj);
		}

		public void OnEjectChambers(Object obj)
		{
			if (WeaponModel)
				WeaponModel.OnEjectChambers(obj);
		}

		public void OnTurnCylinder(Object obj)
		{
			if (WeaponModel)
				WeaponModel.OnTurnCylinder(obj);
		}

		/// <summary>
		/// Unlike the other handlers this one takes no argument and always sets the feed cartridges
		/// to Loaded.
		/// </summary>
		public void OnShowFeedCartridges()
		{
			if (WeaponModel)
				WeaponModel.SetFeedCartridges(WeaponChamberStates.Loaded);
		}

		public void OnChangeAmmoType()
		{
			if (WeaponModel)
				WeaponModel.OnChangeAmmoType();
		}

		public void OnReloadInsert(int ammoCount)
		{
			if (WeaponModel)
				WeaponModel.OnReloadInsert(ammoCount);
		}

		public void OnReloadFeed(int ammoCount)
		{
			if (WeaponModel)
				WeaponModel.OnReloadFeed(ammoCount);
		}

		public void SetStatusBar(float percentage)
		{
			if (WeaponModel)
				WeaponModel.SetStatusBar(percentage);
		}

		public void SetStatusBarTarget(float percentage)
		{
			if (WeaponModel)
				WeaponModel.SetStatusBarTarget(percentage);
		}

		public void ResetStatusBar()
		{
			if (WeaponModel)
				WeaponModel.ResetStatusBar();
		}

		public void OnStateFinished()
		{
			if (WeaponModel)
				WeaponModel.OnStateFinished();
		}
	}
}
