using System.Collections.Generic;
using Elnevel.Entity;
using Elnevel.Physics;
using Elnevel.World;
using UnityEngine;
using Xunit;
using static Elnevel.Host.Build;

namespace Elnevel.Tests
{
    /// <summary>A moving platform on a track of nodes, as a level places one.</summary>
    public class WorldPlatformTests
    {
        private static readonly Vector3[] Nodes = { new Vector3(0f, 0f, 20f), new Vector3(4f, 0f, 20f), new Vector3(4f, 3f, 20f) };

        private static MovingPlatform Platform(out PlatformTrack track)
        {
            GameObject trackGo = Go("Track");
            var nodes = new PlatformTrackNode[Nodes.Length];
            for (int i = 0; i < nodes.Length; i++)
            {
                nodes[i] = new PlatformTrackNode();
                Defaults(nodes[i]);
                Set(nodes[i], "transform", Go("Node " + i, trackGo.transform, Nodes[i]).transform);
            }
            track = Add<PlatformTrack>(trackGo, ("nodes", nodes));

            GameObject go = Go("Platform", null, Nodes[0]);
            go.SetActive(false);
            go.AddComponent<BoxCollider>().size = new Vector3(2f, 0.2f, 2f);
            var platform = Add<MovingPlatform>(go, ("config", Asset<MovingPlatformConfig>("platform_test", ("entityId", "platform_test"))));
            object motion = Get(platform, "motion");
            Set(motion, "enabled", true);
            Set(motion, "motionType", MovingPlatform.MotionTypes.Track);
            Set(motion, "motionFlags", PlatformTransformMotionFlags.Position);
            Set(motion, "track", track);
            Set(motion, "speed", 4f);
            Set(motion, "acceleration", 100f);
            go.SetActive(true);
            return platform;
        }

        private static MovingPlatform Start(out PlatformTrack track)
        {
            Game.StartLevel();
            Game.Console("!press Escape", 3);
            var platform = Platform(out track);
            Game.Frames(2);
            return platform;
        }

        private static void Remove(MovingPlatform platform, PlatformTrack track)
        {
            Object.Destroy(platform.gameObject);
            Object.Destroy(track.gameObject);
        }

        [Fact]
        public void PlatformTravelsAlongItsTrackToTheDestinationNode()
        {
            var platform = Start(out PlatformTrack track);
            var entered = new List<int>();
            for (int i = 0; i < Nodes.Length; i++)
            {
                int n = i;
                track.GetTrackNode(i).OnEnterEvent.AddListener(_ => entered.Add(n));
            }

            platform.SetDestinationTrackNode(2);
            Game.Frames(30);
            Vector3 midway = platform.transform.position;
            Game.Frames(150);

            Assert.NotEqual(Nodes[0], midway);
            Assert.True(Vector3.Distance(platform.transform.position, Nodes[2]) < 0.01f, platform.transform.position.ToString());
            Assert.Equal(new[] { 2 }, entered);   // only the destination node reports the arrival
            Remove(platform, track);
        }

        [Fact]
        public void MoveStepsOneNodeAndStopsThere()
        {
            var platform = Start(out PlatformTrack track);

            platform.MoveForward(GameManager.Player.gameObject);
            Game.Frames(180);

            Assert.True(Vector3.Distance(platform.transform.position, Nodes[1]) < 0.01f, platform.transform.position.ToString());
            Assert.False(platform.InMotion);

            platform.MoveBackward(GameManager.Player.gameObject);
            Game.Frames(180);
            Assert.True(Vector3.Distance(platform.transform.position, Nodes[0]) < 0.01f, platform.transform.position.ToString());
            Remove(platform, track);
        }
    }
}
