using Elnevel.Host;
using Elnevel.Players;
using Elnevel.Shaders;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Elnevel.Tests
{
    /// <summary>Post-process and detect life on the player's camera, the countess mirror and the video screen of the level.</summary>
    public class AVWorldTests
    {
        [Fact]
        public void DetectLifeAndBloomSwitchTheMainCamerasPasses()
        {
            PlayerEntity player = AVRig.Start();
            var desaturate = player.mainCamera.GetComponent<DetectLifePostProcessDesaturateLayer>();
            var bloom = player.mainCamera.GetComponent<BloomRenderer>();
            bool bloomBefore = GameManager.SettingsManager.Bloom;
            try
            {
                Assert.False(desaturate.enabled);
                Assert.Contains(AVRig.Command("DETECTLIFE"), l => l.Contains("set to True"));
                Assert.True(desaturate.enabled);
                Assert.Contains(AVRig.Command("DETECTLIFE"), l => l.Contains("set to False"));
                Game.Frames(150);   // the sense fades out over 2 s, then its pass is off
                Assert.False(desaturate.enabled);

                AVRig.Command("Bloom 1");
                Assert.True(bloom.enabled);
                AVRig.Command("Bloom 0");
                Assert.False(bloom.enabled);
                Assert.Contains(AVRig.Command("Bloom on"), l => l.Contains("not a recognizable value"));
                Assert.False(bloom.enabled);
            }
            finally
            {
                AVRig.Command("Bloom " + (bloomBefore ? 1 : 0));
            }
        }

        [Fact]
        public void WalkingIntoTheVideoScreensTriggerPlaysItToItsEnd()
        {
            AVRig.Start();
            PlayVideo screen = Object.FindObjectOfType<PlayVideo>();
            AVRig.ToLampRow();
            Assert.False(screen.videoPlayer.isPlaying);
            AVRig.Walk("S", p => p.x <= 1.2f);
            Assert.True(screen.videoPlayer.isPlaying);
            Game.Frames(200);   // a 3 s clip
            Assert.False(screen.videoPlayer.isPlaying);
            Assert.Contains(Game.Console("GET global video_completed"), l => l.Contains("'1'"));
            AVRig.CloseConsole();
        }

        [Fact]
        public void WalkingIntoTheMirrorRunsItsTransitionBackToTheMirror()
        {
            AVRig.Start();
            AVRig.ToLampRow();
            AVRig.Walk("S", p => p.x <= -1.6f);
            Assert.True(GameManager.UIManager.MirrorFX.IsInTransition);
            for (int i = 0; i < 60 && SceneManager.GetActiveScene().name == Scenes.Play; i++) Game.Frames(5);
            for (int i = 0; i < 100 && SceneManager.GetActiveScene().name != Scenes.Play; i++) Game.Frames(5);
            Game.Frames(150);
            Assert.InRange(GameManager.Player.transform.position.x - Scenes.MirrorPoint.x, 3.5f, 4.5f);   // at the marker before the mirror
            Assert.Contains(Game.Console("GET global has_fast_traveled"), l => l.Contains("has value"));
            AVRig.CloseConsole();
        }
    }
}
