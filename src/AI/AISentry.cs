/*
 * Holds the patrol setup for a sentry AI: a MonoBehaviour exposes one serialized, read-only
 * SentrySettings block. The settings carry a move type, a ping-pong standby time and sweep angles,
 * and a looping direction flag.
 */
using System;
using UnityEngine;

namespace Elnevel.AI
{
    public class AISentry : MonoBehaviour
    {
        [SerializeField]
        private SentrySettings sentrySettings;
        public SentrySettings settings
        {
            get { return sentrySettings; }
        }
    }

    [Serializable]
    public class SentrySettings
    {
        [Header("Move ")]
        [SerializeField]
        private SentryMoveType moveType;
        public SentryMoveType MoveType
        {
            get { return moveType; }
        }

        [Header("Ping Pong")]
        [SerializeField]
        private float standbyTime = 5f;
        public float StandbyTime
        {
            get { return standbyTime; }
        }
        
        [SerializeField]
        private Vector2 moveAngles = new Vector2(60f, 60f);
        /// <summary>
        /// The stored Vector2 reaches callers through Unity's implicit Vector2-to-Vector3
        /// conversion, so z is always 0; the default (60, 60) comes back as (60, 60, 0).
        /// </summary>
        public Vector3 MoveAngles
        {
            get { return moveAngles; }
        }

        [Header("Looping")]
        [SerializeField]
        private bool clockwise = true;
        public bool Clockwise
        {
            get { return clockwise; }
        }

        /// <summary>
        /// Repeats the field initializer values, so settings built in code match the inspector
        /// defaults: ping-pong, 5 s standby, 60/60 angles, clockwise.
        /// </summary>
        public SentrySettings()
        {
            moveType = SentryMoveType.PingPong;
            standbyTime = 5f;
            moveAngles = new Vector2(60f, 60f);
            clockwise = true;
        }

        public SentrySettings(SentryMoveType type, float standbyTime, Vector2 moveAngles, bool clockwise)
        {
            moveType = type;
            this.standbyTime = standbyTime;
            this.moveAngles = moveAngles;
            this.clockwise = clockwise;
        }
    }
}
