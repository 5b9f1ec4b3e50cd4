/*
 * Implements a world object the player can examine as a readable document and can optionally file
 * into a journal, and it takes part in saving. On initialization it picks a sound source, can
 * register an Interact press that toggles examining, and registers with SaveLoadManager;
 * OnPreDestroy unregisters it. Opening is handed to the player's Interact component through
 * SetReadable, and OnEndExamine plays the exit sound and fires OnClosed. The save payload holds
 * the stored flag and a content id assigned at runtime, and it is written only once one of these
 * applies.
 */
using Elnevel.Input;
using Elnevel.Players;
using Elnevel.Saving;
using Elnevel.Sound;
using Elnevel.Languages;
using Elnevel.World;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Audio;
using Elnevel.Entity.Sound;

namespace Elnevel.Entity
{
	public class ReadableEntity : EntityBehaviour, ISaveComponent
	{
		/// <summary>
		/// Save payload: stored mirrors wasStored, and contentId stays null unless a custom id was
		/// set, which lets LoadData tell the two cases apart.
		/// </summary>
		private struct StateData
		{
			public bool stored;
			public string contentId;
		}

		private const string titleSuffix = "_NAME";
		private const string contentSuffix = "_DESC";

		private static PropertyName entityTypeId = "entity_readable";
		private static SaveVersion saveVersion = new SaveVersion(0, 0, 0);

		[SerializeField]
		private string contentId;

		[SerializeField]
		private bool storeInJournal;

		public int contentType;
		public int pageCount = 1;
		public bool showPageNumber;

		[SerializeField]
		private SoundAsset examineSound;
		[SerializeField]
		private SoundAsset exitSound;

		[Header("Events")]
		[SerializeField]
		private bool createInputEvents;
		[SerializeField]
		private InteractionEvent OnClosed;

		/// <summary>
		/// Set when the readable was filed through AddReadable, or when it was closed while
		/// storeInJournal is on; it is saved and restored.
		/// </summary>
		private bool wasStored;
		private SoundSource soundSource;

		public bool StoreInJournal => storeInJournal;
		public bool ShowTitle => config.ShowTitle;
		public string ContentID => contentId;
		public ReadableTypes ReadableType => config.ReadableType;

		public SoundAsset OpenSound => config.OpenSound;
		public ReadableConfig Config => config;

		/// <summary>
		/// The as-cast yields null when the assigned config is not a ReadableConfig, and then
		/// ShowTitle, ReadableType, OpenSound and Config have nothing to read from.
		/// </summary>
		private ReadableConfig config => base.config as ReadableConfig;
		private bool HasCustomContentId
		{
			get;
			set;
		}

		const string loadId = "readable";
		public string LoadID { get { return loadId; } }
		/// <summary>
		/// An untouched readable writes nothing; saving begins once it was stored or its id was set
		/// through SetContentId or loaded data.
		/// </summary>
		public bool ShouldSave { get { return wasStored || HasCustomContentId; } }

		public SaveVersion SaveVersion { get { return saveVersion; } }
		public SaveComponentFlags SaveFlags { get { return SaveComponentFlags.None; } }

		public object SaveData()
		{
			var stateData = new StateData();
			stateData.stored = wasStored;
			// The serialized default id is left out, so a save only overrides the id when it was
			// changed at runtime.
			if (HasCustomContentId) { stateData.contentId = contentId; }
			return stateData;
		}

		public void LoadData(object dataIn)
		{
			// Unboxes the struct written by SaveData; a payload of any other type throws
			// InvalidCastException.
			var stateData = (StateData)dataIn;
			wasStored = stateData.stored;
			// Do not load the content if we were not saving it !
			if (!string.IsNullOrEmpty(stateData.contentId))
			{
				this.contentId = stateData.contentId;
				HasCustomContentId = true;
			}
		}

		protected override void OnInitialize()
		{
			base.OnInitialize();

			SoundSource source;
			// Prefers the SFX channel of an EntitySound component and otherwise uses a SoundSource
			// on the same GameObject; with neither, soundSource stays null and OnEndExamine plays
			// no exit sound.
			if (this.TryGetComponent(EntityComponentFlags.Sound, out EntitySound entitySound)
				&& entitySound.TryGetChannelSource(EntitySoundChannels.SFX, out source))
			{
				soundSource = source;
			}
			else if (base.TryGetComponent(out source))
			{
				soundSource = source;
			}

			if (createInputEvents)
			{
				CreateInputEvents();
			}

			// The readable is registered as both owner and save component, while OnPreDestroy
			// removes it by its GameObject.
			SaveLoadManager.AddSaveComponent(this, this);
		}

		private void CreateInputEvents()
		{
			// Without a model that has an Interaction component, no input event is created, and
			// opening then depends on Read or OnInputPress being called elsewhere.
			if (model && model.Interaction)
			{
				var inputParams = new InputParams()
				{
					action = InputActions.Interact,
					inputType = InputActivateTypes.Press
				};

				var examineEvent = new InteractionEvent();
				examineEvent.AddListener(OnInputPress);

				model.Interaction.AddInputEvent(inputParams, examineEvent);
			}
		}

		public void OnInputPress(GameObject instigator)
		{
			ToggleExamine(instigator);
		}

		protected override void OnPreDestroy()
		{
			SaveLoadManager.RemoveSaveObject(gameObject);
		}

		public override PropertyName GetEntityTypeId()
		{
			return entityTypeId;
		}

		public override string GetLocalizationId()
		{
			// Falls back to the GameObject name when no localized title exists for the upper-cased
			// ContentID; this local variable shadows the contentId field.
			string contentId = gameObject.name;
			string result;
			if (GameManager.LanguageManager.TryGetLocalizedContent(LanguageDataTypes.Documents, LanguageElementTypes.Title, ContentID.ToUpper(), out result))
			{
				contentId = result;
			}
			return contentId;
		}

		private void ToggleExamine(GameObject instigator)
		{
			// Works as a toggle: if this readable is already being examined, the press stops it;
			// otherwise it opens only when CanExamineTarget allows it. Instigators without a
			// PlayerEntity are ignored.
			if (instigator.TryGetComponent(out PlayerEntity player))
			{
				if (player.Interact.IsExaminingTarget(this))
				{
					player.Interact.StopExamine();
				}
				else if (player.Interact.CanExamineTarget(this))
				{
					player.Interact.SetReadable(this);
				}
			}
		}

		/// <summary>
		/// Unlike ToggleExamine, this never closes an open view; it only opens when
		/// CanExamineTarget allows it.
		/// </summary>
		public void Read(GameObject instigator)
		{
			if (instigator.TryGetComponent(out PlayerEntity player))
			{
				if (player.Interact.CanExamineTarget(this))
				{
					player.Interact.SetReadable(this);
				}
			}
		}

		public void AddReadable(GameObject instigator)
		{
			// Requires the player to own a journal; with storeInJournal set, the world object is
			// deactivated and marked stored so the save records the pickup.
			if (instigator.TryGetComponent(out PlayerEntity player) && player.Equipment.HasJournal)
			{
				player.Equipment.AddReadable(this);
				if (storeInJournal)
				{
					gameObject.SetActive(false);
					wasStored = true;
				}
			}
		}

		/// <summary>
		/// Marking the id as custom makes SaveData include it and makes ShouldSave true.
		/// </summary>
		public void SetContentId(string contentId)
		{
			this.contentId = contentId;
			HasCustomContentId = true;
		}

		public void SetStoreInJournal(bool value)
		{
			this.storeInJournal = value;
		}

		public void OnEndExamine()
		{
			// For journal readables, closing the view counts as stored even if AddReadable was
			// never called.
			if (storeInJournal)
			{
				wasStored = true;
			}
			if (soundSource && exitSound)
			{
				soundSource.Play(exitSound);
			}

			// OnClosed receives this GameObject as its argument and is invoked only when assigned.
			OnClosed?.Invoke(this.gameObject);
		}
	}
}
