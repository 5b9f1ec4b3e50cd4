/*
 * Registers itself with SoundManager while listening, classifies its owner, and passes received
 * sounds to the owner's hearing logic. Awake, the Position and Room getters and
 * OverrideActiveSound all run Initialize once, so a caller that reaches the listener before Awake
 * still gets a transform and a registration. OverrideActiveSound stages a sound in one reused
 * SoundInfo, and ApplyActiveSound delivers it later.
 */
using Elnevel.AI;
using Elnevel.Entity;
using Elnevel.Extensions;
using Elnevel.World.Rooms;
using UnityEngine;

namespace Elnevel.Sound
{
    public class SoundListener : MonoBehaviour
	{
		[SerializeField] private GameObject owner = null;
		[SerializeField] private RoomListener roomListener = null;

		/// <summary>
		/// Starts false, so the first SetListening(true) in Initialize performs the registration.
		/// </summary>
		private bool isListening;
		private bool hasActiveSound;
		private SoundListenerType listenerType;

		private EntityBehaviour ownerEntity;
		/// <summary>
		/// Created once in Initialize and overwritten on each override, so staging a sound
		/// allocates no new SoundInfo.
		/// </summary>
		private SoundInfo activeSound;

		private Transform tr;
        private AICritterSenseAlarm senseAlarm;
		
		public bool IsListening => isListening;
        public bool HasActiveSound => hasActiveSound;

		public Vector3 Position
		{
			get
			{
				if (!HasInitialized)
				{
					Initialize();
				}

				return tr.position;
			}
		}

		public SoundListenerType ListenerType => listenerType;
		public GameObject Owner => owner;
		public EntityBehaviour OwnerEntity => ownerEntity;

		public RoomListener RoomListener => roomListener;
		public SoundInfo ActiveSound => activeSound;

		public Room Room
		{
			get
			{
				if (!HasInitialized)
				{
					Initialize();
				}

				// Without a room listener or an active room this reports the global room, so
				// TryGetListeners for the global room returns such listeners.
				if (HasRoomListener && roomListener.TryGetActiveRoom(out Room currentRoom))
				{
					return currentRoom;
				}
				else
				{
					return RoomManager.GlobalRoom;
				}
			}
		}

		private bool HasRoomListener { get; set; } = false;
		private bool HasInitialized { get; set; } = false;

		private void Awake()
		{
			if (!HasInitialized)
			{
				Initialize();
			}
		}

		private void Initialize()
		{
			tr = GetComponent<Transform>();
			activeSound = new SoundInfo(SoundPropagation.MaxPortalDepth);
			activeSound.listener = this;

			if (roomListener)
			{
				HasRoomListener = true;
			}

			if (owner)
			{
				SetOwner(owner);
			}

            SetListening(true);
			HasInitialized = true;
		}

		public void SetListening(bool listening)
		{
			// Acting only on a change keeps the manager's Add and Remove calls paired.
			if (listening != isListening)
			{
				isListening = listening;

				if (isListening)
				{
					SoundManager.AddSoundListener(this);
				}
				else
				{
					SoundManager.RemoveSoundListener(this);
				}
			}
		}

		public void SetOwner(GameObject owner)
		{
			this.owner = owner;

			// An entity wins; the sense alarm is only sought when no entity is found, and if
			// neither is found listenerType keeps its previous value.
			if (owner.TryFindEntity(out ownerEntity))
			{
				listenerType = GetListenerType(ownerEntity.EntityType);
			}
            else if (owner.TryGetComponent(out senseAlarm))
			{
				listenerType = SoundListenerType.AISenseAlarm;
			}
		}

		public SoundListenerType GetListenerType(EntityTypes type)
		{
			switch (type)
			{
				case EntityTypes.None:		return SoundListenerType.None;
				case EntityTypes.AI:		return SoundListenerType.AI;
				case EntityTypes.Player:	return SoundListenerType.Player;
				default:					return SoundListenerType.Other;
			}
		}

		public void SetOwner(EntityBehaviour entity)
		{
			// A null or destroyed entity changes nothing; this overload never looks for a sense
			// alarm.
			if (entity)
			{
				owner = entity.gameObject;
				ownerEntity = entity;
				listenerType = GetListenerType(entity.EntityType);
			}
		}

		public void SetRoomListener(RoomListener roomListener)
		{
			this.roomListener = roomListener;
			HasRoomListener = this.roomListener != null;
		}

		public void OverrideActiveSound(SoundInfo sound)
		{
			if (!HasInitialized)
			{
				Initialize();
			}

			// A second override before ApplyActiveSound replaces the first; the listener keeps its
			// own SoundInfo rather than the passed one.
			activeSound.source			= sound.source;
			activeSound.clip			= sound.clip;
			activeSound.asset			= sound.asset;
			activeSound.AILevelMin		= sound.AILevelMin;
			activeSound.AILevelMax		= sound.AILevelMax;
			activeSound.AIFlags			= sound.AIFlags;
			activeSound.owner			= sound.owner;
			activeSound.instigator		= sound.instigator;
			activeSound.anchorPoint		= sound.anchorPoint;
			activeSound.distance		= sound.distance;
			activeSound.height			= sound.height;
			activeSound.rangeMin		= sound.rangeMin;
			activeSound.rangeMax		= sound.rangeMax;
			activeSound.attenuation		= sound.attenuation;
			activeSound.gain			= sound.gain;
			activeSound.volume			= sound.volume;
			activeSound.pitch			= sound.pitch;
			activeSound.blocking		= sound.blocking;
			activeSound.eavesdropping	= sound.eavesdropping;
			activeSound.SetPortals(sound.portalCount, sound.portals);
			activeSound.SetPoints(sound.pointCount, sound.points);
			activeSound.mixerGroup		= sound.mixerGroup;
			hasActiveSound				= true;
		}
		
		public void ApplyActiveSound()
		{
			if (hasActiveSound)
			{
				OnRecieveSound(activeSound);
				// Cleared after delivery, so repeated calls do nothing until the next override.
				hasActiveSound = false;
			}
		}

		public void OnRecieveSound(SoundInfo soundInfo)
		{
			if (listenerType != SoundListenerType.None)
			{
				switch (listenerType)
				{
					case SoundListenerType.AI:
						// An owner without a health component is treated as alive.
						if (ownerEntity.TryGetComponent(EntityComponentFlags.Health, out EntityHealth health) && health.IsDead)
						{
							return;
						}
						// Only an AIEntity with a Sense component hears, and its CanHear decides
						// per sound; Player and Other owners hear nothing.
						if (ownerEntity is AIEntity aiEntity && aiEntity.HasComponent(Entity.AI.AIComponentFlags.Sense) && aiEntity.Sense.CanHear(soundInfo))
						{
							aiEntity.Sense.OnHear(soundInfo);
						}
						break;

                    case SoundListenerType.AISenseAlarm:
						if (senseAlarm)
						{
							senseAlarm.OnHear(soundInfo);
						}
						break;
				}
			}
		}

		private void OnDestroy()
		{
			// Unregistering keeps destroyed listeners out of the manager's list.
			SetListening(false);
		}
    }
}
