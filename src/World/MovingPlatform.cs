/*
 * Moves a platform between two configured poses or along the nodes of a track, and tracks its
 * progress as a cycle position from 0 at the start (or first node) to 1 at the end (or last node).
 * Move requests set InMotion, the direction, the target speed and the per-axis motion flags.
 * FixedUpdate then interpolates or force-moves position and rotation, clears each axis flag as it
 * arrives, and stops or chains on to the next track node once no flag is left. After every step
 * the cycle position switches crusher damage, AI navmesh pieces, sound blockers and ranged events.
 * State round-trips through StateData, and Start places the platform at its configured start only
 * when LoadData has not already set HasSetup.
 */
using System;
using UnityEngine;
using UnityEngine.AI;
using Unity.AI.Navigation;
using UnityEngine.Events;

using Elnevel.Entity;
using Elnevel.Saving;
using Elnevel.Sound;
using Elnevel.AI;
using Elnevel.Physics;
using Elnevel.Players;

namespace Elnevel.World
{
	/// <summary>
	/// Holds the inspector configuration in the nested settings classes together with the runtime
	/// motion state, which is saved and restored through ISaveComponent.
	/// </summary>
	public class MovingPlatform : EntityBehaviour, ISaveComponent
	{
		public enum CrushTypes : int
		{
			Forwards = 0,
			Backwards = 1,
			Both = 2,
		}

		/// <summary>
		/// Manual moves between the start and end offsets, which are set in Parent's space. Track
		/// steps from node to node along a PlatformTrack.
		/// </summary>
		public enum MotionTypes : int
		{
			Manual = 0,
			Track = 1,
		}

		public enum MoveStates : int
		{
			None = 0,
			Forward = 1,
			Backwards = 2,
		}

		/// <summary>
		/// Inspector settings that describe how the platform moves. At runtime they are only read,
		/// through getters.
		/// </summary>
		[Serializable]
		public class MotionVariables
		{
			public bool Enabled { get => enabled; }
			public MotionTypes MotionType { get => motionType; }
			public PlatformTransformMotionFlags MotionFlags { get => motionFlags; }
			public Transform Transform { get => transform; }
			public Transform Parent { get => parent; }
			public PlatformTrack Track { get => track; }
			public int StartTrackNode { get => startTrackNode; }
			public float StartCycleAmount { get => startCycleAmount; }
			public float Delay { get => delay; }
			public bool Interruptible { get => interruptible; }

			public PlatformMotionFlags PositionType { get => positionType; }
			public float Acceleration { get => acceleration; }
			public float Speed { get => speed; }
			public float ForwardSpeedModifier { get => forwardSpeedModifier; }
			public float BackwardSpeedModifier { get => backwardSpeedModifier; }

			public PlatformMotionFlags RotationType { get => rotationType; }
			public float AngularAcceleration { get => angularAcceleration; }
			public float AngularSpeed { get => angularSpeed; }

			public Vector3 StartPosition { get => startPosition; }
			public Vector3 EndPosition { get => endPosition; }
			public Vector3 StartRotation { get => startRotation; }
			public Vector3 EndRotation { get => endRotation; }

			/// <summary>
			/// True when any of the given bits is configured, so passing Position|Rotation returns
			/// true if either one is set.
			/// </summary>
			public bool HasMotionFlag(PlatformTransformMotionFlags flags)
			{
				return (motionFlags & flags) != 0;
			}

			[SerializeField] private bool enabled;
			[SerializeField] private MotionTypes motionType;
			/// <summary>
			/// Axes the platform animates. Move copies them into the runtime motionFlags for every
			/// new leg.
			/// </summary>
			[SerializeField, EnumMask] private PlatformTransformMotionFlags motionFlags;

			/// <summary>
			/// Both this and parent fall back to the component's own transform in OnInitialize when
			/// they are left empty.
			/// </summary>
			[SerializeField] private Transform transform;
			[SerializeField] private Transform parent;

			[SerializeField] private PlatformTrack track;
			/// <summary>
			/// Used by Start in Track mode when no save was loaded first.
			/// </summary>
			[SerializeField] private int startTrackNode = 0;

			/// <summary>
			/// Used by Start in Manual mode when no save was loaded first.
			/// </summary>
			[SerializeField, Range(0, 1)] private float startCycleAmount;

			/// <summary>
			/// Seconds between a Move and the actual motion. OnUpdate counts it down, and
			/// FixedUpdate does nothing while it is positive.
			/// </summary>
			[SerializeField] private float delay;
			/// <summary>
			/// When false, Move calls that arrive while the platform is moving are ignored,
			/// including reversals.
			/// </summary>
			[SerializeField] private bool interruptible = true;

			[Header("Position")]
			[SerializeField] private PlatformMotionFlags positionType;
			[SerializeField] private float acceleration = 1f;
			[SerializeField] private float speed = 1f;
			/// <summary>
			/// The forward and backward modifiers multiply speed according to the sign of the
			/// direction (see GetMotionTargetSpeed).
			/// </summary>
			[SerializeField] private float forwardSpeedModifier = 1f;
			[SerializeField] private float backwardSpeedModifier = 1f;

			/// <summary>
			/// Offsets in Parent's local space. GetStartPosition and GetEndPosition turn them into
			/// world points.
			/// </summary>
			[SerializeField] private Vector3 startPosition;
			[SerializeField] private Vector3 endPosition;

			[Header("Rotation")]
			[SerializeField] private PlatformMotionFlags rotationType;
			[SerializeField] private float angularAcceleration = 10f;
			[SerializeField] private float angularSpeed = 10f;

			/// <summary>
			/// Euler angles applied on top of Parent's world rotation.
			/// </summary>
			[SerializeField] private Vector3 startRotation;
			[SerializeField] private Vector3 endRotation;
		}

		/// <summary>
		/// OnInitialize gives the listener a PhysicsParenter. GetObstructFlags queries the
		/// blockers, and UpdateCrushers switches the crushers' damage triggers by direction and
		/// cycle range.
		/// </summary>
		[Serializable]
		public class PhysicsVariables
		{
			[SerializeField] private Rigidbody rigidbody;
			[SerializeField] private PhysicsListener listener;

			[SerializeField] private PlatformBlocker[] blockers;

			[Header("Crush")]
			[SerializeField] private PhysicsCrusherProperty[] crushers;

			public int BlockerCount { get => blockers.Length; }
			public int CrusherCount { get => crushers.Length; }

			public PhysicsListener Listener { get => listener; }

			public PlatformBlocker GetBlocker(int index)
			{
				return blockers[index];
			}

			public PhysicsCrusherProperty GetCrusherProperty(int index)
			{
				return crushers[index];
			}
		}

		/// <summary>
		/// When set, moves require its power requirements to be met, and OnPowerChanged is
		/// subscribed to it for the component's lifetime.
		/// </summary>
		[Serializable]
		public class InteractionSettings
		{
			public ElectricalBehaviour ElectricalBehaviour { get => electricBehaviour; }

			[SerializeField] private ElectricalBehaviour electricBehaviour;
		}

		/// <summary>
		/// Settings for the navmesh obstacles, links, path links and colliders that UpdateAIPath
		/// enables as the platform moves.
		/// </summary>
		[Serializable]
		public class AISettings
		{
			public AIReactionTarget ReactionTarget { get => reactionTarget; }
			public int PathPropertyCount { get => paths.Length; }

			[SerializeField] private AIReactionTarget reactionTarget;

			[Header("Pathing")]
			[SerializeField] private AIPathProperty[] paths;

			public AIPathProperty GetPathProperty(int index)
			{
				return paths[index];
			}
		}

		/// <summary>
		/// In Manual mode only the cycle range decides whether this entry is active. In Track mode
		/// only Enabled and a NodeIndex equal to the current node decide it.
		/// </summary>
		[Serializable]
		public class AIPathProperty
		{
			public NavMeshObstacle Obstacle { get => obstacle; }
			public NavMeshLink Link { get => link; }
			public NavMeshLinkCustomizer PathLink { get => pathLink; }
			public Collider Collider { get => collider; }
			public bool Enabled { get => enabled; }
			public bool Carve { get => carve; }
			public float CyclePositionMin { get => cyclePositionMin; }
			public float CyclePositionMax { get => cyclePositionMax; }
			public int NodeIndex { get => nodeIndex; }

			[SerializeField] private NavMeshObstacle obstacle;
			[SerializeField] private NavMeshLink link;
			[SerializeField] private NavMeshLinkCustomizer pathLink;
			[SerializeField] private Collider collider;
			[SerializeField] private bool enabled;
			[SerializeField] private bool carve;
			/// <summary>
			/// The minimum and maximum bound an inclusive range of cycle positions.
			/// </summary>
			[SerializeField, Range(0, 1)] private float cyclePositionMin;
			[SerializeField, Range(0, 1)] private float cyclePositionMax;
			[SerializeField] private int nodeIndex;
		}

		/// <summary>
		/// SFXSource plays the start and stop sounds. MotionSource plays the loop sound while the
		/// platform moves and is stopped in OnMoveStop.
		/// </summary>
		[Serializable]
		public class SoundSettings
		{
			public SoundSource SFXSource { get => sfxSource; }
			public SoundSource MotionSource { get => motionSource; }

			public int SoundBlockerPropertyCount { get => blockers.Length; }

			[SerializeField] private SoundSource sfxSource;
			[SerializeField] private SoundSource motionSource;

			[SerializeField] private SoundBlockerProperty[] blockers;

			public SoundBlockerProperty GetBlockerProperty(int index)
			{
				return blockers[index];
			}
		}

		/// <summary>
		/// The blocker is set open only while the cycle position lies inside the inclusive range
		/// and open is true. Otherwise it is set closed.
		/// </summary>
		[Serializable]
		public class SoundBlockerProperty
		{
			public SoundBlocker Blocker { get => blocker; }
			public bool IsOpen { get => open; }
			public float CyclePositionMin { get => cyclePositionMin; }
			public float CyclePositionMax { get => cyclePositionMax; }

			[SerializeField] private SoundBlocker blocker;
			[SerializeField] private bool open;
			[SerializeField, Range(0, 1)] private float cyclePositionMin;
			[SerializeField, Range(0, 1)] private float cyclePositionMax;
		}

		/// <summary>
		/// OnStartMoving and OnStopMoving are invoked by OnMoveStart and OnMoveStop. The properties
		/// array holds events filtered by motion, direction and range.
		/// </summary>
		[Serializable]
		public class EventSettings
		{
			public int EventCount { get => properties.Length; }
			public PlatformEvent OnMoveStartEvent { get => OnStartMoving; }
			public PlatformEvent OnMoveStopEvent { get => OnStopMoving; }

			[SerializeField] private EventProperty[] properties;

			[SerializeField] private PlatformEvent OnStartMoving;
			[SerializeField] private PlatformEvent OnStopMoving;

			[SerializeField] private PlatformEvent OnStartMovingToEnd;
			[SerializeField] private PlatformEvent OnStartMovingToStart;

			[SerializeField] private PlatformEvent OnReachStart;
			[SerializeField] private PlatformEvent OnReachEnd;

			public EventProperty GetProperty(int index)
			{
				return properties[index];
			}
		}

		/// <summary>
		/// Fires OnEvent with the last instigator when ShouldPlayEvent accepts it. A flag field
		/// left at None means that aspect is not filtered.
		/// </summary>
		[Serializable]
		public class EventProperty
		{
			public string EventName { get => eventName; }
			public PlatformEventFlags MotionFlags { get => motionFlags; }
			public PlatformDirectionFlags DirectionFlags { get => directionFlags; }
			public float CyclePositionMin { get => cyclePositionMin; }
			public float CyclePositionMax { get => cyclePositionMax; }
			public UnityEvent<GameObject> OnActivateEvent { get => OnEvent; }

			[SerializeField] private string eventName;
			[SerializeField, EnumMask] private PlatformEventFlags motionFlags;
			[SerializeField, EnumMask] private PlatformDirectionFlags directionFlags;
			[SerializeField, Range(0, 1)] private float cyclePositionMin;
			[SerializeField, Range(0, 1)] private float cyclePositionMax;

			[SerializeField] private UnityEvent<GameObject> OnEvent;

			public bool HasMotionFlag(PlatformEventFlags flags)
			{
				return (motionFlags & flags) != 0;
			}

			public bool HasDirectionFlag(PlatformDirectionFlags flags)
			{
				return (directionFlags & flags) != 0;
			}
		}

		[Serializable]
		public class EditorSettings
		{
			public MeshFilter EditorMesh { get => editorMesh; }

			[SerializeField] private MeshFilter editorMesh;
		}

		/// <summary>
		/// Snapshot written by SaveData and read by LoadData. Enum flags are stored as ints, and
		/// node objects are stored only as indices.
		/// </summary>
		public struct StateData
		{
			public Vector3 position;
			public Quaternion rotation;
			public bool motion;
			public bool interrupted;
			public int direction;
			public int motionFlags;
			public int obstructFlags;
			public float delayTimer;
			public float moveVelocity;
			public float targetSpeed;
			public float speedMod;
			public float angularVelocity;
			public float targetAngularSpeed;
			public int trackFlags;
			public int currentNode;
			public int targetNode;
			public int destinationNode;
			public float cyclePosition;
			public float positionCycle;
			public float rotationCycle;
			/// <summary>
			/// Left at its default when the instigator is missing or has no save id.
			/// </summary>
			public SaveObjectId instigatorId;
		}

		/// <summary>
		/// Set by Move. Cleared by Stop, by Interrupt, or when FixedUpdate finishes the final leg.
		/// </summary>
		public bool InMotion { get; private set; }

		/// <summary>
		/// Computed once in OnInitialize from the array lengths, so per-step code skips blockers or
		/// crushers that have none.
		/// </summary>
		private PhysicsComponentFlags PhysicsFlags { get; set; }
		/// <summary>
		/// Set by OnCrushDamage and reported as PlayerCorpse. Nothing in this class clears it.
		/// </summary>
		private bool HasCrushedPlayer { get; set; }
		/// <summary>
		/// Set by LoadData or Start so that Start does not overwrite a pose restored from a save.
		/// LoadData must run before Start for this to work.
		/// </summary>
		private bool HasSetup { get; set; }
		public PhysicsParenter PhysicsParenter { get => platformParenter; }

		public Vector3 PlatformPosition { get => motionTr.position; }

		[Header("Platform")]
		[SerializeField] private MotionVariables motion;
		[SerializeField] private PhysicsVariables physics;
		[SerializeField] private InteractionSettings interaction;
		[SerializeField] private AISettings AI;
		[SerializeField] private SoundSettings sounds;
		[SerializeField] private EventSettings events;
		[SerializeField] private EditorSettings editor;

		/// <summary>
		/// External multiplier set by SetMoveSpeedModifier. It is saved, and a loaded value of 0 or
		/// less is replaced by 1.
		/// </summary>
		private float moveSpeedModifier = 1f;

		/// <summary>
		/// Set only by Interrupt and cleared by Move. OnPowerChanged reads it to resume the move
		/// when power returns.
		/// </summary>
		private bool wasInterrupted;
		private bool isPlayerTouching;
		private bool hasKilledPlayer;

		/// <summary>
		/// +1 moves toward the end pose or higher node indices, and -1 moves back. The sign selects
		/// the leg endpoints, speed modifiers, crushers and events.
		/// </summary>
		private int moveDirection = 1;

		private float delayTimer;
		/// <summary>
		/// Overall progress in 0..1, recalculated every moving step by CalculateCyclePosition. The
		/// crushers, AI paths, sound blockers, events and the end checks in Move all read it.
		/// </summary>
		private float cyclePosition;
		/// <summary>
		/// Fraction of the current leg for Interpolate motion. Move resets both timers to 0 for
		/// every leg.
		/// </summary>
		private float positionCycleTimer;
		private float rotationCycleTimer;

		/// <summary>
		/// Force-mode speed in units per second. Move does not reset it, so a new or reversed leg
		/// starts from the previous speed.
		/// </summary>
		private float moveVelocity;
		private float targetSpeed;

		private float angularVelocity;
		private float targetAngularVelocity;

		/// <summary>
		/// currentNodeIndex is the last node reached. targetNodeIndex is the neighbour being
		/// approached and is valid only while the Target flag is set. destinationNodeIndex is where
		/// chained legs end, while the Destination flag is set.
		/// </summary>
		private int currentNodeIndex;
		private int targetNodeIndex;
		private int destinationNodeIndex;

		private Vector3 startPosition;
		private Vector3 targetPosition;

		private Vector3 spawnPosition;
		private Vector3 startPositionOffset;
		private Quaternion startRotation;

		/// <summary>
		/// Axes still moving on this leg. Each bit is cleared on arrival, and the value None ends
		/// the leg in FixedUpdate.
		/// </summary>
		private PlatformTransformMotionFlags motionFlags;
		private PlatformObstructFlags obstructFlags;
		/// <summary>
		/// Target means targetNode holds the node being approached. Destination means a destination
		/// node is still pending.
		/// </summary>
		private PlatformTrackNodeFlags trackNodeFlags;

		/// <summary>
		/// Passed to every event, node event and sound that the platform triggers.
		/// </summary>
		private GameObject lastInstigator;

		private Transform motionTr;
		private Transform motionParentTr;

		private PlatformTrackNode currentNode;
		private PlatformTrackNode targetNode;

		private PhysicsParenter platformParenter;

		private static PropertyName entityTypeId = "entity_platform";
		private static SaveVersion saveVersion = new SaveVersion(0, 0, 0);

		private const string loadId = "MovingPlatform";
		/// <summary>
		/// Force motion snaps to its target within 0.01 units, compared squared to avoid a square
		/// root, or within 0.1 degrees.
		/// </summary>
		private const float maxDistanceDelta = 0.01F;
		private const float maxDistanceDeltaSq = maxDistanceDelta * maxDistanceDelta;
		private const float maxAngleDelta = 0.1F;

		/// <summary>
		/// Null when the base config is not a MovingPlatformConfig, because of the as cast.
		/// </summary>
		private MovingPlatformConfig config { get => base.config as MovingPlatformConfig; }

		public string LoadID { get { return "platform"; } }

		public bool ShouldSave { get { return true; } }
		public SaveVersion SaveVersion { get { return saveVersion; } }

		public SaveComponentFlags SaveFlags { get { return SaveComponentFlags.None; } }

		/// <summary>
		/// Copies the runtime fields into a StateData. Node objects are left out because LoadData
		/// looks them up again by index.
		/// </summary>
		public object SaveData()
		{
			var outData = new StateData
			{
				position = motionTr.position,
				rotation = motionTr.rotation,
				delayTimer = delayTimer,
				motion = InMotion,
				motionFlags = (int)motionFlags,
				obstructFlags = (int)obstructFlags,
				interrupted = wasInterrupted,
				direction = moveDirection,
				moveVelocity = moveVelocity,
				targetSpeed = targetSpeed,
				speedMod = moveSpeedModifier,
				angularVelocity = angularVelocity,
				targetAngularSpeed = targetAngularVelocity,
				cyclePosition = cyclePosition,
				positionCycle = positionCycleTimer,
				rotationCycle = rotationCycleTimer,
				trackFlags = (int)trackNodeFlags,
				currentNode = currentNodeIndex,
				targetNode = targetNodeIndex,
				destinationNode = destinationNodeIndex,
			};

			SaveObjectId instigatorId;
			if (lastInstigator && SaveLoadManager.TryGetGameObjectSaveId(lastInstigator, out instigatorId))
			{
				outData.instigatorId = instigatorId;
			}

			return outData;
		}

		/// <summary>
		/// Restores the runtime fields. It then looks up the node objects again from their indices,
		/// applies the saved cycle position, marks setup as done, replays the start callbacks for a
		/// platform saved mid-move, and wakes the entity.
		/// </summary>
		public void LoadData(object dataIn)
		{
			var data = (StateData)dataIn;

			motionTr.SetPositionAndRotation(data.position, data.rotation);

			delayTimer = data.delayTimer;
			InMotion = data.motion;

			motionFlags = (PlatformTransformMotionFlags)data.motionFlags;
			obstructFlags = (PlatformObstructFlags)data.obstructFlags;

			wasInterrupted = data.interrupted;

			moveVelocity = data.moveVelocity;
			targetSpeed = data.targetSpeed;
			// A stored 0, as in a default-initialised struct, falls back to a modifier of 1.
			moveSpeedModifier = data.speedMod > 0f ? data.speedMod : 1f;

			moveDirection = data.direction;

			angularVelocity = data.angularVelocity;
			targetAngularVelocity = data.targetAngularSpeed;

			cyclePosition = data.cyclePosition;

			positionCycleTimer = data.positionCycle;
			rotationCycleTimer = data.rotationCycle;

			currentNodeIndex = data.currentNode;
			trackNodeFlags = (PlatformTrackNodeFlags)data.trackFlags;
			targetNodeIndex = data.targetNode;
			destinationNodeIndex = data.destinationNode;

			if (motion.MotionType == MotionTypes.Track && motion.Track)
			{
				motion.Track.TryGetTrackNode(currentNodeIndex, out currentNode);
				// targetNode is only looked up when the saved flags say a target was being
				// approached.
				if (HasTrackFlags(PlatformTrackNodeFlags.Target))
				{
					motion.Track.TryGetTrackNode(targetNodeIndex, out targetNode);
				}
			}

			GameObject instigatorGO;
			if (SaveLoadManager.TryFindGameObject(data.instigatorId, out instigatorGO))
			{
				lastInstigator = instigatorGO;
			}

			// Places the platform at the saved cycle position and refreshes crushers, AI paths,
			// sound blockers and events. It also rewrites the leg timers of the configured axes.
			SetCyclePosition(cyclePosition);

			HasSetup = true;

			// Restarts the start event and the loop sound for a platform that was saved while
			// moving.
			if (InMotion)
			{
				OnMoveStart(moveDirection, cyclePosition);
			}

			Wake();
		}

		/// <summary>
		/// Invoked by Move when there is no delay, by OnUpdate when the delay expires, and by
		/// LoadData. It fires the start event and the matching ranged events, then the one-shot
		/// start sound and the loop sound.
		/// </summary>
		private void OnMoveStart(int direction, float cyclePosition)
		{
			events.OnMoveStartEvent?.Invoke(lastInstigator);

			TryPlayEvents(direction, cyclePosition);

			if (config.StartSound && sounds.SFXSource)
			{
				sounds.SFXSource.Play(config.StartSound, lastInstigator);
			}

			if (config.MotionLoopSound && sounds.MotionSource)
			{
				sounds.MotionSource.Play(config.MotionLoopSound, lastInstigator);
			}
		}

		/// <summary>
		/// Fires the stop event and the matching ranged events, plays the stop sound and stops the
		/// loop if it is playing.
		/// </summary>
		private void OnMoveStop(int direction, float cyclePosition)
		{
			events.OnMoveStopEvent?.Invoke(lastInstigator);

			TryPlayEvents(direction, cyclePosition);

			if (config.StopSound && sounds.SFXSource)
			{
				sounds.SFXSource.Play(config.StopSound, lastInstigator);
			}

			if (sounds.MotionSource && sounds.MotionSource.IsPlaying)
			{
				sounds.MotionSource.Stop();
			}
		}

		/// <summary>
		/// When power is restored, only a move that Interrupt halted is resumed, using the saved
		/// direction through Move(). When power is lost during motion, the platform is interrupted,
		/// so it can resume later.
		/// </summary>
		private void OnPowerChanged(GameObject instigator)
		{
			if (interaction.ElectricalBehaviour)
			{
				if (interaction.ElectricalBehaviour.HasPowerRequirements())
				{
					if (wasInterrupted)
					{
						Move();
					}
				}
				else if (InMotion)
				{
					Interrupt();
				}
			}
		}

		/// <summary>
		/// Called on every moving fixed step, so an event whose range covers several steps fires on
		/// each of them.
		/// </summary>
		private void TryPlayEvents(int direction, float cyclePosition)
		{
			int eventCount = events.EventCount;
			if (eventCount > 0)
			{
				for (int i = 0; i < eventCount; i++)
				{
					EventProperty property = events.GetProperty(i);

					if (ShouldPlayEvent(property, direction, cyclePosition))
					{
						property.OnActivateEvent?.Invoke(lastInstigator);
					}
				}
			}
		}

		/// <summary>
		/// The motion, direction and range filters must all pass. For example, a property with only
		/// OnStop and Forward set and range 0.9..1 fires once the platform halts at cycle 1 after
		/// moving forward, but never while it moves. A direction of 0 counts as backward, and the
		/// range is inclusive.
		/// </summary>
		private bool ShouldPlayEvent(EventProperty property, int direction, float cyclePosition)
		{
			if (property.MotionFlags != PlatformEventFlags.None)
			{
				if (InMotion)
				{
					if (!property.HasMotionFlag(PlatformEventFlags.OnMove))
					{
						return false;
					}
				}
				else if (!property.HasMotionFlag(PlatformEventFlags.OnStop))
				{
					return false;
				}
			}

			if (property.DirectionFlags != PlatformDirectionFlags.None)
			{
				if (direction > 0)
				{
					if (!property.HasDirectionFlag(PlatformDirectionFlags.Forward))
					{
						return false;
					}
				}
				else if (!property.HasDirectionFlag(PlatformDirectionFlags.Backward))
				{
					return false;
				}
			}

			if (cyclePosition < property.CyclePositionMin || cyclePosition > property.CyclePositionMax)
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Undoes the subscriptions made in OnInitialize and removes the save registration.
		/// </summary>
		protected override void OnPreDestroy()
		{
			if (interaction.ElectricalBehaviour)
			{
				interaction.ElectricalBehaviour.OnPowerChanged -= OnPowerChanged;
			}

			int crusherCount = physics.CrusherCount;
			if (crusherCount > 0)
			{
				for (int i = 0; i < crusherCount; i++)
				{
					physics.GetCrusherProperty(i).DamageTrigger.OnDamageTarget -= OnCrushDamage;
				}
			}

			SaveLoadManager.RemoveSaveObject(gameObject);
		}

		public override PropertyName GetEntityTypeId()
		{
			return entityTypeId;
		}

		/// <summary>
		/// Resolves the motion transforms, makes sure the listener has a PhysicsParenter, and
		/// records which physics arrays are populated. It disarms every crusher and subscribes to
		/// crush and power callbacks, then registers for saving.
		/// </summary>
		protected override void OnInitialize()
		{
			base.OnInitialize();

			motionTr = motion.Transform ? motion.Transform : tr;
			motionParentTr = motion.Parent ? motion.Parent : tr;

			if (physics.Listener)
			{
				// Reuses a PhysicsParenter already on the listener and adds one only when none
				// exists.
				if (!physics.Listener.TryGetComponent(out platformParenter))
				{
					platformParenter = physics.Listener.gameObject.AddComponent<PhysicsParenter>();
				}

				physics.Listener.SetPhysicsParenter(platformParenter);
			}

			if (physics.BlockerCount > 0)
			{
				PhysicsFlags |= PhysicsComponentFlags.Blockers;
			}

			int crusherCount = physics.CrusherCount;
			if (crusherCount > 0)
			{
				PhysicsFlags |= PhysicsComponentFlags.Crushers;

				for (int i = 0; i < crusherCount; i++)
				{
					DamageTrigger trigger = physics.GetCrusherProperty(i).DamageTrigger;
					// Crushers start harmless. UpdateCrushers arms them only while the platform
					// moves within their range.
					trigger.SetDamageable(false);
					trigger.OnDamageTarget += OnCrushDamage;
				}
			}

			if (interaction.ElectricalBehaviour)
			{
				interaction.ElectricalBehaviour.OnPowerChanged += OnPowerChanged;
			}

			SaveLoadManager.AddSaveComponent(gameObject, this);
		}

		/// <summary>
		/// Skipped when LoadData has already run. Otherwise it places the platform at its
		/// configured start cycle or start node and refreshes the dependent systems.
		/// </summary>
		private void Start()
		{
			if (!HasSetup)
			{
				switch (motion.MotionType)
				{
					case MotionTypes.Manual:
						SetCyclePosition(motion.StartCycleAmount);
						break;

					case MotionTypes.Track:
						{
							SetTrackNode(motion.StartTrackNode);
						}
						break;
				}

				HasSetup = true;
			}
		}

		/// <summary>
		/// Counts down the start delay. The start callbacks are deferred until the delay reaches
		/// zero, and only fire if the move was not cancelled in the meantime.
		/// </summary>
		protected override void OnUpdate(float deltaTime)
		{
			if (delayTimer > 0f)
			{
				delayTimer -= deltaTime;

				if (delayTimer <= 0f && InMotion)
				{
					OnMoveStart(moveDirection, cyclePosition);
				}
			}
		}

		/// <summary>
		/// Advances one physics step. It first resolves this leg's endpoints, then moves each axis
		/// still flagged, recalculates the cycle position, and handles arrival: stop, or chain to
		/// the next node. Last, it refreshes crushers, AI paths, sound blockers and events.
		/// </summary>
		private void FixedUpdate()
		{
			if (InMotion && delayTimer <= 0f)
			{
				float delta = Time.fixedDeltaTime;

				// The endpoints default to the current pose. In Track mode without a target, a
				// Force-driven axis therefore sees zero distance and clears at once.
				Vector3 posA = motionTr.position;
				Vector3 posB = posA;

				Quaternion rotA = motionTr.rotation;
				Quaternion rotB = rotA;

				switch (motion.MotionType)
				{
					case MotionTypes.Manual:
						{
							if (motion.HasMotionFlag(PlatformTransformMotionFlags.Position))
							{
								// Swapping by direction keeps posA at the leg's origin and posB at
								// its goal.
								posA = (moveDirection > 0) ? GetStartPosition() : GetEndPosition();
								posB = (moveDirection > 0) ? GetEndPosition() : GetStartPosition();

								if (motion.PositionType == PlatformMotionFlags.Interpolate)
								{
									// Recomputed each step from where the platform actually is. A
									// reversal therefore continues from the current spot instead
									// of the timer restarting at 0 from posA.
									positionCycleTimer = MathHelper.GetPercentageAlong(posA, posB, motionTr.position);
								}
							}

							if (motion.HasMotionFlag(PlatformTransformMotionFlags.Rotation))
							{
								// The rotation origin is kept in the startRotation field, which
								// the Interpolate branch reads in its Slerp.
								startRotation = (moveDirection > 0) ? GetStartRotation() : GetEndRotation();
								rotB = (moveDirection > 0) ? GetEndRotation() : GetStartRotation();
							}
						}
						break;

					case MotionTypes.Track:
						{
							if (HasTrackFlags(PlatformTrackNodeFlags.Target))
							{
								if (motion.HasMotionFlag(PlatformTransformMotionFlags.Position))
								{
									// Track legs run from the current node's pose to the target
									// node's pose.
									posA = currentNode.Position;
									posB = targetNode.Position;
								}

								if (motion.HasMotionFlag(PlatformTransformMotionFlags.Rotation))
								{
									startRotation = currentNode.Rotation;
									rotB = targetNode.Rotation;
								}
							}
						}
						break;
				}

				// Tests the runtime flags, so an axis that has already arrived is skipped on later
				// steps.
				if ((motionFlags & PlatformTransformMotionFlags.Position) != 0)
				{
					switch (motion.PositionType)
					{
						case PlatformMotionFlags.Interpolate:
							{
								// The timer is fraction per second, independent of leg length. For
								// example, targetSpeed 0.5 with a fixed dt of 0.02 adds 0.01 per
								// step, so a leg takes 100 steps (2 seconds).
								positionCycleTimer += targetSpeed * delta;
								if (positionCycleTimer < 1f)
								{
									motionTr.position = Vector3.Lerp(posA, posB, positionCycleTimer);
								}
								else
								{
									motionTr.position = posB;
									motionFlags &= ~PlatformTransformMotionFlags.Position;
								}
							}
							break;

						case PlatformMotionFlags.Force:
							{
								if (Vector3.SqrMagnitude(posB - motionTr.position) > maxDistanceDeltaSq)
								{
									// The velocity ramps by Acceleration toward targetSpeed and is
									// capped there.
									moveVelocity = GetMotionVelocity(moveVelocity, moveDirection, delta);

									motionTr.position = Vector3.MoveTowards(motionTr.position, posB, moveVelocity * delta);
								}
								else
								{
									motionTr.position = posB;
									motionFlags &= ~PlatformTransformMotionFlags.Position;
								}
							}
							break;
					}
				}

				if ((motionFlags & PlatformTransformMotionFlags.Rotation) != 0)
				{
					switch (motion.RotationType)
					{
						case PlatformMotionFlags.Interpolate:
							{
								// Ties rotation to position progress so both arrive together. Once
								// position has finished, the timer is forced to 1 so the rotation
								// snaps to rotB.
								if (motion.HasMotionFlag(PlatformTransformMotionFlags.Position))
								{
									rotationCycleTimer = MathHelper.GetPercentageAlong(posA, posB, motionTr.position);
									if ((motionFlags & PlatformTransformMotionFlags.Position) == 0)
									{
										rotationCycleTimer = 1f;
									}
								}
								else
								{
									// Without a position axis, AngularSpeed is treated here as a
									// fraction of the turn per second, not as degrees.
									rotationCycleTimer += motion.AngularSpeed * delta;
								}

								if (rotationCycleTimer < 1f)
								{
									motionTr.rotation = Quaternion.Slerp(startRotation, rotB, rotationCycleTimer);
								}
								else
								{
									motionTr.rotation = rotB;
									motionFlags &= ~PlatformTransformMotionFlags.Rotation;
								}
							}
							break;

						case PlatformMotionFlags.Force:
							{
								if (Quaternion.Angle(motionTr.rotation, rotB) > maxAngleDelta)
								{
									// angularVelocity is in degrees per second, as RotateTowards
									// expects.
									angularVelocity = GetMotionAngularVelocity(angularVelocity, delta);

									motionTr.rotation = Quaternion.RotateTowards(motionTr.rotation, rotB, angularVelocity * delta);
								}
								else
								{
									motionTr.rotation = rotB;
									motionFlags &= ~PlatformTransformMotionFlags.Rotation;
								}
							}
							break;
					}
				}

				cyclePosition = CalculateCyclePosition(moveDirection);

				// Every animated axis has arrived, so this leg is over.
				if (motionFlags == PlatformTransformMotionFlags.None) // stop motion
				{
					switch (motion.MotionType)
					{
						case MotionTypes.Manual:
							{
								InMotion = false;
							}
							break;

						case MotionTypes.Track:
							{
								if (HasTrackFlags(PlatformTrackNodeFlags.Target))
								{
									// Promotes the target to the current node and resets the leg
									// timers for a possible next leg.
									currentNodeIndex = targetNodeIndex;
									currentNode = targetNode;

									positionCycleTimer = 0f;
									rotationCycleTimer = 0f;

									trackNodeFlags &= ~PlatformTrackNodeFlags.Target;
								}

								// Only the destination node fires OnEnterEvent. Nodes that are
								// passed through on the way do not.
								if (HasTrackFlags(PlatformTrackNodeFlags.Destination) && currentNodeIndex == destinationNodeIndex)
								{
									currentNode.OnEnterEvent?.Invoke(lastInstigator);
									trackNodeFlags &= ~PlatformTrackNodeFlags.Destination;
								}

								// While a destination is still pending, the next node in the same
								// direction becomes the new target and the configured axes are
								// re-armed. Otherwise the flag is cleared and motion ends.
								if (HasTrackFlags(PlatformTrackNodeFlags.Destination) && TryGetNextTrackNode(currentNodeIndex, moveDirection, out int nextNodeIndex, out PlatformTrackNode node))
								{
									targetNodeIndex = nextNodeIndex;
									targetNode = node;

									motionFlags = AddMotionFlags(motionFlags, motion.MotionFlags);

									trackNodeFlags |= PlatformTrackNodeFlags.Target;
								}
								else
								{
									trackNodeFlags &= ~PlatformTrackNodeFlags.Destination;
									InMotion = false;
								}
							}
							break;
					}

					// OnMoveStop runs only when motion actually ended, not when the platform
					// chains on to another node.
					if (!InMotion)
					{
						OnMoveStop(moveDirection, cyclePosition);
					}
				}

				// Side systems are refreshed every moving step from the new cycle position.
				UpdateAIPathing(cyclePosition);
				UpdateCrushers(moveDirection, cyclePosition);
				UpdateSoundBlockers(cyclePosition);
				TryPlayEvents(moveDirection, cyclePosition);
			}
		}

		/// <summary>
		/// The entity keeps updating while a start delay is counting down or the platform is
		/// moving.
		/// </summary>
		protected override bool ShouldSleep()
		{
			if (delayTimer > 0f)
			{
				return false;
			}

			if (InMotion)
			{
				return false;
			}

			return true;
		}

		public void SetInstigator(GameObject instigator)
		{
			lastInstigator = instigator;
		}

		/// <summary>
		/// Teleports the platform to a cycle position without starting motion, then refreshes
		/// crushers, AI paths, sound blockers and events. In Track mode it does not change
		/// currentNodeIndex or currentNode.
		/// </summary>
		public void SetCyclePosition(float amount)
		{
			switch (motion.MotionType)
			{
				case MotionTypes.Manual:
					{
						if (motion.HasMotionFlag(PlatformTransformMotionFlags.Position))
						{
							Vector3 startPos = GetStartPosition();
							Vector3 endPos = GetEndPosition();

							motionTr.position = Vector3.Lerp(startPos, endPos, amount);

							positionCycleTimer = amount;
						}

						if (motion.HasMotionFlag(PlatformTransformMotionFlags.Rotation))
						{
							Quaternion startRot = GetStartRotation();
							Quaternion endRot = GetEndRotation();

							motionTr.rotation = Quaternion.Slerp(startRot, endRot, amount);

							rotationCycleTimer = amount;
						}
					}
					break;

				case MotionTypes.Track:
					{
						if (motion.Track)
						{
							// A track has one segment fewer than it has nodes.
							int nodeCount = motion.Track.NodeCountMax - 1;

							// Each segment's share is its length divided by the total track
							// length. The shares are summed until they reach the requested amount.
							float total = motion.Track.CalculateTrackLength();
							float lengthPercentage = 0f;
							float lengthCurrent = 0f;

							for (int i = 0; i < nodeCount; i++)
							{
								PlatformTrackNode nodeA = motion.Track.GetTrackNode(i);
								PlatformTrackNode nodeB = motion.Track.GetTrackNode(i + 1);

								float distance = Vector3.Magnitude(nodeB.Position - nodeA.Position);

								lengthPercentage = distance / total;
								lengthCurrent += lengthPercentage;

								// Picks the first segment whose cumulative share reaches the
								// amount. An amount above the final sum leaves the pose unchanged.
								if (amount <= lengthCurrent)
								{
									// nodePercent is measured back from nodeB, which is why the
									// lerps below run from nodeB toward nodeA; with shares 0.25
									// and 0.75 and amount 0.5 it is two thirds of the segment back
									// from the end node.
									float nodePercent = lengthPercentage > 0f ? (lengthCurrent - amount) / lengthPercentage : 0f;

									var position = Vector3.Lerp(nodeB.Position, nodeA.Position, nodePercent);
									var rotation = Quaternion.Slerp(nodeB.Rotation, nodeA.Rotation, nodePercent);

									if (motion.HasMotionFlag(PlatformTransformMotionFlags.Position))
									{
										motionTr.position = position;
										positionCycleTimer = nodePercent;
									}

									if (motion.HasMotionFlag(PlatformTransformMotionFlags.Rotation))
									{
										motionTr.rotation = rotation;
										rotationCycleTimer = nodePercent;
									}

									break;
								}
							}
						}
					}
					break;
			}

			// The given amount is stored as is, even when no segment matched.
			cyclePosition = amount;
			UpdateCrushers(moveDirection, cyclePosition);
			UpdateAIPathing(cyclePosition);
			UpdateSoundBlockers(cyclePosition);
			TryPlayEvents(moveDirection, cyclePosition);
		}

		/// <summary>
		/// In Manual mode this is the position fraction between start and end, or the fraction
		/// between the Euler angles when only rotation is animated. In Track mode it is the
		/// distance travelled along the track divided by its total length.
		/// </summary>
		private float CalculateCyclePosition(int direction)
		{
			float value = 0f;

			var position = motionTr.position;
			var rotation = motionTr.rotation;

			switch (motion.MotionType)
			{
				case MotionTypes.Manual:
					{
						if (motion.HasMotionFlag(PlatformTransformMotionFlags.Position))
						{
							Vector3 startPos = GetStartPosition();
							Vector3 endPos = GetEndPosition();

							value = MathHelper.GetPercentageAlong(startPos, endPos, position);
						}
						else if (motion.HasMotionFlag(PlatformTransformMotionFlags.Rotation))
						{
							Vector3 startRot = GetStartRotation().eulerAngles;
							Vector3 endRot = GetEndRotation().eulerAngles;

							value = MathHelper.GetPercentageAlong(startRot, endRot, rotation.eulerAngles);
						}
					}
					break;

				case MotionTypes.Track:
					{
						if (motion.Track && motion.Track.NodeCountMax > 1)
						{
							float current = 0f;
							float total = motion.Track.CalculateTrackLength();

							int last = motion.Track.NodeCountMax - 1;
							int index = 0;

							bool found = false;

							// Forward: sums the whole segments before currentNodeIndex plus the
							// distance from that node. For example, with nodes at 0, 4 and 10
							// (total 10), current index 1 and the platform 2 units past node 1,
							// the result is (4+2)/10 = 0.6. At the last node every segment is
							// summed, giving 1.
							if (direction > 0)
							{
								for (; index < last && !found; index++)
								{
									PlatformTrackNode node = motion.Track.GetTrackNode(index);
									float distance = Vector3.Magnitude(motion.Track.GetTrackNode(index + 1).Position - node.Position);

									if (currentNodeIndex > index)
									{
										current += distance;
									}
									else if (currentNodeIndex == index)
									{
										current += Vector3.Magnitude(position - node.Position);
										found = true;
									}
								}

								value = current / total;
							}
							else
							{
								// Backward: sums the segments above currentNodeIndex plus the
								// distance back from that node, then subtracts the result from 1.
								// On the same track, with current index 2 and the platform at 7,
								// the result is 1 - 3/10 = 0.7.
								index = last;
								for (; index > 0 && !found; index--)
								{
									PlatformTrackNode node = motion.Track.GetTrackNode(index);
									float distance = Vector3.Magnitude(motion.Track.GetTrackNode(index - 1).Position - node.Position);

									if (currentNodeIndex < index)
									{
										current += distance;
									}
									else if (currentNodeIndex == index)
									{
										current += Vector3.Magnitude(position - node.Position);
										found = true;
									}
								}

								value = 1f - (current / total);
							}
						}
					}
					break;
			}

			return value;
		}

		/// <summary>
		/// Snaps to a node pose and recalculates the cycle. Invalid indices are ignored, and the
		/// Target and Destination flags are left untouched.
		/// </summary>
		public void SetTrackNode(int index)
		{
			if (motion.Track && motion.Track.TryGetTrackNode(index, out PlatformTrackNode node))
			{
				currentNode = node;
				currentNodeIndex = index;

				if (motion.HasMotionFlag(PlatformTransformMotionFlags.Position))
				{
					motionTr.position = node.Position;
				}

				if (motion.HasMotionFlag(PlatformTransformMotionFlags.Rotation))
				{
					motionTr.rotation = node.Rotation;
				}

				cyclePosition = CalculateCyclePosition(moveDirection);
				UpdateCrushers(moveDirection, cyclePosition);
				UpdateAIPathing(cyclePosition);
				UpdateSoundBlockers(cyclePosition);
				TryPlayEvents(moveDirection, cyclePosition);
			}
		}

		private bool HasTrackFlags(PlatformTrackNodeFlags flags)
		{
			return (trackNodeFlags & flags) != 0;
		}

		/// <summary>
		/// Heads for a node through Move. The request is ignored when the platform is already
		/// resting there, already bound there, unpowered, or the index is out of range.
		/// </summary>
		public void SetDestinationTrackNode(int index)
		{
			if (!InMotion && currentNodeIndex == index)
			{
				return;
			}

			if (HasTrackFlags(PlatformTrackNodeFlags.Destination) && destinationNodeIndex == index)
			{
				return;
			}

			if (interaction.ElectricalBehaviour && !interaction.ElectricalBehaviour.HasPowerRequirements())
			{
				return;
			}

			if (motion.Track && index >= 0 && index < motion.Track.NodeCountMax)
			{
				destinationNodeIndex = index;

				int direction = 0;

				if (!HasTrackFlags(PlatformTrackNodeFlags.Destination))
				{
					trackNodeFlags |= PlatformTrackNodeFlags.Destination;
				}

				if (HasTrackFlags(PlatformTrackNodeFlags.Target))
				{
					// While approaching a target, the direction is judged against the target
					// rather than the current node. A destination equal to the target keeps the
					// present direction.
					direction = (destinationNodeIndex == targetNodeIndex) ? moveDirection : (destinationNodeIndex > targetNodeIndex) ? 1 : -1;
				}
				else
				{
					direction = (destinationNodeIndex > currentNodeIndex) ? 1 : -1;
				}

				// When the direction is unchanged, Move returns early, but the new destination is
				// already stored, so the chaining in FixedUpdate carries on to it.
				Move(direction);
			}
		}

		/// <summary>
		/// Returns the sign of the step from the current node: 1, -1, or 0 for the same node.
		/// </summary>
		private int GetTrackNodeDirection(int nodeIndex)
		{
			int direction = 0;
			if (nodeIndex > currentNodeIndex)
			{
				direction = 1;
			}
			else if (nodeIndex < currentNodeIndex)
			{
				direction = -1;
			}

			return direction;
		}

		/// <summary>
		/// Clamps the neighbour index to the first or last node. For example, with 4 nodes, index 3
		/// and direction +1 give 4, which clamps to 3, so the same node is returned and the call
		/// succeeds.
		/// </summary>
		private bool TryGetNextTrackNode(int index, int direction, out int nodeIndex, out PlatformTrackNode node)
		{
			nodeIndex = index + direction;

			int nodeCount = motion.Track.NodeCountMax;
			if (nodeIndex >= nodeCount - 1)
			{
				nodeIndex = nodeCount - 1;
			}
			else if (nodeIndex < 0)
			{
				nodeIndex = 0;
			}

			var track = motion.Track;
			if (track && track.TryGetTrackNode(nodeIndex, out node))
			{
				return true;
			}

			node = null;
			return false;
		}

		public void MoveForward(GameObject instigator)
		{
			Move(1, instigator);
		}

		/// <summary>
		/// At either end it moves away from that end. In between it reverses, so at cycle 0.4 while
		/// moving forward it moves with -1.
		/// </summary>
		public void MoveToggle(GameObject instigator)
		{
			int newDirection = moveDirection;
			if (cyclePosition <= 0f)
			{
				newDirection = 1;
			}
			else if (cyclePosition >= 1f)
			{
				newDirection = -1;
			}
			else
			{
				newDirection = -newDirection;
			}

			Move(newDirection, instigator);
		}

		public void MoveBackward(GameObject instigator)
		{
			Move(-1, instigator);
		}

		/// <summary>
		/// Resumes in the last direction. A direction of 0, which can come from loaded data, falls
		/// back to forward.
		/// </summary>
		public void Move()
		{
			int newDirection = moveDirection;
			if (newDirection == 0)
			{
				newDirection = 1;
			}

			Move(newDirection, lastInstigator);
		}

		public void Move(int direction)
		{
			Move(direction, lastInstigator);
		}

		/// <summary>
		/// Starts or reverses motion. It rejects repeats of the current direction, reversals of a
		/// non-interruptible platform, moves past an end already reached, and moves without power.
		/// </summary>
		public void Move(int direction, GameObject instigator)
		{
			if (InMotion)
			{
				if (!motion.Interruptible)
				{
					return;
				}

				if (direction == moveDirection)
				{
					return;
				}
			}

			if ((direction > 0 && cyclePosition >= 1f) ||
				(direction < 0 && cyclePosition <= 0f))
			{
				return;
			}

			if (interaction.ElectricalBehaviour && !interaction.ElectricalBehaviour.HasPowerRequirements())
			{
				return;
			}

			switch (motion.MotionType)
			{
				case MotionTypes.Manual:
					{
						InMotion = true;
					}
					break;

				case MotionTypes.Track:
					{
						if (motion.Track && TryGetNextTrackNode(currentNodeIndex, direction, out int nextNodeIndex, out PlatformTrackNode node))
						{
							targetNodeIndex = nextNodeIndex;
							targetNode = node;

							// With no destination pending, the neighbour becomes the destination,
							// so a plain Move travels exactly one node.
							if (!HasTrackFlags(PlatformTrackNodeFlags.Destination))
							{
								destinationNodeIndex = nextNodeIndex;
								trackNodeFlags |= PlatformTrackNodeFlags.Destination;
							}

							trackNodeFlags |= PlatformTrackNodeFlags.Target;
							InMotion = true;

							if (currentNode != null)
							{
								currentNode.OnExitEvent?.Invoke(instigator);
							}
						}
					}
					break;
			}

			// Also runs on a reversal. It resets the leg timers, speeds, axis flags and delay, so
			// a reversed platform waits the delay again before moving.
			if (InMotion)
			{
				lastInstigator = instigator;
				moveDirection = direction;
				wasInterrupted = false;
				positionCycleTimer = 0f;
				rotationCycleTimer = 0f;

				targetSpeed = GetMotionTargetSpeed(direction);
				targetAngularVelocity = motion.AngularSpeed;

				// Clearing first drops leftover bits, so only the configured axes are armed.
				motionFlags = PlatformTransformMotionFlags.None;
				motionFlags = AddMotionFlags(motionFlags, motion.MotionFlags);

				delayTimer = motion.Delay;

				Wake();

				if (delayTimer <= 0f)
				{
					OnMoveStart(direction, cyclePosition);
				}
			}
		}

		/// <summary>
		/// Same as Stop, except that wasInterrupted is set so OnPowerChanged can resume the move.
		/// Neither method clears the track flags.
		/// </summary>
		public void Interrupt()
		{
			if (InMotion)
			{
				InMotion = false;
				SetSleeping(true);

				wasInterrupted = true;

				OnMoveStop(moveDirection, cyclePosition);
			}
		}

		public void Stop()
		{
			if (InMotion)
			{
				InMotion = false;
				SetSleeping(true);

				OnMoveStop(moveDirection, cyclePosition);
			}
		}

		/// <summary>
		/// Start and end poses follow Parent, so moving or rotating the parent moves both
		/// endpoints.
		/// </summary>
		private Vector3 GetStartPosition()
		{
			return motionParentTr.TransformPoint(startPositionOffset + motion.StartPosition);
		}

		private Quaternion GetStartRotation()
		{
			return motionParentTr.rotation * Quaternion.Euler(motion.StartRotation);
		}

		private Vector3 GetEndPosition()
		{
			return motionParentTr.TransformPoint(startPositionOffset + motion.EndPosition);
		}

		private Quaternion GetEndRotation()
		{
			return motionParentTr.rotation * Quaternion.Euler(motion.EndRotation);
		}

		/// <summary>
		/// Unit vector of travel for CheckBlock. It is the zero vector when the two endpoints
		/// coincide.
		/// </summary>
		private Vector3 GetTargetDirectionNormal(int direction)
		{
			Vector3 a = motionTr.position;
			Vector3 b = a;

			switch (motion.MotionType)
			{
				case MotionTypes.Manual:
					{
						a = (direction > 0) ? GetStartPosition() : GetEndPosition();
						b = (direction > 0) ? GetEndPosition() : GetStartPosition();
					}
					break;

				case MotionTypes.Track:
					{
						if (HasTrackFlags(PlatformTrackNodeFlags.Target))
						{
							a = motionTr.position;
							b = targetNode.Position;
						}
					}
					break;
			}

			return (b - a).normalized;
		}

		/// <summary>
		/// Applies at once during motion. Otherwise the new value is used when the next Move
		/// computes its target speed.
		/// </summary>
		public void SetMoveSpeedModifier(float value)
		{
			moveSpeedModifier = value;

			if (InMotion)
			{
				targetSpeed = GetMotionTargetSpeed(moveDirection);
			}
		}

		/// <summary>
		/// Steps toward targetSpeed by Acceleration times dt, capped at the target and never below
		/// zero. For example, with acceleration 1, target 3 and dt 0.02, speed rises 0.02 per step
		/// and reaches 3 after 150 steps.
		/// </summary>
		private float GetMotionVelocity(float currentSpeed, int direction, float deltaTime)
		{
			float acceleration = motion.Acceleration;

			if (targetSpeed < currentSpeed)
			{
				acceleration = -acceleration;
			}

			currentSpeed += acceleration * deltaTime;

			if (currentSpeed > targetSpeed)
			{
				currentSpeed = targetSpeed;
			}
			else if (currentSpeed < 0f)
			{
				currentSpeed = 0f;
			}

			return currentSpeed;
		}

		/// <summary>
		/// For example, speed 2, modifier 1.5 and forward modifier 0.5 give 1.5 when moving
		/// forward. A direction of 0 applies only the external modifier.
		/// </summary>
		private float GetMotionTargetSpeed(int direction)
		{
			float speed = motion.Speed;
			float speedMod = moveSpeedModifier;

			if (direction > 0)
			{
				speedMod *= motion.ForwardSpeedModifier;
			}
			else if (direction < 0)
			{
				speedMod *= motion.BackwardSpeedModifier;
			}

			return speed * speedMod;
		}

		/// <summary>
		/// Steps by AngularAcceleration times dt toward targetAngularVelocity, capped at
		/// motion.AngularSpeed and never below zero.
		/// </summary>
		private float GetMotionAngularVelocity(float angularVelocity, float deltaTime)
		{
			float acceleration = motion.AngularAcceleration;
			float speed = motion.AngularSpeed;

			if (targetAngularVelocity < angularVelocity)
			{
				acceleration = -acceleration;
			}

			angularVelocity += acceleration * deltaTime;

			if (angularVelocity > speed)
			{
				angularVelocity = speed;
			}
			else if (angularVelocity < 0f)
			{
				angularVelocity = 0f;
			}

			return angularVelocity;
		}

		/// <summary>
		/// Only the Position and Rotation bits are copied. Any other bits in addFlags are ignored.
		/// </summary>
		private PlatformTransformMotionFlags AddMotionFlags(PlatformTransformMotionFlags flags, PlatformTransformMotionFlags addFlags)
		{
			if ((addFlags & PlatformTransformMotionFlags.Position) != 0)
			{
				flags |= PlatformTransformMotionFlags.Position;
			}

			if ((addFlags & PlatformTransformMotionFlags.Rotation) != 0)
			{
				flags |= PlatformTransformMotionFlags.Rotation;
			}

			return flags;
		}

		public bool HasObstruction(PlatformObstructFlags flags)
		{
			return (obstructFlags & flags) != 0;
		}

		public PlatformObstructFlags GetObstructFlags(int direction)
		{
			return GetObstructFlags(direction, InMotion);
		}

		/// <summary>
		/// Computed fresh from the blockers and the crushed-player state. It does not read the
		/// stored obstructFlags.
		/// </summary>
		public PlatformObstructFlags GetObstructFlags(int direction, bool motion)
		{
			PlatformObstructFlags flags = PlatformObstructFlags.None;

			if (HasPhysics(PhysicsComponentFlags.Blockers) && CheckBlock(direction, motion))
			{
				flags |= PlatformObstructFlags.Blocked;
			}

			if (HasPhysics(PhysicsComponentFlags.Crushers) && HasCrushedPlayer)
			{
				flags |= PlatformObstructFlags.PlayerCorpse;
			}

			return flags;
		}

		/// <summary>
		/// Returns as soon as any blocker reports a block along the travel direction.
		/// </summary>
		private bool CheckBlock(int direction, bool motion)
		{
			Vector3 origin = motionTr.position;
			Vector3 normal = GetTargetDirectionNormal(direction);

			int count = physics.BlockerCount;
			for (int i = 0; i < count; i++)
			{
				PlatformBlocker blocker = physics.GetBlocker(i);

				if (blocker.ShouldBlock(direction, origin, normal, motion))
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// A crusher deals damage only while the platform moves, in a direction its property
		/// accepts, and within its inclusive cycle range. Calls made while the platform is
		/// stationary disarm every crusher.
		/// </summary>
		private void UpdateCrushers(int direction, float cyclePosition)
		{
			if (HasPhysics(PhysicsComponentFlags.Crushers))
			{
				int crusherCount = physics.CrusherCount;
				for (int i = 0; i < crusherCount; i++)
				{
					PhysicsCrusherProperty property = physics.GetCrusherProperty(i);
					if (property.DamageTrigger)
					{
						bool isDamage = InMotion && property.HasMotionFlag(direction);
						if (isDamage)
						{
							isDamage = cyclePosition >= property.CyclePositionMin && cyclePosition <= property.CyclePositionMax;
						}

						property.DamageTrigger.SetDamageable(isDamage);
					}
				}
			}
		}

		/// <summary>
		/// Marks only a player who is dead after the hit, not any damaged entity.
		/// </summary>
		public void OnCrushDamage(EntityBehaviour entity)
		{
			if (entity is PlayerEntity player && player.Health.IsDead)
			{
				HasCrushedPlayer = true;
			}
		}

		private bool HasPhysics(PhysicsComponentFlags flags)
		{
			return (PhysicsFlags & flags) != 0;
		}

		private void UpdateAIPathing(float cyclePosition)
		{
			int pathCount = AI.PathPropertyCount;
			if (pathCount > 0)
			{
				for (int i = 0; i < pathCount; i++)
				{
					UpdateAIPath(AI.GetPathProperty(i), cyclePosition);
				}
			}
		}

		/// <summary>
		/// Navmesh links are enabled only while the platform is stationary, so agents do not path
		/// across a moving platform. Carving is written only when it changes.
		/// </summary>
		private void UpdateAIPath(AIPathProperty property, float cyclePosition)
		{
			bool isEnabled = property.Enabled;

			switch (motion.MotionType)
			{
				case MotionTypes.Manual:
					{
						isEnabled = cyclePosition >= property.CyclePositionMin && cyclePosition <= property.CyclePositionMax;
					}
					break;

				case MotionTypes.Track:
					{
						isEnabled = property.Enabled && currentNodeIndex == property.NodeIndex;
					}
					break;
			}

			if (property.Obstacle)
			{
				property.Obstacle.enabled = isEnabled;

				bool carve = isEnabled && property.Carve;
				if (property.Obstacle.carving != carve)
				{
					property.Obstacle.carving = carve;
				}
			}

			if (property.Link)
			{
				property.Link.enabled = !InMotion && isEnabled;
			}

			if (property.PathLink)
			{
				property.PathLink.SetNavMeshLinksActive(!InMotion && isEnabled);
			}

			if (property.Collider)
			{
				property.Collider.enabled = isEnabled;
			}
		}

		private void UpdateSoundBlockers(float cyclePosition)
		{
			int count = sounds.SoundBlockerPropertyCount;
			for (int i = 0; i < count; i++)
			{
				UpdateSoundBlocker(sounds.GetBlockerProperty(i), cyclePosition);
			}
		}

		/// <summary>
		/// The blocker is set open only inside the range and when the property is configured as
		/// open. Outside the range it is always set closed.
		/// </summary>
		private void UpdateSoundBlocker(SoundBlockerProperty property, float cyclePosition)
		{
			if (property.Blocker)
			{
				bool blocked = cyclePosition >= property.CyclePositionMin && cyclePosition <= property.CyclePositionMax;
				property.Blocker.SetOpenState(blocked && property.IsOpen);
			}
		}
	}
}
