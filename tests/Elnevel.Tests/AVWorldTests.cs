using Elnevel.Host;
using Elnevel.Players;
using Elnevel.Rendering;
using Elnevel.Shaders;
using Elnevel.Sound;
using Elnevel.World.Rooms;
using Elnevel.World.Weather;
using UnityEngine;
using Xunit;
using static Elnevel.Host.Build;

namespace Elnevel.Tests
{
    /// <summary>Rooms, the weather and music they carry, pooling and the render settings, in the running level.</summary>
    public class AVWorldTests
    {
        /// <summary>Places the player as a teleport or load does, then refreshes its rooms the way those paths do.</summary>
        private static PlayerEntity Place(Vector3 at)
        {
            PlayerEntity player = GameManager.Player;
            player.Mobility.Teleport(at);
            player.Model.UpdateSoundRoom();
            Game.Frames(2);
            return player;
        }

        [Fact]
        public void EnteringARoomAppliesItsRainAndMusic()
        {
            AVLevel.Start();
            WeatherManager weather = GameManager.WeatherManager;
            MusicManager music = GameManager.MusicManager;
            try
            {
                PlayerEntity player = Place(Scenes.StartPoint);
                Assert.True(player.Model.RoomListener.ActiveRoom.isGlobal);

                Place(AVLevel.RoomCentre);
                Assert.Same(AVLevel.Room, player.Model.RoomListener.ActiveRoom);
                Assert.Equal(RainTypes.Light, weather.RainType);
                Assert.True(weather.WeatherState.HasFlag(WeatherState.Rain));
                var rain = (WeatherParticleSystem)Get(weather, "activeRainEffect");
                Assert.True(rain.IsPlaying);
                Assert.True(rain.gameObject.activeInHierarchy);

                Assert.True(music.IsPlaying);
                Assert.Equal(AVLevel.TrackId, music.TrackId);
                Game.Frames(30);
                var main = (SoundSource)Get(music, "mainSource");
                Assert.True(main.AudioSource.isPlaying);
                Assert.Same(AVLevel.Track.Clips[0], main.AudioSource.clip);
            }
            finally
            {
                music.StopTrack(true);
            }
        }

        [Fact]
        public void DryRoomWeatherStopsTheRain()
        {
            AVLevel.Start();
            WeatherManager weather = GameManager.WeatherManager;
            Place(AVLevel.RoomCentre);
            var rain = (WeatherParticleSystem)Get(weather, "activeRainEffect");
            Assert.True(rain.IsPlaying);

            weather.StartWeatherTransition(Asset<WeatherConfig>("AV Dry"));
            Assert.Equal(RainTypes.None, weather.RainType);
            Assert.False(weather.WeatherState.HasFlag(WeatherState.Rain));
            Assert.Equal(WeatherLocation.None, weather.RainLocation);
            // the drops in the air finish falling, then the effect stops
            Game.Frames(400);
            Assert.False(rain.IsPlaying);
            GameManager.MusicManager.StopTrack(true);
        }

        [Fact]
        public void NextMusicTrackCrossfadesOverTheFirst()
        {
            AVLevel.Start();
            MusicManager music = GameManager.MusicManager;
            var main = (SoundSource)Get(music, "mainSource");
            var other = (SoundSource)Get(music, "alternateSource");
            try
            {
                music.PlayTrack(AVLevel.TrackId, 0.5f);
                Game.Frames(40);
                music.PlayTrack(AVLevel.OtherTrackId, 0.5f);
                Assert.Equal(AVLevel.OtherTrackId, music.TrackId);
                Game.Frames(2);
                Assert.True(other.AudioSource.isPlaying);
                Assert.Same(AVLevel.OtherTrack.Clips[0], other.AudioSource.clip);

                Game.Frames(60);
                Assert.False(main.IsPlaying);
                Assert.True(other.IsPlaying);
                Assert.Equal(1f, other.VolumeModifier, 3);
            }
            finally
            {
                music.StopTrack(true);
            }
        }

        [Fact]
        public void ReturnedDecalIsRentedAgainFromItsPool()
        {
            AVLevel.Start();
            var holder = Go("AV Prefabs");
            holder.SetActive(false);
            GameObject prefab = Go("AV Decal", holder.transform);
            Add<DecalRenderer>(prefab);

            GameObject first = GameObjectGenerator.Create(prefab, Vector3.one, Quaternion.identity, null, true);
            Assert.True(first.activeSelf);
            first.GetComponent<DecalRenderer>().Return();
            Assert.False(first.activeSelf);

            GameObject second = GameObjectGenerator.Create(prefab, Vector3.up, Quaternion.identity, null, true);
            Assert.Same(first, second);
            Assert.True(second.activeSelf);
            Assert.Equal(Vector3.up, second.transform.position);

            // a decal returns at most once, so a second Return leaves the rented object alone
            GameObject third = GameObjectGenerator.Create(prefab, Vector3.zero, Quaternion.identity, null, true);
            Assert.NotSame(second, third);
        }

        [Fact]
        public void RenderConsoleCommandsChangeTheRenderSettings()
        {
            AVLevel.Start();
            SettingsManager settings = GameManager.SettingsManager;
            bool bloomBefore = settings.Bloom;
            try
            {
                Assert.Contains(AVLevel.Console("Bloom 1"), l => l.Contains("'True'"));
                Assert.True(settings.Bloom);
                AVLevel.Console("Bloom -1");
                Assert.False(settings.Bloom);
                Assert.Contains(AVLevel.Console("Bloom on"), l => l.Contains("not a recognizable value"));
                Assert.False(settings.Bloom);

                AVLevel.Console("FULLBRIGHT 1");
                Assert.True(GameManager.RenderManager.IsFullbright);
                AVLevel.Console("FULLBRIGHT false");
                Assert.False(GameManager.RenderManager.IsFullbright);
                Assert.Contains(AVLevel.Console("FULLBRIGHT maybe"), l => l.Contains("not a recognizable value"));
                Assert.False(GameManager.RenderManager.IsFullbright);
            }
            finally
            {
                AVLevel.Console("Bloom " + (bloomBefore ? 1 : 0));
                GameManager.RenderManager.SetFullbrightMode(false);
            }
        }
    }
}
