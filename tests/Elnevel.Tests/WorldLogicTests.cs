using System.Collections.Generic;
using Elnevel.Logic;
using UnityEngine;
using Xunit;
using static Elnevel.Host.Build;

namespace Elnevel.Tests
{
    /// <summary>The level's logic graph: a trigger volume feeding a counter whose limit fires its event.</summary>
    public class WorldLogicTests
    {
        private static LogicTrigger Trigger(Vector3 at, bool playOnce)
        {
            GameObject go = Go("Logic Trigger", null, at);
            go.SetActive(false);
            var box = go.AddComponent<BoxCollider>();
            box.isTrigger = true;
            box.size = new Vector3(1f, 3f, 4f);
            var trigger = Add<LogicTrigger>(go, ("playOnce", playOnce));
            go.SetActive(true);
            return trigger;
        }

        private static LogicCounter Counter(int max)
        {
            GameObject go = Go("Logic Counter");
            go.SetActive(false);
            var counter = Add<LogicCounter>(go, ("maxValue", max));
            go.SetActive(true);
            return counter;
        }

        private static LogicEvent Enter(LogicTrigger t) => ((LogicTrigger.EventSettings)Get(t, "events")).OnEnterEvent;
        private static LogicEvent Exit(LogicTrigger t) => ((LogicTrigger.EventSettings)Get(t, "events")).OnExitEvent;

        /// <summary>Puts the player at a point of the floor and lets the physics step see it there.</summary>
        private static void PlacePlayer(float x)
        {
            GameManager.Player.transform.position = new Vector3(x, 0f, 6f);
            Game.Frames(3);
        }

        [Fact]
        public void PlayerWalkingIntoTriggerDrivesCounterToItsMaxEvent()
        {
            Game.StartLevel();
            Game.Console("!press Escape", 3);
            var trigger = Trigger(new Vector3(6f, 1f, 6f), playOnce: true);
            var counter = Counter(2);
            var fired = new List<GameObject>();
            Enter(trigger).AddListener(go => counter.Add(1, go));
            Exit(trigger).AddListener(go => counter.Add(1, go));
            ((LogicEvent)Get(counter, "OnMaxValue")).AddListener(fired.Add);
            Game.Frames(2);

            PlacePlayer(6f);
            Assert.Equal(1, counter.Value);
            PlacePlayer(9f);
            Assert.Equal(2, counter.Value);
            Assert.Single(fired);
            Assert.True(fired[0].TryFindPlayer(out _));
            Object.Destroy(trigger.gameObject);
            Object.Destroy(counter.gameObject);
        }
    }
}
