/*
 * ScriptableObject asset, created from the "Entity/AI/Health" menu, that adds AI settings to the
 * entity health config. Armor, flinch and death values are grouped into serializable nested
 * classes, and choke values are private serialized fields behind read-only properties.
 */
using System;
using UnityEngine;

using Elnevel.AI;
using Elnevel.FX;
using Elnevel.Sound;

namespace Elnevel.Entity
{
	// 
	// AIHealthConfig
	// -------------------- 
	//
	[CreateAssetMenu(fileName = "AIHealthConfig", menuName = "Entity/AI/Health")]
	public class AIHealthConfig : EntityHealthConfig
	{
		[Serializable]
		public class ArmorSettings
		{
			public AttackHitFlags protection;
			public DamageTypeFlags immunities;
			//
			public bool flinchOnFail;
			public FXSystem failFX;
			//
			[Range(0, 360)] public int backstabAngle = 180;
		}

		[Serializable]
		public class FlinchSettings
		{
			[Range(0, 1)] public float chance = 0.5f;
			public float duration = 1f;
			public float cooldown = 0.5f;
		}

		[Serializable]
		public class DeathSettings
		{
			public GameObject deathEffect;
			public AICorpse corpse;
			public bool detachWeapons;
			//
			public float duration = 2.5f;
			public int corpseState = -1;
			[Header("Fade")]
			public bool fade = true;
			public bool fadeWeapons = true;
			public float fadeDelay = 1f;
			public float fadeDuration = 1f;
		}

		// Legacy

		[Header("Legacy - AI")]
		public ArmorSettings armor;
		public FlinchSettings flinch;
		public DeathSettings death;

		[Header("Legacy - Choke")]
		[SerializeField] private bool canChoke;
		[SerializeField] float chokeTime = 1f;
		[SerializeField] float chokeScanTime = 1.5f;
		[SerializeField] private SoundAsset chokeSFX;

		public bool CanChoke => canChoke;
		public float ChokeTime => chokeTime;
		public float ChokeScanTime => chokeScanTime;
		public SoundAsset ChokeSFX => chokeSFX;
	}
}
