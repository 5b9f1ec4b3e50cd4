/*
 * Shared animation identifiers for AI. PropertyName fields name animation layers, override tables,
 * motion sets and grip sets. Int fields hold Animator.StringToHash values of state names for the
 * jump, fall, enrage, search, lure, combat, eat, sleep and crouch phases. All of them are computed
 * once when the static class initializes, so callers compare by value instead of converting
 * strings on every use. The strings have to match the names in the animator and layer setup,
 * because a misspelled name still yields a valid id that matches no intended state.
 */
using UnityEngine;

namespace Elnevel.AI
{
	public static class AIAnimationIDs
	{
		/// <summary>
		/// Layer ids come in base and additive pairs for action, motion, grip, upper body and head;
		/// lipsync has only a base layer.
		/// </summary>
		public static PropertyName Layer_Action = "layer_action";
		public static PropertyName Layer_Action_Additive = "layer_action_additive";
		public static PropertyName Layer_Motion = "layer_motion";
		public static PropertyName Layer_Motion_Additive = "layer_motion_additive";
		public static PropertyName Layer_Grip = "layer_grip";
		public static PropertyName Layer_Grip_Additive = "layer_grip_additive";
		public static PropertyName Layer_Upperbody = "layer_upperbody";
		public static PropertyName Layer_Upperbody_Additive = "layer_upperbody_additive";
		public static PropertyName Layer_Head = "layer_head";
		public static PropertyName Layer_Head_Additive = "layer_head_additive";
		public static PropertyName Layer_Lipsync = "layer_lipsync";

		/// <summary>
		/// These fields are public static and not readonly, so assigning one changes the id for
		/// every reader in the process.
		/// </summary>
		public static PropertyName EnragedOverrideTableId = "table_enraged";
		public static PropertyName CrouchedOverrideTableId = "table_crouched";

		/// <summary>
		/// Motion ids and grip ids are PropertyName values converted implicitly from their strings,
		/// the same as the layer ids.
		/// </summary>
		public static PropertyName Motion_Default = "motion_default";
		public static PropertyName Motion_Alert = "motion_alert";
		public static PropertyName Motion_Combat = "motion_combat";
		public static PropertyName Motion_Enrage = "motion_enrage";
		public static PropertyName Motion_Sleep = "motion_sleep";

		/// <summary>
		/// Grip ids repeat the idle, alert and combat steps and add the locomotion variants patrol,
		/// walk, search and run.
		/// </summary>
		public static PropertyName Grip_Idle = "grip_idle";
		public static PropertyName Grip_Patrol = "grip_patrol";
		public static PropertyName Grip_Alert = "grip_alert";
		public static PropertyName Grip_Combat = "grip_combat";
		public static PropertyName Grip_Walk = "grip_walk";
		public static PropertyName Grip_Search = "grip_search";
		public static PropertyName Grip_Run = "grip_run";

		/// <summary>
		/// From here on the ids are Animator state hashes, the int form that Animator.Play and
		/// CrossFade accept, so they are only meaningful against animator state names and not
		/// against the PropertyName ids above.
		/// </summary>
		public static int Motion_Jump_Enter = Animator.StringToHash("jump_enter");
		public static int Motion_Jump_Loop = Animator.StringToHash("jump_loop");
		public static int Motion_Jump_Exit = Animator.StringToHash("jump_exit");
		public static int Motion_Jump_Back = Animator.StringToHash("jump_back");

		public static int Motion_Fall_Enter = Animator.StringToHash("fall_enter");
		public static int Motion_Fall_Loop = Animator.StringToHash("fall_loop");
		public static int Motion_Fall_Exit = Animator.StringToHash("fall_exit");

		public static int Enrage_Enter = Animator.StringToHash("enrage_enter");

		public static int Search_Enter = Animator.StringToHash("search_enter");
		public static int Search_Scan = Animator.StringToHash("search_scan");
		public static int Search_Sweep = Animator.StringToHash("search_sweep");

		public static int Lure_Enter = Animator.StringToHash("lure_enter");
		public static int Lure_Loop = Animator.StringToHash("lure_loop");

		public static int Combat_Enter = Animator.StringToHash("combat_enter");
		public static int Combat_Loop = Animator.StringToHash("combat_loop");

		public static int Eat_Enter = Animator.StringToHash("eat_enter");
		public static int Eat_Exit = Animator.StringToHash("eat_exit");

		public static int Sleep_Enter = Animator.StringToHash("sleep_enter");
		public static int Sleep_Loop = Animator.StringToHash("sleep_loop");
		public static int Sleep_Exit = Animator.StringToHash("sleep_exit");

		public static int Crouch_Enter = Animator.StringToHash("crouch_enter");
		public static int Crouch_Exit = Animator.StringToHash("crouch_exit");
	}
}
