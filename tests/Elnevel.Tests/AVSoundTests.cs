using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Elnevel.Host;
using Elnevel.Sound;
using Elnevel.RuntimeConsole;
using Elnevel.Utility;
using Elnevel.Physics;
using Elnevel.World.Rooms;
using Elnevel.World.Weather;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using static Elnevel.Host.Build;

namespace Elnevel.Tests
{
    /// <summary>
    /// What the audio-visual tests add to the level, as a level designer places it in the scene file:
    /// a room east of the start with a music track and rain, joined to the global room by a doorway
    /// portal holding a sound blocker. Built when the level scene loads, before its scene setup
    /// builds the room graph.
    /// </summary>
    internal static class AVLevel
    {
        public static readonly Vector3 RoomCentre = new Vector3(30f, 0f, 6f);
        public static readonly Vector3 DoorPoint = new Vector3(24.5f, 1f, 6f);
        public const string TrackId = "av_music";
        public const string OtherTrackId = "av_music_2";

        public static Room Room;
        public static RoomConfig RoomConfig;
        public static RoomPortal Portal;
        public static SoundBlocker Blocker;
        public static WeatherConfig RainyWeather;
        public static SoundAsset Track, OtherTrack;

        /// <summary>Starts the level with the room in it.</summary>
        public static void Start()
        {
            Game.Boot();
            SceneManager.sceneLoaded += Build;
            try { Game.StartLevel(); }
            finally { SceneManager.sceneLoaded -= Build; }
            CloseConsole();
        }

        /// <summary>Closes the console (which pauses the game while open), as the player would.</summary>
        public static void CloseConsole()
        {
            if (ConsoleController.Instance.IsOpen) Game.Console("!press BackQuote", 3);
        }

        /// <summary>Types a console line and closes the console again; returns what the game logged.</summary>
        public static List<string> Console(string line)
        {
            var log = Game.Console(line);
            CloseConsole();
            return log;
        }

        private static void Build(Scene scene, LoadSceneMode mode)
        {
            if (scene.name != Scenes.Play) return;
            Track ??= Sound("AV Track", 4f, (n: "assetId", v: (object)TrackId));
            OtherTrack ??= Sound("AV Other Track", 4f, (n: "assetId", v: (object)OtherTrackId));
            AddTracks(Track, OtherTrack);
            RainyWeather ??= Weather();
            RoomConfig = Asset<RoomConfig>("AV Room", ("weather", RainyWeather), ("playMusic", true), ("musicTrackId", TrackId), ("indoors", true));

            GameObject roomGo = Go("AV Room", null, RoomCentre);
            Room = Add<Room>(roomGo, ("config", RoomConfig), ("roomId", "av_room"), ("roomLayer", RoomLayers.Indoors));
            var cell = Go("Cell", roomGo.transform).AddComponent<BoxCollider>();
            cell.isTrigger = true;
            cell.center = new Vector3(0f, 2f, 0f);
            cell.size = new Vector3(10f, 4f, 10f);

            GameObject doorGo = Go("AV Door", null, DoorPoint);
            Blocker = Add<SoundBlocker>(doorGo);
            Portal = Add<RoomPortal>(doorGo, ("room1", Room), ("soundBlocker", Blocker));
        }

        /// <summary>The music library holds the track, as the asset file would list it.</summary>
        private static void AddTracks(params SoundAsset[] tracks)
        {
            var library = (SoundLibrary)Get(GameManager.MusicManager, "musicLibrary");
            Set(library, "assets", tracks);
            var loaded = (Dictionary<string, SoundAsset>)typeof(MusicManager)
                .GetField("musicTracks", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
            foreach (SoundAsset track in tracks) loaded[track.AssetId] = track;
        }

        private static WeatherConfig Weather()
        {
            var w = Asset<WeatherConfig>("AV Rain");
            w.rain.enabled = true;
            w.rain.type = RainTypes.Light;
            return w;
        }

        /// <summary>A sound asset with one clip of the given length.</summary>
        public static SoundAsset Sound(string name, float seconds, params (string n, object v)[] fields)
        {
            var clip = AudioClip.Create(name, (int)(44100 * seconds), 1, 44100, false);
            var asset = Asset<SoundAsset>(name, ("clips", new[] { clip }));
            foreach (var (n, v) in fields) Set(asset, n, v);
            return asset;
        }

        /// <summary>A sound source in the level, as a prefab places one: an AudioSource and its SoundSource.</summary>
        public static SoundSource Source(string name, Vector3 position, bool propagate)
        {
            GameObject go = Go(name, null, position);
            var audio = go.AddComponent<AudioSource>();
            audio.playOnAwake = false;
            audio.minDistance = 1f;
            audio.maxDistance = 20f;
            var source = Add<SoundSource>(go, ("audioSource", audio));
            ((SoundSource.PropagationSettings)Get(source, "propagation")).enabled = propagate;
            return source;
        }
    }


    /// <summary>Ears for the player: the SoundListener its prefab carries, owned by the player, at its camera.</summary>
    internal static class AVEars
    {
        public static SoundListener On(Elnevel.Players.PlayerEntity player)
        {
            GameObject go = Go("Ears", player.mainCamera.transform);
            go.SetActive(false);   // the owner is serialized, so it is there when Awake registers the listener
            var ears = Add<SoundListener>(go, ("owner", player.gameObject));
            go.SetActive(true);
            return ears;
        }
    }

    public class AVSoundTests
    {
        private static SoundSource Placed(string name, Vector3 at, bool propagate, float maxRange = 20f)
        {
            var source = AVLevel.Source(name, at, propagate);
            source.AudioSource.maxDistance = maxRange;
            Game.Frames(2);
            return source;
        }

        [Fact]
        public void PlayedSoundDrivesAPlayingAudioSourceUntilItsClipEnds()
        {
            AVLevel.Start();
            SoundAsset bang = AVLevel.Sound("AV Bang", 0.5f, ("volume", 0.5f));
            SoundSource source = Placed("AV Bang Source", Scenes.StartPoint + Vector3.right * 3f, propagate: false);

            source.Play(bang);
            Game.Frames(1);
            Assert.True(source.AudioSource.isPlaying);
            Assert.Same(bang.Clips[0], source.AudioSource.clip);
            Assert.Equal(0.5f, source.AudioSource.volume, 3);

            Game.Frames(60);
            Assert.False(source.AudioSource.isPlaying);
            Assert.False(source.IsPlaying);
        }

        [Fact]
        public void LowerPrioritySoundDoesNotCutInOnAPlayingOne()
        {
            AVLevel.Start();
            // a lower number is the higher priority, as with Unity's audio priority
            SoundAsset alarm = AVLevel.Sound("AV Alarm", 2f, ("priority", 1));
            SoundAsset step = AVLevel.Sound("AV Step", 2f, ("priority", 5));
            SoundAsset shout = AVLevel.Sound("AV Shout", 2f, ("priority", 0));
            SoundSource source = Placed("AV Alarm Source", Scenes.StartPoint, propagate: false);

            source.Play(alarm);
            source.Play(step);
            Game.Frames(1);
            Assert.Same(alarm.Clips[0], source.AudioSource.clip);

            source.Play(shout);
            Assert.Same(shout.Clips[0], source.AudioSource.clip);
        }

        [Fact]
        public void PropagatedSoundReachesThePlayerQuieterWithDistance()
        {
            AVLevel.Start();
            SoundListener ears = AVEars.On(GameManager.Player);
            SoundAsset bang = AVLevel.Sound("AV Bang", 1f);
            Vector3 head = GameManager.Player.mainCamera.transform.position;

            SoundSource near = Placed("AV Near", head + Vector3.forward * 3f, propagate: true);
            near.Play(bang);
            float nearVolume = ears.ActiveSound.volume;
            Assert.Same(near, ears.ActiveSound.source);
            Assert.Equal(3f, ears.ActiveSound.distance, 2);

            SoundSource far = Placed("AV Far", head + Vector3.forward * 12f, propagate: true);
            far.Play(bang);
            Assert.Same(far, ears.ActiveSound.source);
            Assert.InRange(ears.ActiveSound.volume, 0.01f, nearVolume - 0.3f);
            Assert.Equal(ears.ActiveSound.volume, far.TargetPropagateVolume, 4);

            // beyond the source's range the player hears nothing and the source stays silent
            SoundSource tooFar = Placed("AV Too Far", head + Vector3.forward * 25f, propagate: true);
            tooFar.Play(bang);
            Assert.Equal(0f, tooFar.TargetPropagateVolume);
            Assert.Equal(0f, tooFar.AudioSource.volume);
            UnityEngine.Object.Destroy(ears.gameObject);
        }

        [Fact]
        public void ClosedSoundBlockerInTheDoorwayStopsARoomSoundReachingThePlayer()
        {
            AVLevel.Start();
            SoundListener ears = AVEars.On(GameManager.Player);
            SoundAsset bang = AVLevel.Sound("AV Bang", 1f);
            SoundSource inRoom = Placed("AV Room Source", AVLevel.RoomCentre + new Vector3(-3f, 1f, 0f), propagate: true, maxRange: 60f);
            Assert.Same(AVLevel.Room, inRoom.GetSoundRoom());

            AVLevel.Blocker.SetOpenState(false);
            inRoom.Play(bang);
            Assert.Equal(0f, inRoom.TargetPropagateVolume);
            inRoom.Stop(true);

            AVLevel.Blocker.SetOpenState(true);
            inRoom.Play(bang);
            Assert.True(inRoom.TargetPropagateVolume > 0f);
            // heard through the doorway: the path runs source, portal, listener
            Assert.Equal(AVLevel.DoorPoint, ears.ActiveSound.AnchorPoint);
            UnityEngine.Object.Destroy(ears.gameObject);
        }

        [Fact]
        public void CaptionedLineIsShownOnlyWhenTheSubtitleSettingAllowsIt()
        {
            AVLevel.Start();
            SoundAsset line = AVLevel.Sound("AV Guard Line", 1.5f, ("captioned", true), ("captionId", "guard_alert"),
                ("captionType", Elnevel.Languages.CaptionMode.Dialogue));
            SoundSource source = Placed("AV Voice", Scenes.StartPoint + Vector3.right * 2f, propagate: false);
            SettingsManager settings = GameManager.SettingsManager;
            int before = settings.GetSubtitleMode();
            try
            {
                settings.SetSubtitleMode((int)Elnevel.Languages.CaptionMode.None);
                settings.ApplySubtitleMode();
                source.Play(line);
                Assert.DoesNotContain(Channels(), c => c.IsPlaying);
                source.Stop(true);

                settings.SetSubtitleMode((int)Elnevel.Languages.CaptionMode.Dialogue);
                settings.ApplySubtitleMode();
                source.Play(line);
                var shown = Assert.Single(Channels(), c => c.IsPlaying);
                var text = (Elnevel.UI.TextBehaviour)Get(shown, "text");
                Assert.Contains("Who goes there?", text.GetString());
            }
            finally
            {
                settings.SetSubtitleMode(before);
                settings.ApplySubtitleMode();
                GameManager.CaptionManager.ClearChannels();
            }
        }

        private static Elnevel.Languages.CaptionChannel[] Channels() =>
            GameManager.UIManager.GetWindow<Elnevel.Languages.CaptionWindow>(Elnevel.UI.UIWindowTypes.Caption)
                .GetComponentsInChildren<Elnevel.Languages.CaptionChannel>(true);
    }
}
