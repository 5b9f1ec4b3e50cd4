/*
 * Shows the first-person viewmodel for a player's weapon. SetTransformOffsets either applies a
 * local position and rotation offset at once or starts a timed blend toward it, which OnUpdate
 * advances. ShouldSleep keeps the component awake while that blend is partway through.
 * SetInstigator connects the sound sources and probe lighting to the wielding entity. Other
 * methods toggle the arm renderers for the current grip and set the emissive color and light.
 */
using System.Collections.Generic;
using Elnevel.Entity.Actors;
using Elnevel.Entity.Items;
using Elnevel.Players;
using Elnevel.Sound;
using Elnevel.VFX;
using UnityEngine;

namespace Elnevel.Entity.Weapons
{
	public class WeaponViewmodel : EntityViewmodel
	{
		public LightGemRing LightGemRing
		{
			get
			{
				return this.lightGemRing;
			}
		}

		public PlayerWeapon Weapon
		{
			get
			{
				return this.weapon;
			}
			set
			{
				this.weapon = value;
			}
		}

		/// <summary>
		/// Seeds both ends of the rotation blend with the transform's current local rotation.
		/// </summary>
		protected override void Start()
		{
			base.Start();
			this.lastRotationOffset = this.tr.localRotation;
			this.targetRotationOffset = this.lastRotationOffset;
		}

		/// <summary>
		/// Advances an active blend. Vector3.Lerp and Quaternion.Lerp clamp t to 1, so overshooting
		/// lands exactly on the target. For example, with a time of 0.5 and steps of 0.2, t goes
		/// 0.4, 0.8 and then 1.2, which is clamped to 1. After that the timer is no longer below
		/// the time, and the blend stops.
		/// </summary>
		protected override void OnUpdate(float deltaTime)
		{
			if (this.transitionTime > 0f && this.transitionTimer < this.transitionTime)
			{
				this.transitionTimer += deltaTime;
				float t = this.transitionTimer / this.transitionTime;
				this.positionOffset = Vector3.Lerp(this.lastPositionOffset, this.targetPositionOffset, t);
				this.rotationOffset = Quaternion.Lerp(this.lastRotationOffset, this.targetRotationOffset, t);
				this.tr.localPosition = this.positionOffset;
				this.tr.localRotation = this.rotationOffset;
			}
			base.OnUpdate(deltaTime);
		}

		/// <summary>
		/// Stays awake while a blend is partway through; otherwise the base class decides.
		/// </summary>
		protected override bool ShouldSleep()
		{
			if (this.transitionTimer > 0f && this.transitionTimer < this.transitionTime)
			{
				return false;
			}
			return base.ShouldSleep();
		}

		/// <summary>
		/// Gives every sound source the instigator's game object, and its model's room listener
		/// when a model exists. Probe lighting follows the player's viewmodel camera and model
		/// probe only when the instigator is a PlayerEntity.
		/// </summary>
		public override void SetInstigator(EntityBehaviour instigator)
		{
			if (instigator.Model)
			{
				this.roomListener = instigator.Model.RoomListener;
			}
			if (this.soundSources.Length != 0)
			{
				foreach (SoundSource soundSource in this.soundSources)
				{
					soundSource.SetInstigator(instigator.gameObject);
					if (instigator.Model)
					{
						soundSource.SetRoomListener(instigator.Model.RoomListener);
					}
				}
			}
			if (this.probeLighting)
			{
				PlayerEntity playerEntity = instigator as PlayerEntity;
				if (playerEntity != null)
				{
					this.probeLighting.SetAnchorOverride(playerEntity.viewmodelCameraTr);
					this.probeLighting.SetModifierProbe(playerEntity.Model.ProbeLighting);
				}
			}
		}

		/// <summary>
		/// Any positive value activates the object and renders the loader. Attached FX are stopped
		/// only when the value is exactly 0, so a negative value hides the object without that
		/// step.
		/// </summary>
		public override void SetRendered(int value)
		{
			bool isRendered = value > 0;
			base.gameObject.SetActive(isRendered);
			if (this.loader)
			{
				this.loader.SetRenderState(isRendered);
			}
			if (value == 0)
			{
				this.StopAttachedFX();
			}
		}

		/// <summary>
		/// Only an exact RightHand, LeftHand or Both value shows arms; any other value hides both
		/// arms.
		/// </summary>
		public void SetGripStateRender(HandGripFlags gripState)
		{
			bool showLeftArm = false;
			bool showRightArm = false;
			switch (gripState)
			{
			case HandGripFlags.RightHand:
				showRightArm = true;
				break;
			case HandGripFlags.LeftHand:
				showLeftArm = true;
				break;
			case HandGripFlags.Both:
				showLeftArm = (showRightArm = true);
				break;
			}
			if (this.leftArmRenderer)
			{
				this.leftArmRenderer.enabled = showLeftArm;
			}
			if (this.rightArmRenderer)
			{
				this.rightArmRenderer.enabled = showRightArm;
			}
		}

		/// <summary>
		/// A positive transition time starts a blend from the offsets currently applied, so a new
		/// call during a blend continues from where that blend had reached. Zero or less applies
		/// the offsets at once.
		/// </summary>
		public void SetTransformOffsets(Vector3 positionOffset, Vector3 rotationOffset, float transitionTime)
		{
			if (transitionTime > 0f)
			{
				this.lastPositionOffset = this.positionOffset;
				this.targetPositionOffset = positionOffset;
				this.lastRotationOffset = this.rotationOffset;
				this.targetRotationOffset = Quaternion.Euler(rotationOffset);
				this.transitionTime = transitionTime;
				this.transitionTimer = 0f;
				return;
			}
			this.positionOffset = positionOffset;
			this.tr.localPosition = positionOffset;
			this.rotationOffset = Quaternion.Euler(rotationOffset);
			this.tr.localRotation = this.rotationOffset;
		}

		/// <summary>
		/// Blends from black to white, so 0 gives black, 0.5 gives mid grey, and values above 1 are
		/// clamped to white by Color.Lerp. The light is on for any positive value.
		/// </summary>
		public void SetEmissive(float value)
		{
			if (this.rendererGroup)
			{
				Color emissiveColor = Color.Lerp(Color.black, Color.white, value);
				this.rendererGroup.SetMaterialEmissiveColor(emissiveColor);
			}
			if (this.lightSource)
			{
                this.lightSource.enabled = (value > 0f);
            }
		}

		private static readonly int emissionColorProp = Shader.PropertyToID("_EmissionColor");

        [SerializeField]
        private Renderer emissiveRenderer;

        [SerializeField]
        private SkinnedMeshRenderer leftArmRenderer;

        [SerializeField]
        private SkinnedMeshRenderer rightArmRenderer;

        [SerializeField]
        private Transform gemCrystalTransform;

        [SerializeField]
        private LightGemRing lightGemRing;

        [Header("Components")]
		public WeaponCylinder cylinder;

		public WeaponLoader loader;

		public Transform tracerAnchor;

		/// <summary>
		/// transitionTimer counts up from 0 toward transitionTime; a time of 0 means no blend runs.
		/// </summary>
		private float transitionTime;

		private float transitionTimer;

		/// <summary>
		/// These hold the offsets currently applied, which the next blend starts from.
		/// </summary>
		private Vector3 positionOffset;

		private Vector3 lastPositionOffset;

		private Vector3 targetPositionOffset;

		private Quaternion rotationOffset;

		private Quaternion lastRotationOffset;

		private Quaternion targetRotationOffset;

		private PlayerWeapon weapon;

		private PlayerEntity player;

		private List<VFXSystem> vfxList;
	}
}
