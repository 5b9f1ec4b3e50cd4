/*
 * Holds a weapon's chambers in a fixed order and answers queries about them. It saves and restores
 * chamber data as one WeaponChamberData per chamber in array order, and applies render and state
 * changes to every chamber. It also counts chambers by state or eject flags and finds chambers by
 * index, type, ammo, state or space. Most searches scan circularly from a start index: with 6
 * chambers, a start of 4 visits 4, 5, 0, 1, 2, 3 and returns the first match.
 */
using UnityEngine;

namespace Elnevel.Entity.Weapons
{
	public class WeaponLoader : MonoBehaviour
	{
		public bool ReverseLoad => reverseLoad;

		public int ChamberCount => chambers.Length;

		[SerializeField] private WeaponChamber[] chambers;
		[SerializeField] private bool reverseLoad;

		public WeaponChamber[] Chambers => chambers;

		public WeaponLoaderData CreateLoaderData()
		{
			WeaponLoaderData data = new WeaponLoaderData() { chambers = new WeaponChamberData[ChamberCount] };

			if (ChamberCount > 0)
			{
				for (int c = 0; c < ChamberCount; c++)
				{
					data.chambers[c] = GetChamber(c).CreateChamberData();
				}
			}

			return data;
		}

		/// <summary>
		/// data.chambers must hold at least ChamberCount entries in the same order, as
		/// CreateLoaderData builds them, and each entry is replaced by its refreshed copy.
		/// </summary>
		public WeaponLoaderData RefreshLoaderData(WeaponLoaderData data)
		{
			if (ChamberCount > 0)
			{
				for (int c = 0; c < ChamberCount; c++)
				{
					data.chambers[c] = GetChamber(c).RefreshChamberData(data.chambers[c]);
				}
			}

			return data;
		}

		/// <summary>
		/// Entries are applied by position, so the data must come from a loader with the same
		/// chamber layout.
		/// </summary>
		public void ApplyLoaderData(WeaponLoaderData data)
		{
			if (ChamberCount > 0)
			{
				for (int c = 0; c < ChamberCount; c++)
				{
					GetChamber(c).ApplyChamberData(data.chambers[c]);
				}
			}
		}

		public void SetRenderState(bool rendered)
		{
			foreach (WeaponChamber chamber in chambers)
			{
				chamber.SetRenderState(rendered);
			}
		}

		/// <summary>
		/// Stops at the first chamber that would eject.
		/// </summary>
		public bool ShouldEjectChambers(WeaponEjectFlags ejectFlags)
		{
			if (ChamberCount > 0)
			{
				foreach (WeaponChamber chamber in chambers)
				{
					if (chamber.ShouldEject(ejectFlags))
					{
						return true;
					}
				}
			}

			return false;
		}

		public bool HasChamberState(WeaponChamberStates state)
		{
			foreach (WeaponChamber chamber in chambers)
			{
				if (chamber.State == state)
				{
					return true;
				}
			}

			return false;
		}

		public int GetChamberStateCount(WeaponChamberStates state)
		{
			int count = 0;

			foreach (WeaponChamber chamber in chambers)
			{
				if (chamber.State == state)
				{
					count++;
				}
			}

			return count;
		}
		public int GetChamberCount(WeaponChamberStates state)
		{
			int count = 0;

			foreach (WeaponChamber chamber in chambers)
			{
				if(chamber.State == state)
				{
					count++;
				}
			}

			return count;
		}

		public int GetEjectableChamberCount(WeaponEjectFlags ejectFlags)
		{
			int count = 0;

			foreach (WeaponChamber chamber in chambers)
			{
				if (chamber.ShouldEject(ejectFlags))
				{
					count++;
				}
			}

			return count;
		}

		/// <summary>
		/// Returns null for any index outside the array instead of throwing.
		/// </summary>
		public WeaponChamber GetChamber(int index)
		{
			int count = ChamberCount;

			if (count > 0 && index >= 0 && index < count)
			{
				return chambers[index];
			}

			return null;
		}

		public bool TryGetChamber(int index, out WeaponChamber chamber)
		{
			if (chambers.Length > 0 && index >= 0 && index < chambers.Length)
			{
				chamber = chambers[index];
				return true;
			}

			chamber = null;
			return false;
		}

		/// <summary>
		/// index is an offset from startIndex and wraps: with 6 chambers, a start of 4 and an
		/// offset of 3 give chamber 1. A negative sum leaves a negative remainder in C#, which the
		/// range check turns into false.
		/// </summary>
		public bool TryGetChamber(int startIndex, int index, out WeaponChamber chamber)
		{
			if (chambers.Length > 0)
			{
				index = (index + startIndex) % chambers.Length;

				if (index >= 0 && index < chambers.Length)
				{
					chamber = chambers[index];
					return true;
				}
			}

			chamber = null;
			return false;
		}

		public bool TryGetChamberWithSpace(int startIndex, int minAmmoSpace, out WeaponChamber chamber)
		{
			return TryGetChamberWithSpace(startIndex, minAmmoSpace, false, out chamber);
		}

		/// <summary>
		/// When feeding, FeedSpace is compared and chambers marked IgnoreOnReload are skipped;
		/// otherwise AmmoSpace is compared. The first chamber from startIndex with enough room
		/// wins.
		/// </summary>
		public bool TryGetChamberWithSpace(int startIndex, int minAmmoSpace, bool isFeeding, out WeaponChamber chamber)
		{
			if (chambers.Length > 0)
			{
				int newIndex = startIndex;

				for (int i = 0; i < chambers.Length; i++)
				{
					newIndex = (i + startIndex) % chambers.Length;

					chamber = chambers[newIndex];

					int ammoSpace = isFeeding ? chamber.FeedSpace : chamber.AmmoSpace;

					if (ammoSpace >= minAmmoSpace)
					{
						if (isFeeding && chamber.IgnoreOnReload)
						{
							continue;
						}
						else
						{
							return true;
						}
					}
				}
			}

			chamber = null;
			return false;
		}

		/// <summary>
		/// Scans from index 0 rather than circularly. Passing -1 for ammoCount or ammoSpace turns
		/// that check off; otherwise the chamber needs at least that many rounds and that much
		/// room.
		/// </summary>
		public bool TryGetChamber(WeaponChamberTypes chamberType, int ammoCount, int ammoSpace, out WeaponChamber chamber)
		{
			if (chambers.Length > 0)
			{
				for (int i = 0; i < chambers.Length; i++)
				{
					if (chambers[i].ChamberType == chamberType)
					{
						chamber = chambers[i];

						if (ammoCount == -1 || chamber.AmmoCount >= ammoCount)
						{
							if (ammoSpace == -1 || chamber.AmmoSpace >= ammoSpace)
							{
								return true;
							}
						}
					}
				}
			}

			chamber = null;
			return false;
		}
		
		/// <summary>
		/// ammoCount has no -1 sentinel here; it is always a minimum that the chamber's count must
		/// reach.
		/// </summary>
		public bool TryGetChamber(int startIndex, WeaponChamberTypes chamberType, int ammoCount, out WeaponChamber chamber)
		{
			if (chambers.Length > 0)
			{
				int newIndex = startIndex;

				for (int i = 0; i < chambers.Length; i++)
				{
					newIndex = (i + startIndex) % chambers.Length;

					chamber = chambers[newIndex];

					if (chamber.ChamberType == chamberType && chamber.AmmoCount >= ammoCount)
					{
						return true;
					}
				}
			}

			chamber = null;
			return false;
		}

		public bool TryGetChamber(int startIndex, WeaponChamberTypes chamberType, WeaponChamberStates chamberState, out WeaponChamber chamber)
		{
			if (chambers.Length > 0)
			{
				int newIndex = startIndex;

				for (int i = 0; i < chambers.Length; i++)
				{
					newIndex = (i + startIndex) % chambers.Length;

					chamber = chambers[newIndex];

					if (chamber.ChamberType == chamberType && chamber.State == chamberState)
					{
						return true;
					}
				}
			}

			chamber = null;
			return false;
		}

		/// <summary>
		/// Matches a chamber whose type is in chamberFlags and whose state matches ejectFlags, for
		/// example the next spent casing in a firing chamber.
		/// </summary>
		public bool TryGetChamber(int startIndex, WeaponChamberFlags chamberFlags, WeaponEjectFlags ejectFlags, out WeaponChamber chamber)
		{
			if (chambers.Length > 0)
			{
				int newIndex = startIndex;

				for (int i = 0; i < chambers.Length; i++)
				{
					newIndex = (i + startIndex) % chambers.Length;

					chamber = chambers[newIndex];

					if (chamber.IsChamberType(chamberFlags) && chamber.ShouldEject(ejectFlags))
					{
						return true;
					}
				}
			}

			chamber = null;
			return false;
		}
		
		public void SetChambers(WeaponChamberStates state)
		{
			if (ChamberCount > 0)
			{
				foreach (WeaponChamber chamber in chambers)
				{
					chamber.SetState(state);
				}
			}
		}

		/// <summary>
		/// States are applied by position, so chamberStates needs at least ChamberCount entries.
		/// </summary>
		public void SetChambers(WeaponChamberStates[] chamberStates)
		{
			if (ChamberCount > 0)
			{
				for (int c = 0; c < ChamberCount; c++)
				{
					chambers[c].SetState(chamberStates[c]);
				}
			}
		}

		public void ClearChambers()
		{
			if (ChamberCount > 0)
			{
				foreach (WeaponChamber chamber in chambers)
				{
					// The count is zeroed along with the state, so each chamber ends up both Empty
					// and holding no rounds.
					chamber.SetAmmoCount(0);
					chamber.SetState(WeaponChamberStates.Empty);
				}
			}
		}
	}
}
