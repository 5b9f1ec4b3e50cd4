/*
 * Holds ScriptableObject assets that give shared cooldown and priority settings to AI sound cues.
 * A library asset maps cue id strings from its defined fields to a settings asset, building that
 * lookup lazily on first use and falling back to a default settings asset. It also stores per-cue
 * AISoundCueData at runtime.
 */
using System.Collections.Generic;
using UnityEngine;
using Elnevel.Entity;
using Elnevel.Entity.Sound;
using Elnevel.Sound;
using System;

namespace Elnevel.AI
{
	[Serializable]
	public class AISoundChannelSet
	{
		public SoundSource sfx;
		public SoundSource ambient;
		public SoundSource motion;
		public SoundSource vocal;
	}

	[CreateAssetMenu(fileName = "AISoundCueGlobal", menuName = "AI/Sound/Sound Cue Global")]
	public class AISoundCueGlobal : ScriptableObject
	{
		[SerializeField] private bool ignoreGlobalCooldown;
		[SerializeField] private bool triggerGlobalCooldown;
		[SerializeField] private float cooldown;
		[SerializeField] private int priority;

		public bool IgnoreGlobalCooldown => ignoreGlobalCooldown;
		public bool TriggerGlobalCooldown => triggerGlobalCooldown;
		public float CooldownTime => cooldown;
		public int Priority => priority;
	}

	[Serializable]
	public class AISoundCueGlobalField
	{
		[SerializeField] private string name;
		[SerializeField] private AISoundCueGlobal globalCue;
		[SerializeField] private string[] soundCueIds;

		public string Name => name;

		public string[] SoundCueIds => soundCueIds;
		public AISoundCueGlobal GlobalCue => globalCue;
	}

	[CreateAssetMenu(fileName = "AISoundCueGlobalLibrary", menuName = "AI/Sound/Global Cue Library")]
	public class AISoundCueGlobalLibrary : ScriptableObject
	{
		[SerializeField] private float globalCooldown = 3f;

		[SerializeField] private AISoundCueGlobal defaultCue;
		[SerializeField] private AISoundCueGlobalField[] definedCues;

		/// <summary>
		/// These are not serialized, so the lookup and stored cue data are rebuilt each session and
		/// never written into the asset.
		/// </summary>
		[NonSerialized] private bool initialized;
		[NonSerialized] private Dictionary<PropertyName, AISoundCueGlobal> cuePropertyLookupDict;
		[NonSerialized] private Dictionary<PropertyName, AISoundCueData> cueDataDict;

		public float GlobalCooldown => globalCooldown;
		public AISoundCueGlobal DefaultCue => defaultCue;

		public void BuildData()
		{
			// Rebuilding replaces both dictionaries, so cue data stored earlier through SetCueData
			// is discarded.
			cuePropertyLookupDict = new Dictionary<PropertyName, AISoundCueGlobal>();
			cueDataDict = new Dictionary<PropertyName, AISoundCueData>();

			if (definedCues.Length > 0)
			{
				for (int i = 0; i < definedCues.Length; i++)
				{
					AddGlobalCue(definedCues[i].SoundCueIds, definedCues[i].GlobalCue);
				}
			}

			initialized = true;
		}

		private void AddGlobalCue(string[] cueIds, AISoundCueGlobal globalCue)
		{
			for (int i = cueIds.Length, j = 0; j < i; j++)
			{
				PropertyName name = new PropertyName(cueIds[j]);
				// Dictionary.Add throws if the same id appears twice, either within one field or
				// across fields.
				cuePropertyLookupDict.Add(name, globalCue);
			}
		}

		public bool TryGetGlobalCue(EntitySoundCue soundCue, out AISoundCueGlobal globalCue)
		{
			if(initialized == false)
			{
				BuildData();
			}

			if (cuePropertyLookupDict.TryGetValue(soundCue.CuePropertyName, out globalCue) == true)
			{
				return true;
			}

			// Uses Unity's object truth test, so a missing or destroyed default counts as absent.
			if (defaultCue)
			{
				globalCue = defaultCue;
				return true;
			}

			globalCue = null;
			return false;
		}

		public bool TryGetCueData(EntitySoundCue soundCue, out AISoundCueData cueData)
		{
			// Unlike the other accessors, this does not build the data, so it returns false until
			// a lookup or SetCueData has run.
			if (initialized == true)
			{
				return cueDataDict.TryGetValue(soundCue.CuePropertyName, out cueData);
			}

			cueData = default;
			return false;
		}

		public void SetCueData(EntitySoundCue soundCue, AISoundCueData cueData)
		{
			if (initialized == false)
			{
				BuildData();
			}

			// Overwrites any data already stored for this cue.
			cueDataDict[soundCue.CuePropertyName] = cueData;
		}
	}
}
