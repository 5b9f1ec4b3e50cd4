/*
 * Loads a level from a scene object, either on request through StartLevelTransition or
 * automatically when loadOnStart is set. Start decides whether an entry cinematic plays. Update
 * then starts one async load, during the cinematic when loadWhileCinematicPlays is set, and
 * otherwise once no cinematic is playing. LoadFromCinematic ends the cinematic state.
 */
using Elnevel.UI;
using UnityEngine;
using UnityEngine.Video;

namespace Elnevel.Levels {
    public class LevelLoader : MonoBehaviour {
        [SerializeField] private bool loadWhileCinematicPlays;
        [SerializeField] private string targetLevel;
        [SerializeField] private LevelTransitionController transitionController;
        [SerializeField] private LevelTransitionType transitionType;
        [SerializeField] private PlayVideo cinematicPlayer;
        public bool loadOnStart;
        public bool fade;
        public float fadeTime = 1.5f;
        private const int waitFrameCount = 2;

        private bool isPlayingCinematic;
        private bool isLoading;
        private int waitFrames;
        private AsyncOperation asyncLoad;
        private LevelManager levelManager;
        private FadeImage fadeController;
        private MirrorTransitionController mirrorController;
        public bool IsPlayingCinematic => isPlayingCinematic;

        private void Awake() {
            levelManager = GameManager.LevelManager;
            fadeController = GameManager.UIManager.FadeFX;
            mirrorController = GameManager.UIManager.MirrorFX;
        }
        private void Start() {
            if (loadOnStart) {
                // Attempt to play the in-transit cinematic.
                if (cinematicPlayer) {
                    var nextLevel = levelManager.TargetLevelName;
                    if (nextLevel != null) {
                        // A cinematic is queued only on the level's first load and only when one
                        // exists for it; otherwise Update does a plain load.
                        if (levelManager.IsFirstLevelLoad(nextLevel) && levelManager.TryGetLevelCinematic(nextLevel, out VideoClip clip)) {
                            cinematicPlayer.SetVideo(clip);
                            isPlayingCinematic = true;
                        }
                    }
                }
            }
        }
        private void Update() {
            // The first waitFrameCount (2) Update calls return early, so no load starts before the
            // third frame.
            if (waitFrames < waitFrameCount) {
                waitFrames++;
                return;
            }
            if (loadWhileCinematicPlays && isPlayingCinematic) {
                if (!isLoading && levelManager.IsLevelLoaded) {
                    // isLoading is set first so this loader starts at most one async load; because
                    // it stays true, the branch below won't load again after LoadFromCinematic
                    // clears the flag.
                    isLoading = true;
                    levelManager.AsyncLoadLevel(levelManager.TargetLevelName, this);
                }
            }
            if (!isPlayingCinematic) {
                if (loadOnStart && !isLoading && levelManager.IsLoadingLevel) {
                    isLoading = true;
                    levelManager.AsyncLoadLevel(levelManager.TargetLevelName);
                }
            }
        }
        public void StartLevelTransition() {
            // FadeToBlack or FadeOut runs with zero duration, then FadeFromBlack or FadeIn runs
            // over fadeTime with LoadTargetLevel as its callback; with fade on, any other
            // transition type neither animates nor loads.
            if (fade) {
                GameStartBehaviour.NextTransition = transitionType;
                switch (transitionType) {
                    case LevelTransitionType.Fade:
                        fadeController.FadeToBlack(0f);
                        fadeController.FadeFromBlack(fadeTime, LoadTargetLevel);
                        break;
                    case LevelTransitionType.Mirror:
                        mirrorController.FadeOut(0f, null);
                        mirrorController.FadeIn(fadeTime, LoadTargetLevel);
                        break;
                    default:
                        break;
                }
            } else {
                LoadTargetLevel();
            }
        }
        public void LoadTargetLevel() {
            levelManager.LoadLevel(targetLevel);
        }
        public void LoadTitleLevel() {
            levelManager.LoadTitleLevel();
        }
        public void LoadFromCinematic(bool interrupted) {
            if (interrupted) {
                // The video is stopped only when interrupted; either way the cinematic flag clears
                // so Update can continue.
                cinematicPlayer.StopVideo(true);
            }
            isPlayingCinematic = false;
        }
    }
}
