using System;
using UnityEngine;

namespace Elnevel.AI
{
    /// <summary>
    /// What type of physical reaction is taken by the AI when this reaction is triggered
    /// </summary>
    public enum AIReactionType
    {
        Normal,
        Daze
    }

    /// <summary>
    /// reactionData is typed object, so value types stored in it are boxed and need a cast when
    /// read back.
    /// </summary>
    [Serializable]
    public struct AIReactionData
    {
        public string reactionId;
        public object reactionData;
    }

    /// <summary>
    /// Flags concerning general conditions or things to do when a reaction is triggered
    /// </summary>
    public enum AIReactionFlags
	{
		/// <summary>
		/// Sequential values, not bits, so each value names one reaction and values cannot be
		/// combined.
		/// </summary>
		None            = 0,
		Normal          = 1,
		Light           = 2,
		Food            = 3,
		Vermin          = 4,
		Blood           = 5,
		Giblet          = 6,
		Corpse          = 7,
		Door            = 8,
		Enrage          = 9,
		Frob            = 10
	}

    /// <summary>
    /// Specific flags for light or prop interactions that can trigger reactions
    /// </summary>
    public enum AIReactionLightFlags
    {
        On              = 1 << 0,
        Off             = 1 << 1,
        Changed         = 1 << 2,
        Broken          = 1 << 3,
        Doused          = 1 << 4
    }

    public enum AIReactionPlaybackFlags
    {
        /// <summary>
        /// OneShot is 0, the absence of the Loop bit.
        /// </summary>
        OneShot     = 0,
        Loop        = 1 << 0,
    }

    public enum AIReactionCancelFlags
    {
        None        = 0,
        Alert       = 1 << 0,
        Combat      = 1 << 1,
        Damage      = 1 << 2,
        Fire        = 1 << 3,
        Flinch      = 1 << 4
    }
}
