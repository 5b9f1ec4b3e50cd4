/*
 * Acts as a level exit that saves its state. While active, a transition freezes the player in wait
 * mode, makes them invulnerable, and drops any carried object that has no viewmodel. It then stops
 * music and ambience, plays an optional sound, and runs a fade or mirror effect. That effect's
 * completion callback hands the connected level name and connection index to the state manager.
 * Its active flag toggles door selectability and the fog effect.
 */
using System;
using UnityEngine;
using FullSerializer;
using Elnevel.Players;
using Elnevel.Saving;
using Elnevel.Sound;
using Elnevel.World;
using Elnevel.UI;

namespace Elnevel.Levels
{
	public class LevelTrigger : MonoBehaviour, ISaveComponent
	{
		#region Private Classes

		protected struct StateData
		{
			public bool active;
		}

		#endregion
		
		#region Public Fields + Properties

		/// <summary>
		/// Name of the connected level. Spelling is determined by the LevelManager.
		/// </summary>
		[SerializeField]
		private string connectedLevel;
		/// <summary>
		/// Connection index on the connected level.
		/// </summary>
		[SerializeField]
		private int connectionIndex;

		[Header("Transition")]
		[SerializeField]
		private LevelTransitionType transitionType;
		[SerializeField]
		private Door door;
		[SerializeField]
		private GameObject fogEffect;
		[SerializeField]
		private bool startActive = true;
		[SerializeField]
		private float fadeTime = 1;

		[Header("Sound")]
		[SerializeField]
		private SoundSource soundSource;
		#endregion
		
		#region Private Fields + Properties
		private const string loadId = "trigger_transition";
		private static readonly SaveVersion saveVersion = new SaveVersion(0, 0, 0);
		
        private bool isActive = true;
        private bool inTransition;

        private PlayerEntity player;
        private LevelManager levelManager;
        private GameStartBehaviour startBehaviour;
        private FadeImage fadeController;
        private MirrorTransitionController mirrorController;
        
        private AmbienceManager AmbienceManager => GameManager.WorldManager.AmbienceManager;
        private MusicManager MusicManager => GameManager.MusicManager;

        private bool HasSetActive { get; set; }
        
        public string LoadID => loadId;
        /// <summary>
        /// Saved only when the state differs from startActive: with startActive true,
        /// SetActive(false) makes it saveable and SetActive(true) makes it not.
        /// </summary>
        public bool ShouldSave => (isActive == startActive) == false;
        public SaveVersion SaveVersion => saveVersion;
        public SaveComponentFlags SaveFlags => SaveComponentFlags.None;
		
		#endregion
        
        #region MonoBehaviour Methods

		private void Awake()
		{
			isActive = startActive;
			
			player = GameManager.Player;
			levelManager = GameManager.LevelManager;
			startBehaviour = GameManager.StartBehaviour;
			fadeController = GameManager.UIManager.FadeFX;
			mirrorController = GameManager.UIManager.MirrorFX;

			// Registered here and removed in OnDestroy.
			SaveLoadManager.AddSaveComponent(gameObject, this);
		}

		private void Start()
		{
			// Skipped when SetActive has already run, for example from LoadData, so startActive
			// does not overwrite a loaded state.
			if (!HasSetActive)
				SetActive(startActive);
		}

		#endregion
		
		#region Public Methods

		public virtual object SaveData()
		{
			return new StateData
			{
				active = isActive
			};
		}

		public virtual void LoadData(object dataIn)
		{
			// Data of any other type is ignored, leaving the current state.
			if (dataIn is StateData data)
				SetActive(data.active);
		}

		public void SetActive(bool value)
		{
			isActive = value;

			if (door && door.HasModel && door.Model.Interaction)
				door.Model.Interaction.SetSelectable(value);

			if(fogEffect)
				fogEffect.SetActive(value);

			HasSetActive = true;
		}
		
		public void StartTransition()
		{
			// inTransition is set right after this check, so repeated calls cannot restart the
			// sequence.
			if (!isActive || inTransition || !player)
				return;

            inTransition = true;

			// A carried object is dropped unless it is held with a viewmodel.
			if (player.Interact.IsCarrying && !player.Interact.HasCarryViewmodel)
				player.Interact.TryDropCarry();
			
			// Give the player "idle" control mode
			player.Control.SetControlMode(PlayerControlModes.Wait);
			player.Health.SetInvulnerable(true);

			// Fade the screen to black and then perform CompleteTransition
			switch(transitionType)
			{
				case LevelTransitionType.Fade:
					fadeController.FadeToBlack(fadeTime, CompleteTransition);
					break;
				
				case LevelTransitionType.Mirror:
					mirrorController.FadeIn(fadeTime, CompleteTransition);
					break;
			}

			MusicManager.StopTrack();
			AmbienceManager.Stop();

			if(soundSource)
				soundSource.Play();
		}
		
		#endregion

		#region Private Methods

		private void CompleteTransition()
		{
			if(inTransition)
			{
				// The lookup ignores case and returns the registered spelling, which is passed to
				// the state manager.
				if(levelManager.TryGetLevelName(connectedLevel, out string levelName))
				{
					GameStartBehaviour.NextStartMethod = GameStartupMethods.LoadTransition;
					GameStartBehaviour.NextTransition = transitionType;
					
					// Will load a level first before loading level
					GameManager.StateManager.TransitionToTargetLevel(levelName, connectionIndex);
					return;
				}
				
				// An unregistered connectedLevel throws from inside the fade callback.
				throw new Exception($"'{connectedLevel}' is not a valid level connection name.");
			}
		}

		#endregion

		private void OnDestroy()
		{
			SaveLoadManager.RemoveSaveObject(gameObject);
		}
	}
}
