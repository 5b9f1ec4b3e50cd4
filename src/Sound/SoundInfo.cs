using Elnevel.AI;
using Elnevel.World.Rooms;
using UnityEngine;
using UnityEngine.Audio;

namespace Elnevel.Sound
{
    /// <summary>
    /// One sound as a listener hears it: what played it, how loud it arrives, and the path it
    /// took through rooms and portals. Instances are reused buffers, filled by SoundPropagation
    /// and copied into each SoundListener, then read by the AI senses.
    /// </summary>
    public class SoundInfo
    {
        public SoundSource source;
        public SoundAsset asset;
        public AudioClip clip;
        public GameObject owner;
        public GameObject instigator;
        public SoundListener listener;
        public float volume;
        public float gain;
        public float pitch;
        public float distance;
        public float height;
        public float rangeMin;
        public float rangeMax;
        public float attenuation;
        public float blocking;
        public float eavesdropping;
        public float occlusion;
        public Vector3 anchorPoint;
        public AudioMixerGroup mixerGroup;
        public int AILevelMin;
        public int AILevelMax;
        public AISoundFlags AIFlags;
        public RoomPortal[] portals;
        public int portalCount;
        public Vector3[] points;
        public int pointCount;

        /// <summary>
        /// The point the listener hears the sound from: the source itself, or the last portal
        /// on the way.
        /// </summary>
        public Vector3 AnchorPoint => anchorPoint;

        /// <summary>
        /// Where the sound was played. Point 0 of the path is always the source position.
        /// </summary>
        public Vector3 OriginPosition
        {
            get
            {
                if (pointCount > 0)
                {
                    return points[0];
                }
                return source ? source.Position : anchorPoint;
            }
        }

        public float DistanceSq => distance * distance;
        public float RangeMinSq => rangeMin * rangeMin;
        public float RangeMaxSq => rangeMax * rangeMax;

        /// <summary>
        /// Portals hold one per recursion level plus a source portal. Points hold the source, one
        /// per portal, one more for a path heard through portal walls, and the listener position.
        /// </summary>
        public SoundInfo(int maxPortalDepth)
        {
            portals = new RoomPortal[maxPortalDepth + 1];
            points = new Vector3[maxPortalDepth + 3];
            Clear();
        }

        public void AddPoint(Vector3 point)
        {
            points[pointCount] = point;
            pointCount++;
        }

        /// <summary>
        /// Copies into the existing buffer; the caller's array is never kept.
        /// </summary>
        public void SetPoints(int pointCount, Vector3[] points)
        {
            this.pointCount = pointCount;
            for (int i = 0; i < pointCount; i++)
            {
                this.points[i] = points[i];
            }
        }

        public void SetPortals(int portalCount, RoomPortal[] portals)
        {
            this.portalCount = portalCount;
            for (int i = 0; i < portalCount; i++)
            {
                this.portals[i] = portals[i];
            }
        }

        public void Clear()
        {
            source = null;
            asset = null;
            clip = null;
            owner = null;
            instigator = null;
            listener = null;
            volume = 0f;
            gain = 0f;
            pitch = 1f;
            distance = 0f;
            height = 0f;
            rangeMin = 0f;
            rangeMax = 0f;
            attenuation = 1f;
            blocking = 0f;
            eavesdropping = 0f;
            occlusion = 0f;
            anchorPoint = Vector3.zero;
            mixerGroup = null;
            AILevelMin = 0;
            AILevelMax = 0;
            AIFlags = 0;
            for (int i = 0; i < portalCount; i++)
            {
                portals[i] = null;
            }
            portalCount = 0;
            for (int i = 0; i < pointCount; i++)
            {
                points[i] = Vector3.zero;
            }
            pointCount = 0;
        }
    }
}
