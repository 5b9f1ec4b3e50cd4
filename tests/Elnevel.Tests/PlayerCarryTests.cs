using Elnevel.Entity;
using Elnevel.Players;
using Elnevel.World;
using UnityEngine;
using Xunit;
using static Elnevel.Host.Build;

namespace Elnevel.Tests
{
    /// <summary>A loose prop the interact key lifts into the carry slot, and the fire key throws.</summary>
    public class PlayerCarryTests
    {
        /// <summary>
        /// A crate as a level holds a carryable prop: a rigidbody with its physics and carry assets, and
        /// a selectable model on the Interactive layer, set just ahead of the player's eyes (he faces +X).
        /// </summary>
        private static PhysicsBehaviour Crate(PlayerEntity p)
        {
            GameObject go = Go("Test Crate", null, p.transform.position + new Vector3(1.2f, 1.6f, 0f));
            go.SetActive(false);
            go.AddComponent<Rigidbody>();
            GameObject modelGo = Go("Model", go.transform);
            modelGo.layer = LayerMask.NameToLayer("Interactive");
            var box = modelGo.AddComponent<BoxCollider>();
            box.size = new Vector3(0.3f, 0.3f, 0.3f);
            var interaction = Add<InteractiveBehaviour>(modelGo);
            // the model's sound source its impacts play on
            GameObject sound = Go("Impact Sound", modelGo.transform);
            sound.AddComponent<AudioSource>();
            var impact = Widgets(Add<Sound.SoundSource>(sound));
            var model = Add<EntityModel>(modelGo, ("collider", box), ("interaction", interaction), ("soundSources", new[] { impact }));
            var physics = Add<PhysicsBehaviour>(go, ("config", Asset<PhysicsConfig>("Crate Physics")),
                ("carryConfig", Asset<PhysicsCarryConfig>("Crate Carry")), ("collider", box));
            Add<PhysicsEntity>(go, ("config", Asset<EntityConfig>("prop_crate", ("entityId", "prop_crate"))), ("model", model));
            go.SetActive(true);
            Game.Frames(3);
            return physics;
        }

        [Fact]
        public void InteractLiftsACrateIntoTheCarrySlotAndFireThrowsIt()
        {
            PlayerEntity p = PlayerRig.Start();
            PhysicsBehaviour crate = Crate(p);
            try
            {
                Assert.True(p.Interact.HasSelection, "the crate ahead is selected");
                Game.Console("!press F", 30);
                Assert.True(p.Interact.IsCarrying);
                Assert.Same(crate, p.Interact.CarryPhysics);

                Game.Console("!press Mouse0", 10);
                Assert.False(p.Interact.IsCarrying);
                Assert.True(crate.WasThrown);
            }
            finally { Object.Destroy(crate.gameObject); Game.Frames(2); }
        }
    }
}
