namespace Elnevel.AI {

using UnityEngine;

// Has instigator, range, conceivable position
public struct AIQueuedSound {

    /// <summary>
    /// owner emits the sound, while instigator is the entity responsible for it. The two may
    /// differ.
    /// </summary>
    public GameObject owner;       // Maker of sound
    public GameObject instigator;  // The entity responsible for making sound

    public int soundLevel;
    public AISoundFlags soundFlags;

    public float volume;
    public float distance;

    public float time;
    public Vector3 position;

    /// <summary>
    /// True when the Inform bit is set in soundFlags.
    /// </summary>
    public bool IsInform => (soundFlags & AISoundFlags.Inform) != 0;

}

}
