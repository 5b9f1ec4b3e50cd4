using UnityEngine;
using UnityEngine.Playables;

namespace Elnevel.Animation
{
    /// <summary>
    /// ID hashes of common Animator parameters and animation blendable layer names.
    /// </summary>
    public static class AnimationIDs
	{
		// Layer IDs
		public static PropertyName Default = "default";

		/// <summary>
		/// Hashes match Animator parameter and layer names; the strings must stay equal to those in
		/// the controllers.
		/// </summary>
		public static int Layer_Action = Animator.StringToHash("layer_action");
        public static int Layer_Motion = Animator.StringToHash("layer_motion");

		// Physics Variable IDs
		public static int Physics_Carry_Pickup = Animator.StringToHash("carry_pickup");
        public static int Physics_Carry_Drop = Animator.StringToHash("carry_drop");
        public static int Physics_Carry_Throw = Animator.StringToHash("carry_throw");

        // Death State Variable IDs
        public static int Death_Enter = Animator.StringToHash("death_enter");
	}
}
