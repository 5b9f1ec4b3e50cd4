/*
 * Crossfades looping ambient tracks between two AudioSources that swap roles on each new track.
 * SetTrack fetches the clip from SoundManager, and Apply starts it silently on the free source
 * while the other fades out. Update then moves both volumes along one shared fadeTimer over
 * fadeTime, scaled by the SoundManager ambience volume. Pause, UnPause and StopTrack set new
 * target volumes and restart the timer, and a source that has faded to zero is paused or stopped.
 */
using UnityEngine;

namespace Elnevel.Sound
{
  public class AmbientTrackPlayer : MonoBehaviour
  {
    [SerializeField]
    private bool playOnStart;
    public AudioSource mainSource;
    public AudioSource altSource;
    public AmbientTracks startTrack;
    public float fadeTime = 2.5f;
    private bool isToggled;
    private bool isPaused;
    private AmbientTracks activeTrack = AmbientTracks.None;
    private AmbientTracks lastTrack = AmbientTracks.None;
    /// <summary>
    /// Unscaled fractions from 0 to 1, multiplied by the ambience volume when applied; the plain
    /// pair belongs to the active source, the other pair to the outgoing one.
    /// </summary>
    private float targetVolume;
    private float lastTargetVolume;
    private float otherTargetVolume;
    private float otherLastTargetVolume;
    private float fadeTimer;
    private AudioSource lastSource;
    private AudioSource activeSource;
    private SoundManager soundManager;

    public bool IsPlaying => activeSource && activeSource.isPlaying;

    public AmbientTracks ActiveTrack => activeTrack;

    public AmbientTracks LastTrack => lastTrack;

    private void Awake() => soundManager = GameManager.SoundManager;

    private void Start()
    {
      if (!playOnStart)
        return;
      SetTrack(startTrack);
    }

    private void Update()
    {
      // Nothing updates while the active source is silent, so the outgoing source's fade halts
      // then too.
      if (!IsPlaying)
        return;
      if (fadeTimer < fadeTime)
      {
        fadeTimer += Time.deltaTime;
        // With fadeTime 2.5 and 1.25 s elapsed, progress is 0.5, so a fade from 0 to 1 at ambience
        // volume 0.8 sets 0.4.
        double fadeProgress = fadeTimer / fadeTime;
        FadeTrack(activeSource, targetVolume, lastTargetVolume, (float) fadeProgress);
        if (!lastSource || !lastSource.isPlaying)
          return;
        FadeTrack(lastSource, otherTargetVolume, otherLastTargetVolume, (float) fadeProgress);
      }
      else
      {
        // Once the fade is done, the active volume follows later changes to the ambience volume.
        float ambienceVolume = soundManager.AmbienceVolume;
        if ((double) activeSource.volume == (double) targetVolume * (double) ambienceVolume)
          return;
        activeSource.volume = targetVolume * ambienceVolume;
      }
    }

    private void FadeTrack(AudioSource source, float targetVolume, float lastVolume, float percentage)
    {
      float ambienceVolume = soundManager.AmbienceVolume;
      if ((double) source.volume == (double) targetVolume * (double) ambienceVolume)
        return;
      source.volume = Mathf.Lerp(lastVolume, targetVolume, percentage) * ambienceVolume;
      // Only a fade toward zero that has reached it ends playback: paused while pausing, stopped
      // otherwise.
      if ((double) targetVolume > 0.0 || (double) source.volume > (double) targetVolume * (double) ambienceVolume)
        return;
      if (isPaused)
        source.Pause();
      else
        source.Stop();
    }

    public void Pause(bool fadeOut)
    {
      if (isPaused)
        return;
      // With fadeOut, both sources fade to zero on the shared timer and FadeTrack pauses them at
      // the end; without it they pause at once.
      if (activeSource && activeSource.isPlaying)
      {
        if (fadeOut)
        {
          lastTargetVolume = targetVolume;
          targetVolume = 0.0f;
          fadeTimer = 0.0f;
        }
        else
          activeSource.Pause();
      }
      if (lastSource && lastSource.isPlaying)
      {
        if (fadeOut)
        {
          otherLastTargetVolume = otherTargetVolume;
          otherTargetVolume = 0.0f;
          fadeTimer = 0.0f;
        }
        else
          lastSource.Pause();
      }
      isPaused = true;
    }

    public void UnPause(bool fadeIn)
    {
      if (!isPaused)
        return;
      if (activeSource)
      {
        // Only the active source resumes; a fade-in restarts from silence up to full volume.
        activeSource.UnPause();
        if (fadeIn)
        {
          targetVolume = 1f;
          lastTargetVolume = 0.0f;
          fadeTimer = 0.0f;
        }
        else
          activeSource.volume = 1f * soundManager.AmbienceVolume;
      }
      isPaused = false;
    }

    public void SetPause(bool pause, bool fade)
    {
      if (pause)
      {
        Pause(fade);
      }
      else
      {
        if (pause)
          return;
        UnPause(fade);
      }
    }

    public void SetTrack(AmbientTracks track)
    {
      // Asking again for the track already playing does nothing; None fades the current track out,
      // and a track with no clip leaves everything unchanged.
      if (IsPlaying && activeTrack == track)
        return;
      if (track == AmbientTracks.None)
      {
        StopTrack(true);
      }
      else
      {
        AudioClip ambientTrack = SoundManager.GetAmbientTrack(track);
        if (!ambientTrack)
          return;
        lastTrack = activeTrack;
        activeTrack = track;
        Apply(ambientTrack);
      }
    }

    public void SetLastTrack() => SetTrack(lastTrack);

    private void Apply(AudioClip clip)
    {
      activeSource = !isToggled ? mainSource : altSource;
      lastSource = !isToggled ? altSource : mainSource;
      activeSource.clip = clip;
      activeSource.loop = true;
      lastTargetVolume = 0.0f;
      targetVolume = 1f;
      activeSource.volume = 0.0f;
      // Starts at a random point of the loop, kept just short of the clip's end.
      activeSource.time = UnityEngine.Random.Range(0.0f, clip.length - 0.01f);
      activeSource.Play();
      if (lastSource.isPlaying)
      {
        otherLastTargetVolume = lastSource.volume;
        otherTargetVolume = 0.0f;
      }
      // Flipping the toggle makes the next track use the other source.
      isToggled = !isToggled;
      fadeTimer = 0.0f;
    }

    public void StopTrack(bool fadeOut)
    {
      if (!activeSource || !activeSource.isPlaying)
        return;
      if (fadeOut)
      {
        lastTargetVolume = targetVolume;
        targetVolume = 0.0f;
        fadeTimer = 0.0f;
      }
      else
      {
        if (!activeSource)
          return;
        activeSource.Stop();
      }
    }
  }
}
