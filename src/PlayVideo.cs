using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;
using UnityEngine.Events;

namespace Elnevel
{
	/// <summary>
	/// Play a video on a surface/image
	/// </summary>
	public class PlayVideo : MonoBehaviour
	{
		public bool playOnStart = true;
		public RawImage rawImage;
		public VideoPlayer videoPlayer;
		public AudioSource audioSource;
		public UnityEvent OnCompleted;

		private bool isPlaying = false;
		private bool isPaused = false;

		private float startVolume = 1f;

		private void Start ()
		{
			// Cached before any play so volume scaling always uses the clip's authored volume, not
			// an already scaled one.
			startVolume = audioSource.volume;
			videoPlayer.loopPointReached += OnComplete;

			if (playOnStart)
			{
				Play();
			}
		}

		private void Update ()
		{
			// Follows the global pause every frame while playing; SetPaused ignores repeated calls
			// with the same value.
			if (isPlaying)
				SetPaused(GameManager.IsPaused);
		}

		/// <summary>
		/// Play the video
		/// </summary>
		public void Play ()
		{
			// Repeated calls are ignored until the clip finishes; SetVideo restarts playback so a
			// new clip is prepared and played.
			if (isPlaying)
			{
				return;
			}

			StartCoroutine(UpdateVideo());
			isPlaying = true;
		}

		/// <summary>
		/// Set video and play on a surface
		/// </summary>
		public void SetVideo (VideoClip clip)
		{
			if (rawImage)
				rawImage.gameObject.SetActive(true);
			videoPlayer.gameObject.SetActive(true);
			videoPlayer.clip = clip;
			StopAllCoroutines();
			isPlaying = false;
			Play();
		}

		public void SetPaused(bool paused)
		{
			if (isPaused != paused)
			{
				if (paused)
				{
					videoPlayer.Pause();
					audioSource.Pause();
				}
				else
				{
					videoPlayer.Play();
					audioSource.UnPause();
				}

				isPaused = paused;
			}
		}

		public void StopVideo(bool disable)
		{
			videoPlayer.Stop();
			audioSource.Stop();
			isPlaying = false;
			videoPlayer.gameObject.SetActive(!disable);
			rawImage.gameObject.SetActive(!disable);
		}

		private IEnumerator UpdateVideo()
		{
			videoPlayer.Prepare();

			WaitForEndOfFrame frameEnd = new WaitForEndOfFrame();

			// Texture and playback need a prepared player; this polls once per frame until it is
			// ready.
			while (!videoPlayer.isPrepared)
			{
				yield return frameEnd;
			}

			rawImage.texture = videoPlayer.texture;
			rawImage.color = Color.white;

			videoPlayer.Play();

			// Master volume is applied once when playback starts, so settings changed during
			// playback are not picked up.
			audioSource.volume = startVolume * GameManager.SettingsManager.MasterVolume;
		}

		private void OnComplete(VideoPlayer vp)
		{
			if (rawImage)
				rawImage.gameObject.SetActive(false);
			OnCompleted?.Invoke();
			// Cleared after OnCompleted runs, so Play called from the event still sees isPlaying
			// as true and does nothing.
			isPlaying = false;
		}

		private void OnDestroy()
		{
			// Unsubscribes so the player does not call back into a destroyed component.
			videoPlayer.loopPointReached -= OnComplete;
		}
	}
}
