/*
 * Starts and stops a group of FXObject parts together with an optional SoundSource. Awake falls
 * back to a SoundSource on the same object when none is assigned. Start runs after Awake and can
 * play the group straight away. Each Play overload starts every part first and then the sound; the
 * overloads differ only in what is passed to the sound.
 */
using Elnevel.Sound;
using UnityEngine;

namespace Elnevel.FX
{
    public class FXSystem : MonoBehaviour
    {
        public bool playOnStart;
        public float delay;
        public FXObject[] fxObjects;
        public SoundSource soundSource;

        public bool IsPlaying => false;

        private void Awake()
        {
            if (soundSource == null)
            {
                soundSource = GetComponent<SoundSource>();
            }
        }

        void Start()
        {
            if (playOnStart)
                Play();
        }

        public void Play()
        {
            if (fxObjects.Length != 0)
            {
                for (int i = 0; i < fxObjects.Length; i++)
                {
                    fxObjects[i].Play();
                }
            }

            // Unity's object bool check is false for both unassigned and destroyed sources, so in
            // either case the sound is simply skipped.
            if (soundSource)
            {
                soundSource.Play();
            }
        }

        /// <summary>
        /// The instigator is passed only to the sound; the FX parts receive no argument.
        /// </summary>
        public void Play(GameObject instigator)
        {
            foreach (FXObject fxObject in fxObjects)
            {
                fxObject.Play();
            }

            if (soundSource)
            {
                soundSource.Play(instigator);
            }
        }

        public void Play(SoundParams soundParams)
        {
            foreach (FXObject fxObject in fxObjects)
            {
                fxObject.Play();
            }

            if (soundSource)
            {
                soundSource.Play(soundParams);
            }
        }

        /// <summary>
        /// Stops every part and then the sound, in the same order as Play.
        /// </summary>
        public void Stop()
        {
            if (fxObjects.Length != 0)
            {
                for (int i = 0; i < fxObjects.Length; i++)
                {
                    fxObjects[i].Stop();
                }
            }

            if (soundSource)
            {
                soundSource.Stop();
            }
        }
    }
}
