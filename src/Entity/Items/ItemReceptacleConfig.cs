/*
 * Asset-menu config for receptacle entities, exposing its serialized transfer sound read-only to
 * other code.
 */
using Elnevel.Sound;
using UnityEngine;

namespace Elnevel.Entity.Items
{
	[CreateAssetMenu(fileName = "ItemReceptacle", menuName = "Entity/Item/Receptacle")]
	public class ItemReceptacleConfig : EntityConfig
	{
		[Header("Receptacle")]

		[SerializeField] private SoundAsset transferSound;

		public SoundAsset TransferSound => transferSound;
	}
}
