/*
 * Keeps the player's current control mode and applies the matching preset to the HUD, camera,
 * movement and interaction components. Awake collects those components from the sibling
 * PlayerEntity and builds a preset table indexed by mode. SetControlMode swaps modes, remembers
 * the previous one and pushes the preset's settings out through SetControlPreset. A mode can be
 * queued with SetNextControlMode and applied later by ApplyNextControlMode, or the previous mode
 * restored with SetLastControlMode. The current and previous modes are saved and restored through
 * the ISaveComponent members.
 */
using UnityEngine;
using Elnevel.Saving;
using Elnevel.UI;

namespace Elnevel.Players
{
	public class PlayerControlState : MonoBehaviour, ISaveComponent
	{
		[System.Serializable]
		public class Presets
		{
			public PlayerControlPreset FPS;
			public PlayerControlPreset inventory;
			public PlayerControlPreset inventoryExamine;
			public PlayerControlPreset examine;
			public PlayerControlPreset frob;
			public PlayerControlPreset journal;
			public PlayerControlPreset telescope;
			public PlayerControlPreset menu;
			public PlayerControlPreset wait;
			public PlayerControlPreset cutscene;
			public PlayerControlPreset dead;
			public PlayerControlPreset loading;
		}

		[SerializeField] private PlayerControlModes startControlMode = default;
		[SerializeField] private Presets presetConfigs = default;

		/// <summary>
		/// None here means no mode is queued; ApplyNextControlMode does nothing until
		/// SetNextControlMode stores another value.
		/// </summary>
		private PlayerControlModes nextControlMode = PlayerControlModes.None;
		private PlayerControlModes controlMode = PlayerControlModes.None;
		private PlayerControlModes lastControlMode = PlayerControlModes.None;
		public PlayerControlModes NextControlMode => nextControlMode;
		public PlayerControlModes ControlMode => controlMode;
		public PlayerControlModes LastControlMode => lastControlMode;
		public bool InInventoryMode => controlMode == PlayerControlModes.Inventory || controlMode == PlayerControlModes.InventoryExamine;
		/// <summary>
		/// The None check comes first because activePreset stays null until the first preset is
		/// applied.
		/// </summary>
		public bool PrimaryFireInteraction => controlMode != PlayerControlModes.None && activePreset.PrimaryFireInteraction;

		public PlayerControlFlags ControlFlags => controlMode != PlayerControlModes.None ? activePreset.ControlFlags : PlayerControlFlags.None;

		private PlayerControlPreset activePreset;
		private PlayerControlPreset[] presets;
		private PlayerCameraController look;
		private PlayerMobility movement;
		private PlayerInteract interact;
		private PlayerEquipment inventory;
		private PlayerEntity self;
		private InGameHUD inGameHUD;
		private MenuCursor menuCursor;

		private UIManager UIManager => GameManager.UIManager;

		#region ISaveComponent
		private static SaveVersion saveVersion = new SaveVersion(0, 0, 0);
		public bool ShouldSave => true;
		public SaveVersion SaveVersion => saveVersion;
		public SaveComponentFlags SaveFlags => SaveComponentFlags.None;
		public bool IsActiveInPersistentState => true;

		private const string loadID = "control";
		public string LoadID => loadID;
		public struct PlayerControlData
		{
			public PlayerControlModes controlMode;
			public PlayerControlModes lastControlMode;
		}
		public object SaveData()
		{
			// A Menu mode is saved as the mode before it, so Menu opened from Inventory saves
			// Inventory. lastControlMode is stored unchanged.
			return new PlayerControlData
			{
				controlMode = controlMode != PlayerControlModes.Menu ? controlMode : lastControlMode,
				lastControlMode = lastControlMode,
			};
		}

		public void LoadData(object dataIn)
		{
			PlayerControlData data = (PlayerControlData)dataIn;
			SetControlMode(data.controlMode);
			// This must follow SetControlMode, which overwrites lastControlMode with the mode that
			// was current before loading.
			lastControlMode = data.lastControlMode;
		}
		#endregion
		private void Awake()
		{
			self = GetComponent<PlayerEntity>();
			look = self.Camera;
			movement = self.movement;
			interact = self.Interact;
			inventory = self.Equipment;
			inGameHUD = GameManager.UIManager.inGameHUD;
			menuCursor = GameManager.UIManager.menuCursor;

			// The order must follow the numeric values of PlayerControlModes, because
			// SetControlMode indexes this array with the mode cast to int.
			presets = new[] {
				presetConfigs.FPS,
				presetConfigs.inventory,
				presetConfigs.inventoryExamine,
				presetConfigs.examine,
				presetConfigs.journal,
				presetConfigs.telescope,
				presetConfigs.menu,
				presetConfigs.wait,
				presetConfigs.cutscene,
				presetConfigs.dead,
				presetConfigs.frob,
			};

			SaveLoadManager.AddSaveComponent(self, this);
		}
		public bool CanPause()
		{
			// When no mode has been set, pausing is allowed without reading a preset.
			return controlMode == PlayerControlModes.None || activePreset.allowPause;
		}
		public bool HasControlFlags(PlayerControlFlags flags)
		{
			return controlMode != PlayerControlModes.None && (activePreset.ControlFlags & flags) != 0;
		}
		public void SetControlMode(PlayerControlModes mode)
		{
			// Returning early on the same mode keeps lastControlMode from being set to the current
			// mode and skips reapplying the preset.
			if (controlMode == mode)
				return;
			PlayerControlPreset preset = presets[(int)mode];
			lastControlMode = controlMode;
			controlMode = mode;
			SetControlPreset(preset);
		}
		public void SetNextControlMode(PlayerControlModes mode)
		{
			nextControlMode = mode;
		}
		public void ApplyNextControlMode()
		{
			if (nextControlMode != PlayerControlModes.None)
			{
				SetControlMode(nextControlMode);
				nextControlMode = PlayerControlModes.None;
			}
		}
		/// <summary>
		/// SetControlMode records the current mode as last, so repeated calls swap back and forth.
		/// After FPS to Inventory, this returns to FPS with Inventory as the last mode.
		/// </summary>
		public void SetLastControlMode()
		{
			if (lastControlMode != PlayerControlModes.None)
				SetControlMode(lastControlMode);
		}
		private void SetControlPreset(PlayerControlPreset preset)
		{
			activePreset = preset;

			inGameHUD.SetShown(preset.HUDFlags);
			look.SetFreeLook(preset.freeLook);
			look.SetEdgeScrolling(preset.edgeScrolling);
			// resetLimits takes precedence over yawLimit. A yawLimit of 0 leaves the current
			// camera limits as they are.
			if (preset.resetLimits)
				look.ResetCameraLimits();
			else if (preset.yawLimit != 0)
				look.SetRelativeCameraYawLimit(preset.yawLimit);
			// With inheritFX set, view bob and tilt keep whatever state the previous preset left.
			if (!preset.inheritFX)
			{
				look.viewBob.enabled = preset.cameraFX;
				look.viewTilt.enabled = preset.cameraFX;
			}
			movement.SetFreeMovement(preset.movement);
			interact.CanControl = preset.interact;
			interact.InteractRangeMod = preset.interactRangeModifier;
		}
		private void OnDestroy()
		{
			SaveLoadManager.RemoveSaveObject(gameObject);
		}
	}
}
