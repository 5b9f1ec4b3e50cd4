/*
 * Propagates one sound from its source through rooms and the portals that join them, and gives
 * each listener the strongest version of it that arrives. TryPropagateSound rejects sounds that
 * are out of reach of the player, fills the shared pg record, and starts PropagateTo in the source
 * room. If the source sits in a portal, it starts a second run in the room on the other side.
 * PropagateTo calls SeekListeners for each room and then recurses through portals, adding up
 * distance, height, blocking, eavesdropping and chokes along the path. All working state is
 * static, so Initialize must run first and calls must not overlap.
 */
using Elnevel.AI;
using Elnevel.Entity;
using Elnevel.Players;
using Elnevel.World.Rooms;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

namespace Elnevel.Sound
{
    /// <summary>
    /// Holds the state of one propagation path: its points and portals plus the distance, height,
    /// blocking and other values added up so far. One instance (pg) is reused, and its fields are
    /// overwritten as PropagateTo descends and moves on to sibling portals.
    /// </summary>
    public class SoundPropagationInfo
    {
        /// <summary>
        /// Static, so it is shared by every instance. AddPortal records every portal it is given,
        /// and only Clear empties the set. It therefore holds every portal entered on any branch
        /// since the last Clear, while the portals array holds only the current path.
        /// </summary>
        private static readonly HashSet<RoomPortal> traversedPortals = new HashSet<RoomPortal>();
        
        public SoundSource source;
        /// <summary>
        /// True when the first portal in the path is the one the source sits in; ShouldMuffle then
        /// does not count that portal.
        /// </summary>
        public bool hasSourcePortal;
        /// <summary>
        /// The portals array has one slot for a source portal plus one per depth level. The points
        /// array has one slot for the source position plus one per portal, and one more.
        /// </summary>
        public RoomPortal[] portals;
        public Vector3[] points;
        /// <summary>
        /// distance is the path length walked from portal to portal. height is the sum of absolute
        /// vertical changes along the path.
        /// </summary>
        public float distance;
        public float height;
        public float volume;
        public float volumeMod;
        public float rangeMod;
        public float minRange;
        public float maxRange;
        /// <summary>
        /// The range cap that GetMaxRange uses for AI listeners in place of maxRange.
        /// </summary>
        public float aiRangeMax;
        public float playerRangeMod;
        public float gain;
        public float attenuation;
        /// <summary>
        /// Both are fractions from 0 to 1. Listeners lose the amount by which blocking exceeds
        /// eavesdropping, clamped to 0..1.
        /// </summary>
        public float blocking;
        public float eavesdropping;
        /// <summary>
        /// The smallest positive SoundPortalChoke seen on the path, or 0 if none has been met.
        /// </summary>
        public int chokeCount;
        public int portalCount;
        /// <summary>
        /// -1 means no limit; otherwise it is compared with portalCount by WithinPortalLimit.
        /// </summary>
        public int portalLimit;
        public int pointCount;
        public SoundParams sfxParams;
        public Room startRoom;
        public Room lastRoom;

        public RoomPortal StartPortal
        {
            get
            {
                if (portalCount <= 0)
                {
                    return null;
                }
                return portals[0];
            }
        }

        /// <summary>
        /// For example, with portalLimit 2 and two portals already in the path, this returns false
        /// and PropagateTo stops recursing.
        /// </summary>
        public bool WithinPortalLimit => portalLimit == -1 || portalCount < portalLimit;
        
        public RoomPortal LastPortal
        {
            get
            {
                if (portalCount <= 0)
                {
                    return null;
                }
                return portals[portalCount - 1];
            }
        }

        /// <summary>
        /// Falls back to the source position when no point has been added, so callers always get a
        /// start point for distance checks.
        /// </summary>
        public Vector3 LastPoint
        {
            get
            {
                if (pointCount <= 0)
                {
                    return source.Position;
                }
                return points[pointCount - 1];
            }
        }

        public SoundPropagationInfo(int maxPortalDepth)
        {
            source = null;
            hasSourcePortal = false;
            volume = 1f;
            volumeMod = 1f;
            minRange = 0f;
            maxRange = 0f;
            aiRangeMax = 0f;
            distance = 0f;
            height = 0f;
            rangeMod = 1f;
            playerRangeMod = 1f;
            attenuation = 1f;
            blocking = 0f;
            chokeCount = 0;
            portalCount = 0;
            portalLimit = -1;
            pointCount = 0;
            sfxParams = SoundParams.Default;
            startRoom = null;
            lastRoom = null;
            portals = new RoomPortal [maxPortalDepth + 1];
            points = new Vector3[maxPortalDepth + 2];
        }

        /// <summary>
        /// AI listeners get aiRangeMax, players get maxRange scaled by playerRangeMod, and any
        /// other type gets maxRange unchanged; rangeMod is not applied here.
        /// </summary>
        public float GetMaxRange(EntityTypes entityType)
        {
            float range = maxRange;
            switch (entityType)
            {
                case EntityTypes.AI:
                    range = aiRangeMax;
                    break;
                case EntityTypes.Player:
                    range = maxRange * playerRangeMod;
                    break;
            }
            return range;
        }

        /// <summary>
        /// The checks against 1 only skip multiplying by 1. For example, maxRange 10, rangeMod 1.5
        /// and playerRangeMod 2 give 30.
        /// </summary>
        public float GetHighestMaxRange()
        {
            var range = maxRange;
            var mod = 1f;
            if (rangeMod != 1f)
                mod *= rangeMod;
            if (playerRangeMod != 1f)
                mod *= playerRangeMod;
            return range * mod;
        }
        
        /// <summary>
        /// There is no bounds check: pointCount must stay below points.Length, or the write throws
        /// IndexOutOfRangeException.
        /// </summary>
        public void AddPoint(Vector3 point)
        {
            points[pointCount] = point;
            pointCount++;
        }

        /// <summary>
        /// Besides extending the path, this adds the portal to the shared traversed set that
        /// HasTraversedPortal reads.
        /// </summary>
        public void AddPortal(RoomPortal portal)
        {
            portals[portalCount] = portal;
            portalCount++;
            traversedPortals.Add(portal);
        }

        /// <summary>
        /// Rewinds the path to a snapshot by copying the first pointCount entries. Entries past the
        /// count keep their old values but are ignored, because every reader stops at pointCount.
        /// </summary>
        public void SetPoints(int pointCount, Vector3[] points)
        {
            this.pointCount = pointCount;
            if (pointCount > 0)
            {
                for (int i = 0; i < pointCount; i++)
                {
                    this.points[i] = points[i];
                }
            }
        }

        /// <summary>
        /// Unlike AddPortal, this does not touch the traversed set. Rewinding to a parent's path
        /// therefore keeps the record of portals entered on other branches.
        /// </summary>
        public void SetPortals(int portalCount, RoomPortal[] portals)
        {
            this.portalCount = portalCount;
            if (portalCount > 0)
            {
                for (int i = 0; i < portalCount; i++)
                {
                    this.portals[i] = portals[i];
                }
            }
        }

        public bool HasTraversedPortal(RoomPortal portal)
        {
            return traversedPortals.Contains(portal);
        }

        /// <summary>
        /// Scans only the current path, not the shared traversed set.
        /// </summary>
        public bool ContainsPortal(RoomPortal portal)
        {
            if (portalCount > 0)
            {
                for (int i = 0; i < portalCount; i++)
                {
                    if (portals[i] == portal)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Resets path data and the added-up values, and empties the static traversed set. source,
        /// ranges, rooms and sfxParams are left alone. TryPropagateSound assigns every value it
        /// reads again before the next propagation.
        /// </summary>
        public void Clear()
        {
            hasSourcePortal = false;
            distance = 0f;
            height = 0f;
            rangeMod = 1f;
            playerRangeMod = 1f;
            attenuation = 1f;
            volume = 0f;
            volumeMod = 0f;
            gain = 0f;
            blocking = 0f;
            eavesdropping = 0f;
            chokeCount = 0;
            traversedPortals.Clear();
            portalLimit = -1;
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

    /// <summary>
    /// Serializable so the config reference can be set in the inspector. Apart from config, all
    /// working state is static and shared by every call of TryPropagateSound.
    /// </summary>
    [System.Serializable]
    public class SoundPropagation
    {
        private static int soundTypesCount = System.Enum.GetValues(typeof(AISoundType)).Length;

        [SerializeField]
        private SoundPropagationConfig config;
        
        private const float masterGain = 1f;
        /// <summary>
        /// maxDistance caps both straight-line checks and walked path lengths, in world units. The
        /// squared form is compared with SqrMagnitude results, which avoids a square root.
        /// </summary>
        private const float maxDistance = 250f;
        private const float maxDistanceSq = maxDistance * maxDistance;
        /// <summary>
        /// Caps the height added up along a path and the vertical gap between the player and the
        /// source.
        /// </summary>
        private const float maxHeight = 250f;
        private const float decay = 1f;
        
        private const float muffleDistance = 20f;
        private const float muffleDistanceSq = muffleDistance * muffleDistance;

        /// <summary>
        /// maxPortalCount caps how many portals of one room are sorted and sets the size of
        /// sortDistanceSq. maxPortalCountSorted is how many of the nearest portals are followed
        /// when the heuristic is on.
        /// </summary>
        private const int maxPortalCount = 128;
        private const int maxPortalCountSorted = 4;
        /// <summary>
        /// maxPortalDepth limits recursion depth. mufflePortalDepth is only used to size the rows
        /// of the per-depth buffers.
        /// </summary>
        private const int maxPortalDepth = 4;
        private const int mufflePortalDepth = 2;

        private const string lowPassCutoffFreqId = "Cutoff freq";

        public bool AllowPropagation => allowPropagation;
        /// <summary>
        /// Returns a literal equal to maxPortalDepth, so the two must be changed together.
        /// </summary>
        public static int MaxPortalDepth => 4;
        
        /// <summary>
        /// Static, so SetPropagation affects every instance. Sounds are rejected until propagation
        /// is switched on.
        /// </summary>
        private static bool allowPropagation = false;
        private static bool foundPlayer = false;
        private static bool repropagate;
        private static RaycastHit occluderHit;
        /// <summary>
        /// One snapshot row per depth, from 0 to maxPortalDepth. Each PropagateTo level copies pg's
        /// path into its own row before children overwrite pg, then restores from that row for each
        /// sibling portal.
        /// </summary>
        private static Vector3[][] points;
        private static RoomPortal[][] portals;
        private static PlayerEntity player;
        private static SoundInfo currentSound;
        private static SoundInfo playerSound;
        private static SoundPropagationInfo pg;
        private static SoundManager soundManager;
        private static AudioMixer masterMixer;
        private static AudioMixerGroup sfxMixer;
        private static AudioMixerGroup underwaterMixer;
        private static AudioMixerGroup muffledMixer;
        /// <summary>
        /// foundListeners collects listeners whose active sound was replaced during this
        /// propagation; they are applied and cleared at the end. foundListenersInRoom is scratch
        /// space refilled for each room.
        /// </summary>
        private static HashSet<SoundListener> foundListeners;
        private static HashSet<SoundListener> foundListenersInRoom;
        /// <summary>
        /// Runs parallel to the portal list during SortPortalsByDistanceToPoint and is swapped with
        /// it, so index i always holds the squared distance of list entry i.
        /// </summary>
        private static float[] sortDistanceSq;

        /// <summary>
        /// Looked up through GameManager on each access; the static methods use it to reach config.
        /// </summary>
        private static SoundPropagation Instance => GameManager.SoundManager.Propagation;

        /// <summary>
        /// Must run before any propagation, because every buffer used by the static methods is
        /// created here.
        /// </summary>
        public void Initialize()
        {
            pg = new SoundPropagationInfo(maxPortalDepth);
            currentSound = new SoundInfo(maxPortalDepth);
            playerSound = new SoundInfo(maxPortalDepth);
            foundListeners = new HashSet<SoundListener>();
            foundListenersInRoom = new HashSet<SoundListener>();
            occluderHit = new RaycastHit();

            points = new Vector3[maxPortalDepth + 1][];
            portals = new RoomPortal[maxPortalDepth + 1][];
            sortDistanceSq = new float[maxPortalCount];
            // With the current constants, each points row holds 6 entries and each portals row
            // holds 5, the same sizes as pg's arrays (4+2 and 4+1). Rows must stay at least that
            // long, because copies run up to pg's counts.
            for (int i = 0; i <= maxPortalDepth; i++)
            {
                points[i] = new Vector3[mufflePortalDepth + maxPortalDepth];
                portals[i] = new RoomPortal[mufflePortalDepth + maxPortalDepth - 1];
            }
        }

        /// <summary>
        /// Caches scene references. TryPropagateSound reads the player again anyway, since the
        /// player can change after this call.
        /// </summary>
        public void OnSceneSetup()
        {
            soundManager = GameManager.SoundManager;
            sfxMixer = soundManager.mixers.sfx;
            underwaterMixer = soundManager.mixers.underwater;
            muffledMixer = soundManager.mixers.muffled;
            player = GameManager.Player;
        }

        public void SetPropagation(bool allowed)
        {
            allowPropagation = allowed;
        }

        /// <summary>
        /// Returns true when the player's listener ended up with this sound as its active sound,
        /// and hands that sound back through foundPlayerSound.
        /// </summary>
        public static bool TryPropagateSound(SoundSource source, SoundParams sfxParams, out SoundInfo foundPlayerSound)
        {
            foundPlayer = false;
            // Assigned first so the out value is never left unset. On early returns it is the
            // playerSound record kept from an earlier call.
            foundPlayerSound = playerSound;

            if (!allowPropagation)
            {
                return false;
            }
            if (!GameManager.StateManager.GameInProgress || !GameManager.HasPlayer)
            {
                return false;
            }
            // A player made from the prefab after scene setup is not the one OnSceneSetup cached.
            player = GameManager.Player;
            
            SoundAsset asset;
            Vector3 source_pos = source.Position;
            Vector3 player_pos = GameManager.Player.Camera.CameraPosition;
            // A cheap early exit that runs before any room work. The squared camera-to-source
            // distance is compared with 250², and the vertical gap with 250. A source 300 units
            // away returns false.
            float distanceSq = Vector3.SqrMagnitude(player_pos - source_pos);
            float deltaY = Mathf.Abs(player_pos.y - source_pos.y);
            if (distanceSq > maxDistanceSq || deltaY > maxHeight)
                return false;
            float minRange;
            float soundRange;
            float soundAIRange;
            float soundVolume;
            float attenuation;
            int levelMin;
            int levelMax;
            AISoundFlags aiFlags;
            // Assigns and tests in one step through the asset's implicit bool conversion. A source
            // with no asset is not propagated.
            if (asset = source.Asset)
            {
                // A value of -1 on the asset means unset. Otherwise min range takes the larger
                // value and max range the smaller. For example, asset RangeMax 30 and source
                // MaxRange 20 give 20. AI range falls back to the final max range.
                minRange = asset.RangeMin != -1f ? Mathf.Max(asset.RangeMin, source.MinRange) : source.MinRange;
                soundRange = asset.RangeMax != -1f ? Mathf.Min(asset.RangeMax, source.MaxRange) : source.MaxRange;
                soundAIRange = asset.AIRangeMax != -1f ? asset.AIRangeMax : soundRange;
                soundVolume = asset.Volume;
                attenuation = asset.Attenuation;
                levelMin = (int)asset.AISoundLevelMin;
                levelMax = (int)asset.AISoundLevelMax;
                aiFlags = asset.AISoundFlags;
            }
            else
                return false;
            
            float volume = 1f;

            soundVolume *= sfxParams.volumeMod;
            
            float rangeMod = sfxParams.rangeMod;
            float playerRangeMod = 1f;
            int typeMod = sfxParams.typeMod;
            
            // typeMod shifts the AI level band. A min of 0 stays 0. levelMax can only drop,
            // because it is clamped to its original value. For example, min 2, max 5: typeMod +2
            // gives 4..5, and typeMod -3 gives 0..2.
            levelMin = levelMin > 0 ? Mathf.Clamp(levelMin + typeMod, 0, levelMax) : 0;
            levelMax = Mathf.Clamp(levelMax + typeMod, levelMin, levelMax);

            int portalLimit = source.PortalLimit;
            Room room = source.GetSoundRoom();
            
            Soundscape soundscape = null;
            float roomRangeMod = 1f;
            float roomPlayerHearRangeMod = 1f;
            // Without a room or soundscape, both room modifiers stay 1.
            if (room && room.TryGetSoundscape(out soundscape))
            {
                roomRangeMod = soundscape.PropagationRangeMod;
                roomPlayerHearRangeMod = soundscape.PlayerHearRangeMod;
            }

            // For example, range 10 with all modifiers 1 gives 100. A player at squared distance
            // 150 then rejects a sound whose levelMax is 0. With levelMax above 0, the sound still
            // goes on so AI listeners can be reached.
            float propagationRangeSq = soundRange * soundRange * rangeMod * roomRangeMod * roomPlayerHearRangeMod;
            if (soundVolume <= 0f || soundRange <= 0f || (levelMax <= 0 && distanceSq > propagationRangeSq))
                return false;
            
            // currentSound is the shared record that SeekListeners fills in for each listener
            // before offering it with OverrideActiveSound.
            currentSound.source = source;
            currentSound.asset = asset;
            currentSound.owner = source.Owner;
            currentSound.instigator = source.Instigator;
            currentSound.volume = volume;
            currentSound.AILevelMin = levelMin;
            currentSound.AILevelMax = levelMax;
            currentSound.AIFlags = aiFlags;
            currentSound.gain = masterGain * volume;

            float distance = 0f;
            float height = 0f;

            // Resets pg for the run from the source room. The path starts with the source position
            // as its only point.
            pg.source = source;
            pg.hasSourcePortal = false;
            pg.sfxParams = sfxParams;
            pg.minRange = minRange;
            pg.maxRange = soundRange;
            pg.aiRangeMax = soundAIRange;
            pg.rangeMod = rangeMod;
            pg.volume = volume;
            pg.volumeMod = soundVolume;
            pg.playerRangeMod = playerRangeMod;
            pg.distance = distance;
            pg.height = height;
            pg.gain = masterGain * volume;
            pg.blocking = 0f;
            pg.eavesdropping = 0f;
            pg.chokeCount = 0;
            pg.attenuation = attenuation;
            pg.portalCount = 0;
            pg.portalLimit = portalLimit;
            pg.pointCount = 0;
            pg.startRoom = room;
            pg.lastRoom = room;
            pg.AddPoint(source_pos);

            // A source inside a portal puts that portal first in the path. Passing it to
            // PropagateTo as the entry portal stops it being taken again, and distances are then
            // measured from it with GetConnectedPortalDistance.
            RoomPortal soundPortal = source.Propagation.roomPortal;
            if (soundPortal)
            {
                pg.AddPortal(soundPortal);
                pg.hasSourcePortal = true;
            }

            if (sfxParams.debugFlags.HasFlag(SoundDebugFlags.LogEvent))
            {
                Console.Log(string.Format("Propagating sound '{0}' from source '{1}' through room '{2}' through portal '{3}'.", source.Asset.name, source.name, room.name, soundPortal ? soundPortal.name : string.Empty));
            }
            PropagateTo(room, soundPortal, 0, pg);
            // The second run goes into the room behind the source portal. pg is reset because the
            // first run left it holding the last branch's values. lastRoom stays the source room,
            // so the first step cannot lead straight back there. hasSourcePortal and the traversed
            // set carry over from the first run.
            if (soundPortal)
            {
                Room oppositeRoom = soundPortal.GetOppositeRoom(room);
                if (oppositeRoom)
                {
                    pg.volume = volume;
                    pg.volumeMod = soundVolume;
                    pg.playerRangeMod = playerRangeMod;
                    pg.distance = distance;
                    pg.height = height;
                    pg.gain = masterGain * volume;
                    pg.blocking = 0f;
                    pg.eavesdropping = 0f;
                    pg.attenuation = attenuation;
                    pg.chokeCount = 0;
                    pg.portalCount = 0;
                    pg.portalLimit = portalLimit;
                    pg.pointCount = 0;
                    pg.startRoom = room;
                    pg.lastRoom = room;
                    pg.AddPoint(source_pos);
                    pg.AddPortal(soundPortal);
                    if (sfxParams.debugFlags.HasFlag(SoundDebugFlags.LogEvent))
                    {
                        Console.Log(string.Format("Propagating sound '{0}' from source '{1}' through room '{2}' through portal '{3}'.", source.Asset.name, source.name, oppositeRoom.name, soundPortal ? soundPortal.name : "none"));
                    }
                    PropagateTo(oppositeRoom, soundPortal, 0, pg);
                }
            }

            // After both runs, every listener whose sound was replaced applies it. The player's is
            // detected by comparing with the listener saved in playerSound.
            if (foundListeners.Count > 0)
            {
                foreach (var listener in foundListeners)
                {
                    if (listener == playerSound.listener)
                    {
                        foundPlayerSound = listener.ActiveSound;
                        foundPlayer = true;
                    }
                    listener.ApplyActiveSound();
                }
            }
            // Empties the shared state, including pg's static traversed set, so the next call
            // starts fresh.
            foundListeners.Clear();

            currentSound.Clear();
            pg.Clear();

            return foundPlayer;
        }

        /// <summary>
        /// Recursive depth-first walk. portal is the portal used to enter room, or null.
        /// portalDepth counts recursion levels; it can be one less than pg.portalCount when a
        /// source portal is in the path.
        /// </summary>
        private static void PropagateTo(Room room, RoomPortal portal, int portalDepth, SoundPropagationInfo pg)
        {
            if (room == null)
                return;
        
            // Runs before the depth check, so rooms reached at the maximum depth still deliver
            // sound to their listeners.
            SeekListeners(room, portalDepth, pg);
        
            // Stops at depth 4, at the source's portal limit, or in a room with no portals.
            if (portalDepth < maxPortalDepth && pg.WithinPortalLimit && room.PortalCount > 0)
            {
                // Get local variables to read from propagation struct
                SoundSource source = currentSound.source;
                List<RoomPortal> roomPortals = room.PortalList;
                RoomPortal testPortal;
                Room newRoom;
                // These locals keep the parent's values. Every sibling portal starts its
                // calculations from them, even though each child call overwrites pg.
                float distance = pg.distance;
                float propDistance = distance;
                float height = pg.height;
                float propHeight = height;
                float gain = pg.gain;
                float volume = pg.volume;
                _ = pg.volumeMod; // Readonly
                _ = pg.rangeMod; // Readonly
                float minRange = pg.minRange;
                float maxRange = pg.maxRange;
                float attenuation = pg.attenuation;
                float blocking = pg.blocking;
                float propBlocking = blocking;
                float eavesdropping = pg.eavesdropping;
                float propEavesdropping = eavesdropping;
                int chokeCount = pg.chokeCount;
                int propChokeCount = chokeCount;
                int portalCount = pg.portalCount;
                int pointCount = pg.pointCount;
                Vector3 point = pg.LastPoint;
                _ = pg.LastPortal;
                Room lastRoom = pg.lastRoom;

                // Optimise subsequent method calls and avoid unnecessary iterations by combining propagation sound struct into local arrays
                SetPoints(portalDepth, pg.pointCount, pg.points);
                SetPortals(portalDepth, pg.portalCount, pg.portals);

                int numPortalsToCheck = roomPortals.Count;
            
                // Use the optimisation heuristic (config setting) to sort the portals from nearest to furthest from our player (outward-inward propagation) and then early out by the max portal limit (this would be closest portals only)
                if (Instance.config.UseOptimizationHeuristic)
                {
                    numPortalsToCheck = SortPortalsByDistanceToPoint(numPortalsToCheck, ref roomPortals, player.mainCameraTr.position);
                    if (numPortalsToCheck > maxPortalCountSorted)
                    {
                        numPortalsToCheck = maxPortalCountSorted;
                    }
                }
            
                // We actually have to do the propagatation (recursively) - iterate relevant room portals next
                for (int index = 0; index < numPortalsToCheck; index++)
                {
                    testPortal = roomPortals[index];
                    newRoom = testPortal.GetOppositeRoom(room);
                
                    // Make sure not to do the same portal as last time or any other checks
                    if (portal && testPortal == portal)
                        continue;
                    if (ContainsPortal(portals[portalDepth], portalCount, testPortal))
                        continue;
                    if (Vector3.SqrMagnitude(testPortal.Position - point) > maxDistanceSq)
                        continue;
                    
                    // With an entry portal, the walked distance grows by the connected distance
                    // between the two portals. From the source room without one, it is the
                    // straight line from the source.
                    if (portal)
                        propDistance = distance + testPortal.GetConnectedPortalDistance(portal);
                    else
                        propDistance = Vector3.Distance(testPortal.Position, point);
                    // Compares with the unscaled maxRange. Portals at or beyond it would give zero
                    // volume anyway.
                    if (propDistance > maxRange || propDistance > maxDistance)
                        continue;
                
                    // Vertical changes add up as absolute values. Climbing 3 and then dropping 3
                    // counts as 6.
                    propHeight = height + Mathf.Abs(testPortal.Position.y - point.y);
                    if (propHeight > maxHeight)
                        continue;

                    bool eavesdrop = player.Mobility.IsEavesdropping;
                    float eavesdropBlockerPercentage = testPortal.GetSoundBlockerPercentage(eavesdrop, player.Mobility.EavesdropBlocker);
                    // A portal blocker p is combined with what is already blocked as 1 -
                    // (1-p)(1-blocking). For example, blocking 0.5 and p 0.5 give 0.75. When the
                    // player is eavesdropping, eavesdropping becomes p, so that much is restored.
                    // The portal is dropped only when fully blocked with nothing restored.
                    if (eavesdropBlockerPercentage > 0f)
                    {
                        float eavesdropBlockerRemainder = (1f - eavesdropBlockerPercentage);
                        propBlocking = 1f - eavesdropBlockerRemainder * (1f - blocking);
                        if (eavesdrop)
                            propEavesdropping = 1f - eavesdropBlockerRemainder;
                        if (propBlocking >= 1f && propEavesdropping <= 0f)
                            continue;
                    }
                    else
                    {
                        // A portal without a blocker carries the parent's values through
                        // unchanged.
                        propBlocking = blocking;
                        propEavesdropping = eavesdropping;
                    }
                
                    // Choke detection
                    propChokeCount = chokeCount;
                    if (testPortal.SoundPortalChoke > 0)
                    {
                        if (propChokeCount == 0 || testPortal.SoundPortalChoke < propChokeCount)
                            propChokeCount = testPortal.SoundPortalChoke;
                    }
                    
                    // The volume is the distance falloff between minRange and maxRange times the
                    // asset attenuation. For example, min 2, max 10, distance 6 and attenuation
                    // 0.8 give 0.5 × 0.8 = 0.4. Distance equal to maxRange gives 0 and the portal
                    // is skipped.
                    volume = Attenuate(gain * (1f - Mathf.Clamp01(propBlocking - propEavesdropping)), propDistance, minRange, maxRange) * attenuation;

                    if (volume <= 0f)
                        continue;
                    
                    // A portal needs a room on the other side, and may not lead straight back to
                    // the room this one was entered from.
                    if (!newRoom || newRoom == lastRoom)
                        continue;
                    
                    // With the heuristic on, a portal already entered anywhere in this
                    // propagation, including the other run, is never entered again.
                    if (Instance.config.UseOptimizationHeuristic && pg.HasTraversedPortal(testPortal))
                    {
                        continue;
                    }
        
                    // Builds the child's state: restore this level's path from its row, append
                    // testPortal and its position, and record this room as the child's lastRoom.
                    pg.distance = propDistance;
                    pg.height = propHeight;
                    pg.blocking = propBlocking;
                    pg.eavesdropping = propEavesdropping;
                    pg.chokeCount = propChokeCount;
                    pg.volume = volume; // Let's keep track of the last correct volume result so that when we duplicate an arm to the next portal we don't have to re-calculate at all those calculations again
                    pg.SetPortals(portalCount, portals[portalDepth]);
                    pg.SetPoints(pointCount, points[portalDepth]);
                    pg.AddPortal(testPortal);
                    pg.AddPoint(testPortal.Position);
                    pg.lastRoom = room;
                    if (pg.sfxParams.debugFlags.HasFlag(SoundDebugFlags.LogEvent))
                    {
                        Console.Log(string.Format("Propagating sound '{0}' from source '{1}' through room '{2}' through portal '{3}' with volume '{4}' and blocking '{5}'.", source.Asset.name, source.name, newRoom.name, testPortal.name, volume, propBlocking));
                    }
                    PropagateTo(newRoom, testPortal, portalDepth + 1, pg);
                }
            }
        }

        /// <summary>
        /// For each listener in the room, works out what it would hear from the last path point. It
        /// replaces the listener's active sound when there is none or the new one has higher
        /// priority.
        /// </summary>
        private static void SeekListeners(Room room, int portalDepth, SoundPropagationInfo pg)
        {
            SoundSource source = pg.source;
            float distance = pg.distance;
            float height = pg.height;
            float minRange = pg.minRange;
            float maxRange = pg.maxRange;
            float rangeModSfx = pg.rangeMod;
            float playerRangeMod = pg.playerRangeMod;
            float roomRangeMod = 1f;
            float roomPlayerHearRangeMod = 1f;
            float gain = pg.gain;
            float volume = pg.volume;
            float attenuation = pg.attenuation;
            float blocking = pg.blocking;
            float occlusion = 0f;
            float eavesdropping = pg.eavesdropping;
            int chokeCount = pg.chokeCount;
            int pointCount = pg.pointCount;
            int portalCount = pg.portalCount;
            
            SoundListenerType type = SoundListenerType.None;
            Vector3 point = pg.LastPoint;
            AudioMixerGroup mixerGroup = source.MixerGroup;
            
            // Snapshots the path for the currentSound copies further down.
            SetPoints(portalDepth, pg.pointCount, pg.points);
            SetPortals(portalDepth, pg.portalCount, pg.portals);
            
            // Fills foundListenersInRoom and returns how many listeners it found; an empty room
            // does nothing.
            if (SoundManager.TryGetListeners(room, foundListenersInRoom) > 0)
            {                
                Soundscape soundscape;
                float lastDistance = distance;
                float lastHeight = height;
                float lastVolume = volume;
                float lastGain = gain;
                // Uses the soundscape of the listener's room. TryPropagateSound used the source
                // room's soundscape for its early range check.
                if (room.TryGetSoundscape(out soundscape))
                {
                    roomRangeMod *= soundscape.PropagationRangeMod;
                    roomPlayerHearRangeMod *= soundscape.PlayerHearRangeMod;
                }
                foreach (var listener in foundListenersInRoom)
                {
                    // Player listeners are always considered. AI listeners are considered only
                    // when the sound has a nonzero AI level.
                    var isOwner = listener.Owner == currentSound.owner;
                    type = listener.ListenerType;
                    if (type == SoundListenerType.Player || currentSound.AILevelMax != 0)
                    {
                        // The owner of the sound hears it at full gain and distance 0, with no
                        // range or occlusion checks.
                        if (isOwner)
                        {
                            lastVolume = gain;
                            lastDistance = 0f;
                        }
                        else
                        {
                            // Recomputed from pg for each listener so that earlier listeners'
                            // scaling does not build up. For example, maxRange 20 and rangeMod 1.5
                            // give 30. A player in a room with hear modifier 0.5 gets 15; an AI
                            // listener gets min(aiRangeMax, 30).
                            minRange = pg.minRange;
                            maxRange = pg.maxRange;
                            minRange *= rangeModSfx * roomRangeMod;
                            maxRange *= rangeModSfx * roomRangeMod;
                        
                            if (type == SoundListenerType.Player)
                            {
                                minRange *= playerRangeMod * roomPlayerHearRangeMod;
                                maxRange *= playerRangeMod * roomPlayerHearRangeMod;
                            }
                            else if (type == SoundListenerType.AI || type == SoundListenerType.AISenseAlarm)
                            {
                                maxRange = Mathf.Min(pg.aiRangeMax, maxRange);
                            }
                            
                            float distanceToListenerSq = Vector3.SqrMagnitude(listener.Position - point);
                            if (distanceToListenerSq > maxDistanceSq)
                                continue;
                            
                            // Total distance is the walked path plus the straight line from the
                            // last point. A path of 12 with the listener 5 away gives 17.
                            lastDistance = distance + Mathf.Sqrt(distanceToListenerSq);
                            if (lastDistance > maxRange || lastDistance > maxDistance)
                                continue;
                            
                            lastHeight = height + Mathf.Abs(listener.Position.y - point.y);
                            if (lastHeight > maxHeight)
                                continue;
                            
                            // Only a player listener gets credit for eavesdropping.
                            eavesdropping = type == SoundListenerType.Player ? pg.eavesdropping : 0f;
                            // The occlusion raycast runs only when nothing along the path blocks
                            // the sound. Occlusion is 1 minus OccludeVolumeMod, so the default of
                            // 1 gives 0.
                            if (type == SoundListenerType.Player && blocking <= 0f && IsOccluded(source, source.Position, listener.Position)) // use sound position, not propagation point, as we're hearing through portal walls
                            {
                                occlusion = 1f - Instance.config.OccludeVolumeMod;
                            }
                            else
                            {
                                occlusion = 0f;
                            }

                            // lastGain is reduced by the blocked fraction and by occlusion, and is
                            // kept on the sound record. lastVolume comes from Attenuate's falloff
                            // between minRange and maxRange, times attenuation.
                            lastGain = gain * (1f - Mathf.Clamp01(blocking - eavesdropping)) * (1f - occlusion);
                            lastVolume = Attenuate(lastGain, lastDistance, minRange, maxRange) * attenuation;

                            if (lastVolume <= 0f)
                                continue;
                        }

                        // The record's path is the snapshot for this depth, with the listener's
                        // position added as its final point.
                        currentSound.anchorPoint = point;
                        currentSound.listener = listener;
                        currentSound.distance = lastDistance;
                        currentSound.height = lastHeight;
                        currentSound.volume = lastVolume;
                        currentSound.gain = lastGain;
                        currentSound.attenuation = attenuation;
                        currentSound.blocking = blocking;
                        currentSound.occlusion = occlusion;
                        currentSound.rangeMin = minRange;
                        currentSound.rangeMax = maxRange;
                        currentSound.eavesdropping = eavesdropping;
                        currentSound.SetPortals(portalCount, portals[portalDepth]);
                        currentSound.SetPoints(pointCount, points[portalDepth]);
                        currentSound.mixerGroup = source.MixerGroup;
                        currentSound.AddPoint(listener.Position);

                        // Ties in both volume and distance keep the existing active sound.
                        if (!listener.HasActiveSound || IsEffectivelyLouder(currentSound, listener.ActiveSound))
                        {
                            if (type == SoundListenerType.Player)
                            {
                                // Only player listeners get a mixer group chosen from underwater,
                                // muffle, source override and room state.
                                mixerGroup = GetMixerGroup(listener, room, pg, currentSound);
                                currentSound.mixerGroup = mixerGroup;
                            }
                                
                            listener.OverrideActiveSound(currentSound);
                            foundListeners.Add(listener);
                            
                            if (type == SoundListenerType.Player)
                            {
                                foundPlayer = true;
                                // Kept so that TryPropagateSound can recognise the player's
                                // listener once the runs end.
                                playerSound = listener.ActiveSound;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The checks run in this order: underwater player, muffled, source override, room
        /// soundscape, and finally the config default.
        /// </summary>
        private static AudioMixerGroup GetMixerGroup(SoundListener listener, Room room, SoundPropagationInfo pg, SoundInfo soundInfo)
        {
            var mixerGroup = Instance.config.MixerGroup;
            if (listener.ListenerType == SoundListenerType.Player && listener.OwnerEntity is PlayerEntity player && player.Mobility.IsUnderwater)
            {
                mixerGroup = Instance.config.UnderwaterMixerGroup;
            }
            else if (ShouldMuffle(pg.portalCount, pg.hasSourcePortal, soundInfo.blocking, soundInfo.eavesdropping, pg.chokeCount))
            {
                mixerGroup = Instance.config.MuffleMixerGroup;
            }
            else if (soundInfo.source.HasOverrideMixer)
            {
                mixerGroup = soundInfo.source.MixerGroup;
            }
            else if(room && room.Config && room.Config.Soundscape)
            {
                mixerGroup = room.Config.Soundscape.MixerGroup;
            }
            return mixerGroup;
        }
        
        /// <summary>
        /// A sound that has passed no portal is never muffled. Otherwise it is muffled when
        /// blocking exceeds eavesdropping by more than 0.05. With a choke, it is also muffled when
        /// the portals counted reach the choke. For example, 3 portals including a source portal,
        /// eavesdropping, and choke 2 give 1, so it is not muffled; without eavesdropping the count
        /// is 2, so it is.
        /// </summary>
        private static bool ShouldMuffle(int portalCount, bool sourcePortal, float blocking, float eavesdropping, int chokeCount)
        {
            if (portalCount > 0)
            {
                if ((blocking - eavesdropping) > 0.05f)
                    return true;
                // Check if sound should be muffled due to a choke layer between where the sound originated and where the listener is after eavesdrop modifier
                if (chokeCount > 0)
                {
                    // Subtract one from the amount of portals passed if sound was heard through portal walls
                    if (sourcePortal)
                        portalCount--;
                    // Subtract one from the amount of portals passed if listener is eavesdropping and using crawl space
                    if (eavesdropping > 0f)
                        portalCount--;
                    if (portalCount < 0) 
                        portalCount = 0;
                    
                    if (portalCount >= chokeCount)
                        return true;
                }
            }
            return false;
        }
        
        /// <summary>
        /// Casts a line against OccludeLayer, ignoring triggers. With ignore colliders, only the
        /// first collider hit is tested; if the source ignores that collider, the result is false.
        /// </summary>
        private static bool IsOccluded(SoundSource source, Vector3 sourcePosition, Vector3 listenerPosition)
        {
            if (source.HasIgnoreColliders)
            {
                if (UnityEngine.Physics.Linecast(sourcePosition, listenerPosition, out occluderHit, Instance.config.OccludeLayer, QueryTriggerInteraction.Ignore))
                {
                    if (source.ShouldIgnoreCollider(occluderHit.collider))
                    {
                        return false;
                    }
                    return true;
                }
            }
            else
            {
                return UnityEngine.Physics.Linecast(sourcePosition, listenerPosition, Instance.config.OccludeLayer, QueryTriggerInteraction.Ignore);
            }
            return false;
        }

        /// <summary>
        /// Computes its falloff on the squared values as passed. For example, distanceSq 36,
        /// rangeMinSq 4 and rangeMaxSq 100 give 1 - 32/96 ≈ 0.667.
        /// </summary>
        public static float CalculateVolume(float gain, float distanceSq, float rangeMinSq, float rangeMaxSq, float blocking, float eavesdropping, float occlusion)
        {
            return Attenuate(gain * (1f - Mathf.Clamp01(blocking - eavesdropping)) * (1f - occlusion), distanceSq, rangeMinSq, rangeMaxSq);
        }

        /// <summary>
        /// Linear falloff: 1 at or inside minDistance, 0 beyond maxDistance. For example, min 2,
        /// max 10 and distance 6 give 0.5.
        /// </summary>
        public static float Attenuate(float volume, float distance, float minDistance, float maxDistance)
        {
            if (distance > maxDistance)
            {
                volume = 0f;
            }
            else if (distance > minDistance)
            {
                volume = Mathf.Lerp(1f, 0f, (distance - minDistance) / (maxDistance - minDistance));
            }
            else
            {
                volume = 1f;
            }
            return volume;
        }

        /// <summary>
        /// True only when the new sound is louder, or equally loud and strictly nearer.
        /// </summary>
        public static bool IsEffectivelyLouder(SoundInfo newSound, SoundInfo oldSound)
        {
            return ComparePriority(newSound, oldSound) >= 1;
        }

        public static bool IsEffectivelyLouder(float volumeA, float distanceA, float volumeB, float distanceB)
        {
            return ComparePriority(volumeA, distanceA, volumeB, distanceB) >= 1;
        }

        /// <summary>
        /// Volume decides first and distance breaks ties, with the nearer sound winning. For
        /// example, 0.5 at 10 against 0.5 at 8 gives -1.
        /// </summary>
        public static int ComparePriority(SoundInfo sound, SoundInfo otherSound)
        {
            var result = 0;
            if (sound.volume > otherSound.volume)
                result = 1;
            else if (otherSound.volume > sound.volume)
                result = -1;
            else if (sound.distance < otherSound.distance)
                result = 1;
            else if (otherSound.distance < sound.distance)
                result = -1;
            return result;
        }
        
        public static int ComparePriority(float volumeA, float distanceA, float volumeB, float distanceB)
        {
            var result = 0;
            if (volumeA > volumeB)
                result = 1;
            else if (volumeB > volumeA)
                result = -1;
            else if (distanceA < distanceB)
                result = 1;
            else if (distanceB < distanceA)
                result = -1;
            return result;
        }

        /// <summary>
        /// On a full tie the first argument is returned.
        /// </summary>
        public static SoundInfo GetHigherPriority(SoundInfo sound, SoundInfo otherSound)
        {
            SoundInfo result;
            var comparison = ComparePriority(sound, otherSound);
            if (comparison == 1)
            {
                result = sound;
            }
            else if (comparison == -1)
            {
                result = otherSound;
            }
            else
            {
                result = sound;
            }
            return result;
        }

        private static bool ContainsPortal(RoomPortal[] portals, int portalCount, RoomPortal portal)
        {
            if (portalCount > 0)
            {
                for (int i = 0; i < portalCount; i++)
                {
                    if (portals[i] == portal)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// The row for portalDepth must hold at least pointCount entries; Initialize sizes each row
        /// for this.
        /// </summary>
        private static void SetPoints(int portalDepth, int pointCount, Vector3[] targetPoints)
        {
            if (pointCount > 0)
            {
                for (int j = 0; j < pointCount; j++)
                {
                    points[portalDepth][j] = targetPoints[j];
                }
            }
        }
        
        /// <summary>
        /// Same rule for portals: the row must hold at least portalCount entries.
        /// </summary>
        private static void SetPortals(int portalDepth, int portalCount, RoomPortal[] targetPortals)
        {
            if (portalCount > 0)
            {
                for (int j = 0; j < portalCount; j++)
                {
                    portals[portalDepth][j] = targetPortals[j];
                }
            }
        }
        
        /// <summary>
        /// Selection sort over squared distances. It returns how many portals are within range.
        /// Entries within range are moved to the front of the list before sorting, so entries
        /// beyond range end up after them.
        /// </summary>
        private static int SortPortalsByDistanceToPoint(int portalCount, ref List<RoomPortal> portals, Vector3 origin)
        {
            int index = 0;
            if (portalCount == 0)
                return index;

            // Only the first 128 entries are considered, because sortDistanceSq holds 128 values.
            portalCount = Mathf.Min(maxPortalCount, portalCount);
            for (int i = 0; i < portalCount; i++)
            {
                // Swaps each in-range portal down to the next free front slot and keeps its
                // squared distance at the same index. For example, distances 300, 10, 400 and 5
                // leave the two in-range portals at indices 0 and 1.
                float distanceSq = Vector3.SqrMagnitude(portals[i].Position - origin);
                if (distanceSq > maxDistanceSq)
                    continue;
                var inRangePortal = portals[i];
                portals[i] = portals[index];
                portals[index] = inRangePortal;
                sortDistanceSq[index] = distanceSq;
                index += 1;
            }
            
            // Selection sort over the in-range prefix, with portals and distances swapped in
            // parallel.
            for (int i = 0; i < index - 1; i++)
            {
                int min = i;
                for (int j = i + 1; j < index; j++)
                {
                    if (sortDistanceSq[j] < sortDistanceSq[min])
                    {
                        min = j;
                    }
                }
                var tempPortal = portals[min];
                var tempDistanceSq = sortDistanceSq[min];
                portals[min] = portals[i];
                portals[i] = tempPortal; 
                sortDistanceSq[min] = sortDistanceSq[i];
                sortDistanceSq[i] = tempDistanceSq; 
            }
            
            return index;
        }
    }
}
