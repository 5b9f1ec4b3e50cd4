/*
 * Feeds a scripted sense event to a chosen set of AI. Play gathers targets into one reused list
 * from the instigator (when includeDynamicInstigator is set), a linked AI and an AI group, and
 * lets the filter prune the list. It then applies every configured event to every remaining AI and
 * clears the list. Each event adds detection knowledge about a target object to the AI's sense,
 * heard at this trigger's position or at the event's waypoint.
 */
using Elnevel.Entity;
using Elnevel.Entity.AI;
using Elnevel.Entity.Sound;
using NewBlood;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Elnevel.AI
{
    public class AITargetEventTrigger : MonoBehaviour
    {
        [SerializeField]
        private AIEntityLink aiLink;
        [SerializeField]
        AIEntityLinkGroup aiGroup;
        [SerializeField]
        AIFilterGroup filter;
        [SerializeField]
        bool includeDynamicInstigator;
        [SerializeField]
        AITargetEvent[] events;

        Transform tr;

        /// <summary>
        /// Shared across calls and emptied at the end of Play. Nothing here removes duplicates, so
        /// an AI found by two sources stays in twice unless the filter drops it.
        /// </summary>
        List<AIEntity> targetList;

        private bool HasInitialized { get; set; }

        private void Initialize()
        {
            tr = GetComponent<Transform>();
            targetList = new List<AIEntity>();
            HasInitialized = true;
        }

        private void TryInitialize()
        {
            if (!HasInitialized)
            {
                Initialize();
            }
        }

        public void Play(EntityBehaviour entity)
        {
            Play(entity.gameObject);
        }

        public void Play(GameObject instigator)
        {
            TryInitialize();

            int count = 0;
            Vector3 position = tr.position;
            Quaternion rotation = tr.rotation;

            // The instigator becomes a target only if it resolves to an AI entity.
            // Play(EntityBehaviour) forwards the entity's game object.
            if (includeDynamicInstigator && instigator && instigator.TryFindEntity(out AIEntity entity))
            {
                targetList.Add(entity);
            }

            if (aiLink && aiLink.HasEntity)
            {
                targetList.Add(aiLink.AIEntity);
            }

            if (aiGroup)
            {
                aiGroup.TryAddEntityList(targetList);
            }

            if (filter)
            {
                filter.FilterList(instigator, position, targetList);
            }

            // The count is taken after filtering, and the same list is handed to every event.
            count = targetList.Count;

            int len = events.Length;
            if (len > 0)
            {
                for (int i = 0; i < len; i++)
                {
                    PlayEvent(events[i], position, rotation, instigator, count, targetList);
                }
            }

            targetList.Clear();
        }

        private void PlayEvent(AITargetEvent ev, Vector3 position, Quaternion rotation, GameObject instigator, int targetListCount, List<AIEntity> targetList)
        {
            // A waypoint overrides both position and rotation for this event only, because both
            // arrive as value parameters.
            if (ev.Waypoint)
            {
                position = ev.Waypoint.Position;
                rotation = Quaternion.Euler(ev.Waypoint.Forward);
            }

            if (targetListCount > 0)
            {
                for (int i = 0; i < targetListCount; i++)
                {
                    PlayEvent(ev, targetList[i], position, rotation, instigator);
                }
            }
        }

        private void PlayEvent(AITargetEvent ev, AIEntity ai, Vector3 position, Quaternion rotation, GameObject instigator)
        {
            GameObject target = ev.Target;
            GameObject source = gameObject;
            // With no fixed target the instigator is used. With neither, the event is skipped for
            // this AI. The source defaults to this trigger unless the event names one.
            if (ev.Target == null)
            {
                if (instigator)
                {
                    target = instigator;
                } 
                else
                {
                    return;
                }
            }
            if (ev.Source)
            {
                source = ev.Source;
            }

            // Only AI with a sense component receive the event.
            if (ai.HasComponent(AIComponentFlags.Sense))
            {
                // Slot 0 of ReusableArrayHolder.AIDetectParams is filled from the event and the
                // current game time, passed to the sense and then cleared.
                AIDetectParams parameters = ReusableArrayHolder.AIDetectParams[0];
                parameters.target = target;
                parameters.source = source;
                parameters.senseFlags = ev.Sense.DetectFlags;
                parameters.heardPosition = position;
                parameters.hearLevel = ev.Sense.HearLevel;
                parameters.contactTime = GameManager.CurrentTime;
                ai.Sense.AddDetectionKnowledge(target, parameters);
                parameters.Clear();
            }
        }

        /// <summary>
        /// A single event entry. A null target means the instigator passed to Play is used instead.
        /// </summary>
        [Serializable]
        public class AITargetEvent
        {
            [SerializeField]
            private GameObject target;
            [SerializeField]
            private GameObject source;
            [SerializeField]
            AIWaypoint waypoint;
            [SerializeField]
            SenseEventProperty sense;

            public GameObject Target => target;
            public GameObject Source => source;
            public AIWaypoint Waypoint => waypoint;
            public SenseEventProperty Sense => sense;
        }

        /// <summary>
        /// Its sense flags and hear level are copied into the detect parameters for each AI.
        /// </summary>
        [Serializable]
        public class SenseEventProperty
        {
            [SerializeField, EnumMask]
            AIDetectSenseFlags detectFlags;
            [SerializeField]
            AIDetectLevel hearLevel;

            public AIDetectSenseFlags DetectFlags => detectFlags;
            public AIDetectLevel HearLevel => hearLevel;
        }
    }
}
