using Elnevel.Entity;
using Elnevel.Entity.Items;
using Elnevel.World;
using UnityEngine;
using UnityEngine.Events;
using Xunit;
using static Elnevel.Host.Build;

namespace Elnevel.Tests
{
    /// <summary>
    /// The phonograph save point in front of the player: a tap of the interact key saves the game,
    /// paid in wax cylinders on a difficulty whose saves cost an item.
    /// </summary>
    public class World2PhonographTests
    {
        /// <summary>The cylinder item type the phonograph asks for (a stackable item of the library).</summary>
        private const string Cylinder = "item_bandage";

        private static Phonograph Phonograph(InventoryItemConfig cylinder)
        {
            GameObject go = Go("Phonograph", null, new Vector3(5.5f, 0f, 6f));
            go.SetActive(false);
            GameObject modelGo = Go("Model", go.transform, new Vector3(0f, 1f, 0f));
            modelGo.layer = LayerMask.NameToLayer("Interactive");
            var box = modelGo.AddComponent<BoxCollider>();
            box.size = new Vector3(0.5f, 2f, 1f);
            var model = Add<EntityModel>(modelGo, ("interaction", Add<InteractiveBehaviour>(modelGo)), ("collider", box), ("hitbox", box));
            var phonograph = Add<Phonograph>(go, ("config", Asset<PhonographConfig>("entity_phonograph", ("entityId", "entity_phonograph"))),
                ("model", model), ("waxCylinder", cylinder));
            go.SetActive(true);
            return phonograph;
        }

        [Fact]
        public void TapSavesOnlyWhenTheCylinderCostIsPaid()
        {
            Game.StartLevel();
            Game.Console("DIFFICULTY hard");   // a save costs one cylinder
            Game.Console("!press Escape", 3);
            Assert.True(EntityManager.TryFindEntityType(Cylinder, out InventoryItemConfig cylinder));
            var phonograph = Phonograph(cylinder);
            int saves = 0;
            ((UnityEvent)Get(phonograph, "OnActivate")).AddListener(() => saves++);
            Game.Frames(2);
            Game.Console("!press F", 30);
            Assert.Equal(0, saves);

            Game.Console("GIVE " + Cylinder + " 2");
            Game.Console("!press Escape", 3);
            Game.Console("!press F", 30);
            Assert.Equal(1, saves);
            Assert.Equal(1, GameManager.Player.Inventory.GetItemQuantity(cylinder));

            Game.Console("DIFFICULTY normal");
            Object.Destroy(phonograph.gameObject);
            Game.Frames(1);
        }
    }
}
