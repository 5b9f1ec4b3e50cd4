/*
 * Asset-menu config for stockpiles, holding the sound that ItemStockpile plays after a successful
 * retrieval.
 */
using Elnevel.Sound;
using UnityEngine;

namespace Elnevel.Entity.Items
{
	[CreateAssetMenu(fileName = "ItemStockpile", menuName = "Entity/Item/Stockpile")]
	public class ItemStockpileConfig : EntityConfig
	{
		[SerializeField] private SoundAsset retrieveSound;

		public SoundAsset RetrieveSound => retrieveSound;
	}
}
