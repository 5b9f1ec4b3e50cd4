using System;
using Elnevel.AI;
using Elnevel.AI.Tasks;
using Elnevel.Entity;
using Elnevel.Host;
using UnityEngine;
using Xunit;
using static Elnevel.Host.Build;

namespace Elnevel.Tests
{
    /// <summary>The think loop: chase, and the designer's tasks (move, patrol, watch) given through an AITaskCreator.</summary>
    public class AIThinkTests
    {
        [Fact]
        public void GuardChasesTheSeenPlayerOverTheNavMesh()
        {
            var player = AIWorld.Level();
            var guard = AIWorld.GuardFacing(player, 8f, tasks: AIWorld.Fighter());
            float before = Vector3.Distance(guard.transform.position, player.transform.position);
            Game.Frames(150);

            Assert.True(guard.Think.TryGetChaseTask(out _));
            Assert.Same(player.gameObject, guard.Targeting.GetTarget());
            Assert.True(Vector3.Distance(guard.transform.position, player.transform.position) < before - 4f);
        }

        [Fact]
        public void GuardWithoutAChaseTaskHoldsHisGround()
        {
            var player = AIWorld.Level();
            var guard = AIWorld.GuardFacing(player, 8f);
            Vector3 start = guard.transform.position;
            Game.Frames(150);

            Assert.True(guard.Targeting.HasTarget);
            Assert.Equal(start, guard.transform.position);
        }

        /// <summary>A neutral guard (no quarrel with the player) so that only the given task moves him.</summary>
        private static AIEntity IdleGuard(Vector3 at) =>
            AIWorld.Guard(at, Vector3.forward, Asset<AIFaction>("Villagers"), AIWorld.Fighter());

        private static AIWaypoint Waypoint(Vector3 at) => Add<AIWaypoint>(Go("Waypoint", null, at));

        private static AITaskCreator Creator(AITaskCreator.TaskTypes type, params (string field, object value)[] fields)
        {
            GameObject go = Go("Task " + type);
            go.SetActive(false);
            var creator = Add<AITaskCreator>(go, ("taskType", type));
            foreach (var (field, value) in fields) Set(creator, field, value);
            go.SetActive(true);
            return creator;
        }

        [Fact]
        public void DesignerMoveTaskSendsTheGuardToItsWaypoint()
        {
            var player = AIWorld.Level();
            Vector3 p = player.transform.position;
            var guard = IdleGuard(p + new Vector3(10f, 0f, 10f));
            Vector3 target = p + new Vector3(10f, 0f, 2f);
            var creator = Creator(AITaskCreator.TaskTypes.Move, ("moveConfig", Asset<AIMoveConfig>("Move")), ("waypoint", Waypoint(target)));
            Game.Frames(10);

            creator.AssignTask(guard.gameObject);
            Assert.Equal(1, guard.Think.TaskCount);

            // the task ends at the waypoint (the guard then goes back to his leash)
            Assert.True(AIWorld.Until(() => guard.Think.TaskCount == 0, 600));
            Assert.True(Vector3.Distance(guard.transform.position, target) < 1.6f);
        }

        private static AIWaypointPath Path(params Vector3[] points)
        {
            GameObject go = Go("Path");
            go.SetActive(false);
            var path = Add<AIWaypointPath>(go, ("waypoints", Array.ConvertAll(points, Waypoint)));
            go.SetActive(true);
            return path;
        }

        [Fact]
        public void DesignerPatrolTaskBuildsAndWalksThePath()
        {
            var player = AIWorld.Level();
            Vector3 p = player.transform.position;
            var guard = IdleGuard(p + new Vector3(10f, 0f, 10f));
            Vector3 first = p + new Vector3(14f, 0f, 10f);
            var creator = Creator(AITaskCreator.TaskTypes.Patrol,
                ("patrolConfig", Asset<AIPatrolConfig>("Patrol", ("moveConfig", Asset<AIMoveConfig>("Move")))),
                ("waypointPath", Path(first, p + new Vector3(14f, 0f, 16f))));
            Game.Frames(10);

            // the patrol task's tree is built in its constructor (issue 13: an unbalanced End threw there)
            creator.AssignTask(guard.gameObject);

            Assert.True(AIWorld.Until(() => Vector3.Distance(guard.transform.position, first) < 1.6f, 300));
            Assert.Equal(1, guard.Think.TaskCount);
        }

        [Fact]
        public void DesignerWatchTaskBuilds()
        {
            var player = AIWorld.Level();
            Vector3 p = player.transform.position;
            var guard = IdleGuard(p + new Vector3(10f, 0f, 10f));
            var creator = Creator(AITaskCreator.TaskTypes.Watch, ("watchConfig", Asset<AIWatchConfig>("Watch")),
                ("waypointPath", Path(p + new Vector3(12f, 0f, 10f))));
            Game.Frames(10);

            creator.AssignTask(guard.gameObject);
            Game.Frames(30);

            Assert.Equal(1, guard.Think.TaskCount);
        }
    }
}
