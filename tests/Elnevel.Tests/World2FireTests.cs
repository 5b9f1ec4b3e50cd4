using Elnevel.Entity;
using Elnevel.World;
using UnityEngine;
using Xunit;
using static Elnevel.Host.Build;

namespace Elnevel.Tests
{
    /// <summary>Fire sources (braziers, torches): a burning one lights an unlit one brought into its flames.</summary>
    public class World2FireTests
    {
        private static FireSource Fire(Vector3 at, bool burning, bool canSpread)
        {
            GameObject go = Go(burning ? "Brazier" : "Torch", null, at);
            go.SetActive(false);
            var box = go.AddComponent<BoxCollider>();
            box.isTrigger = true;
            if (!burning) go.AddComponent<Rigidbody>().isKinematic = true;   // a torch is carried
            var config = Asset<FireSourceConfig>("fire_test", ("entityId", "fire_test"), ("canSpread", canSpread), ("spreadLayer", (LayerMask)~0));
            var fire = Add<FireSource>(go, ("config", config), ("startHealth", burning ? 50 : 0));
            go.SetActive(true);
            return fire;
        }

        [Fact]
        public void AnUnlitTorchBroughtIntoASpreadingFireCatchesIt()
        {
            Game.StartLevel();
            Game.Console("!press Escape", 3);
            FireSource brazier = Fire(new Vector3(10f, 1f, 20f), true, true), stove = Fire(new Vector3(20f, 1f, 20f), true, false);
            FireSource torch = Fire(new Vector3(10f, 1f, 26f), false, true), candle = Fire(new Vector3(20f, 1f, 26f), false, true);
            Game.Frames(3);
            Assert.True(brazier.IsBurning);
            Assert.False(torch.IsBurning);

            torch.transform.position = new Vector3(10.5f, 1f, 20f);
            candle.transform.position = new Vector3(20.5f, 1f, 20f);   // a fire that doesn't spread
            Game.Frames(3);

            Assert.True(torch.IsBurning);
            Assert.False(candle.IsBurning);
            foreach (FireSource f in new[] { brazier, stove, torch, candle }) Object.Destroy(f.gameObject);
            Game.Frames(1);
        }
    }
}
