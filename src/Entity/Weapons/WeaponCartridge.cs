using Elnevel.Rendering;
using UnityEngine;

namespace Elnevel.Entity.Weapons
{
	public class WeaponCartridge : MonoBehaviour
	{
		[SerializeField] private Transform cartridgeTransform;
		[SerializeField] private RendererGroup[] rendererGroups;
		[SerializeField] private int groupIndex;
		[SerializeField] private int rendererIndex;
		[SerializeField] private int materialIndex;
		[SerializeField] private Light glowLight;

		/// <summary>
		/// Starts at 0 until SetAmmoType picks a group.
		/// </summary>
		private int currentGroupIndex;
		private WeaponChamberStates currentState;

		/// <summary>
		/// Only the current group can show, and only while loaded; every other group is forced
		/// hidden.
		/// </summary>
		public void SetRendered(bool rendered)
		{
			// Enable/disable cartridge model.
			if (rendererGroups.Length > 0)
			{
				for (int i = 0; i < rendererGroups.Length; i++)
				{
					if (rendererGroups[i] != null)
					{
						if (i == currentGroupIndex)
						{
							rendererGroups[i].SetRendered(rendered && currentState == WeaponChamberStates.Loaded);
						}
						else
						{
							rendererGroups[i].SetRendered(false);
						}
					}
				}
			}

			// Enable/disable the glow light to sync with the cartridge model.
			if (glowLight)
			{
				// Uses the same condition as the model, so the light never shows without the
				// cartridge.
				glowLight.enabled = (rendered && currentState == WeaponChamberStates.Loaded);
			}
		}

		/// <summary>
		/// Only the group matching the ammo's index is updated. If no index matches,
		/// currentGroupIndex keeps its old value, and a missing material keeps the existing one.
		/// </summary>
		public void SetAmmoType(WeaponAmmoTypeConfig ammoType)
		{
			// Set cartridge model's material based on the ammo type the chamber is currently set to.
			if (rendererGroups.Length > 0)
			{
				for (int i = 0; i < rendererGroups.Length; i++)
				{
					// An ammoType that is null throws here or at the light below.
					if (rendererGroups[i] != null && i == ammoType.RendererGroupIndex)
					{
						if (ammoType.ModelMaterial)
						{
							rendererGroups[i].SetMaterial(rendererIndex, materialIndex, ammoType.ModelMaterial);
						}

						currentGroupIndex = i;
					}
				}
			}

			// Apply glow light color.
			if (glowLight)
			{
				glowLight.color = ammoType.ModelLightColor;
			}
		}

		public void SetCartridgeState(WeaponChamberStates state)
		{
			currentState = state;
			RefreshCartridgeState();
		}

		/// <summary>
		/// The switch has no default, so any chamber state other than Empty, Casing or Loaded
		/// leaves the visuals untouched.
		/// </summary>
		public void RefreshCartridgeState()
		{
			switch (currentState)
			{
				case WeaponChamberStates.Empty:
				case WeaponChamberStates.Casing:
				{
					SetRendered(false);
					break;
				}

				case WeaponChamberStates.Loaded:
				{
					SetRendered(true);
					break;
				}
			}
		}
	}
}
