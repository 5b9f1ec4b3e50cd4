/*
 * A serializable set of carry and throw options, stored as public fields with default values and
 * editable inline wherever it is used as a field.
 */
using System;
using UnityEngine;
using Elnevel.Entity;
using Elnevel.Entity.Effects;
using Elnevel.Players;
using Elnevel.Sound;

namespace Elnevel.World
{
	[Serializable]
	public class PhysicsCarryParams
	{
		public bool enabled = true;
		public EntityModel viewmodel;
		public PlayerAttachmentTypes attachType;
		public bool keepRotation;
		public bool useBoundsCenter;
		public Vector3 positionOffset;
		public Vector3 rotationOffset;
		public Vector3 dropOffset;
		public bool requireCenterCheck;
		public float moveSpeed = 1.0f;
		public float jumpHeight = 1.0f;
		public bool allowRun;
		public bool allowMantle;
		public bool requireLimp;
		public SoundAsset liftSound;
		public bool playVocal;
		public string vocalCue;

		[Header("Throw")]
		public bool throwable = true;
		/// <summary>
		/// Here throwTorque is an on/off switch, unlike the torque vector of the same name in
		/// PhysicsCarryConfig.
		/// </summary>
		public bool throwTorque = true;
		public bool allowCrouchThrow = true;
		public bool alwaysThrow;
		public bool destroyOnAIHit;
		public float throwStrength = 1.0f;
		public int throwSelfDamage = 1;
		public DamageParams throwDamage;
		public EntityEffect throwTargetEffect;
	}
}
