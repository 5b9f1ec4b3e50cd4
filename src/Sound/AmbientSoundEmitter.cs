/*
 * Plays random ambient one-shots while active: after each sound finishes it waits a random
 * cooldown between cooldownMin and cooldownMax, then plays a random asset, optionally moved to a
 * random point within sphereRadius. Playback stops outright while the SoundManager reports focus.
 * The emitter registers with the AmbienceManager for its lifetime; OnRoomChanged starts it in a
 * listed room and fades it out in any other.
 */
using Elnevel.World;
using Elnevel.World.Rooms;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Elnevel.Sound
{
  public class AmbientSoundEmitter : MonoBehaviour
  {
    [SerializeField]
    private float cooldownMin = 10f;
    [SerializeField]
    private float cooldownMax = 15f;
    [SerializeField]
    private SoundSource soundSource;
    [SerializeField]
    private float interruptFadeOutTime = 1f;
    [SerializeField]
    private SoundAsset[] soundAssets;
    [SerializeField]
    private bool playOnStart;
    [SerializeField]
    private float sphereRadius;
    [Header("Conditions")]
    [SerializeField]
    private Room[] validRooms;
    private HashSet<Room> roomSet;
    private bool isPlaying;
    private float waitTimer;
    private Transform tr;

    private SoundManager SoundManager => GameManager.SoundManager;

    private AmbienceManager AmbienceManager => GameManager.WorldManager.AmbienceManager;

    private void Awake()
    {
      tr = GetComponent<Transform>();
      roomSet = new HashSet<Room>();
    }

    private void Start()
    {
      if (playOnStart)
        Play();
      // With no listed rooms the set stays empty and OnRoomChanged ignores every room change.
      if (validRooms.Length != 0)
      {
        for (int index = 0; index < validRooms.Length; ++index)
          roomSet.Add(validRooms[index]);
      }
      if (!AmbienceManager)
        return;
      AmbienceManager.AddDynamicAmbientEmitter(this);
    }

    private void Update()
    {
      if (!isPlaying)
        return;
      if (GameManager.IsPaused)
        return;
      if (SoundManager.IsFocused)
      {
        Stop();
      }
      else
      {
        // The cooldown counts down only after the current sound has finished, so gaps are measured
        // from the end of each sound.
        if (soundSource.IsPlaying)
          return;
        waitTimer -= Time.deltaTime;
        if (waitTimer > 0.0)
          return;
        int randomInt = MathHelper.RandomInt(0, soundAssets.Length);
        if (sphereRadius > 0.0)
          soundSource.transform.position = GetPointInSphere();
        soundSource.Play(soundAssets[randomInt]);
        waitTimer = MathHelper.RandomFloat(cooldownMin, cooldownMax);
      }
    }

    private Vector3 GetPointInSphere()
    {
      // The unit-sphere point is scaled by the radius in local space, so the object's scale also
      // stretches the area; radius 3 at unit scale gives a point up to 3 units away.
      Vector3 insideUnitSphere = UnityEngine.Random.insideUnitSphere;
      insideUnitSphere *= sphereRadius;
      return tr.TransformPoint(insideUnitSphere);
    }

    public void Play()
    {
      if (SoundManager.IsFocused)
        return;
      if (soundSource == null || soundAssets.Length == 0)
        return;
      // The first sound also waits a full cooldown instead of starting at once.
      waitTimer = MathHelper.RandomFloat(cooldownMin, cooldownMax);
      isPlaying = true;
    }

    public void Stop()
    {
      isPlaying = false;
      soundSource.Stop();
    }

    public void Stop(float fadeOutTime)
    {
      isPlaying = false;
      soundSource.Stop(fadeOutTime);
    }

    public void OnRoomChanged(Room room)
    {
      if (roomSet.Count <= 0)
        return;
      if (roomSet.Contains(room))
      {
        if (isPlaying)
          return;
        Play();
      }
      else
      {
        if (!isPlaying)
          return;
        Stop(interruptFadeOutTime);
      }
    }

    private void OnDestroy()
    {
      if (!AmbienceManager)
        return;
      AmbienceManager.RemoveDynamicAmbientEmitter(this);
    }
  }
}
