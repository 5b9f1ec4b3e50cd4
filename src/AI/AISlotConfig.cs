/*
 * ScriptableObject that pairs a bone attachment setup with an item loadout entry for one AI
 * inventory slot.
 */
namespace Elnevel.AI {
using Elnevel.Entity;
using Elnevel.Entity.Items;
using UnityEngine;

[CreateAssetMenu(fileName = "AISlotConfig", menuName = "Entity/AI/Inventory/SlotConfig")]
public class AISlotConfig : ScriptableObject {

    public EntityBoneAttachParams attachment;
    public ItemLoadoutEntry entry;
}

}
