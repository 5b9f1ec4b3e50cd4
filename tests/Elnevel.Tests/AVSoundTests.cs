using System;
using System.Collections.Generic;
using System.Linq;
using Elnevel.Host;
using Elnevel.Players;
using Elnevel.RuntimeConsole;
using Elnevel.Sound;
using Elnevel.World.Rooms;
using Elnevel.World.Weather;
using UnityEngine;
using Xunit;
using static Elnevel.Host.Build;

namespace Elnevel.Tests
{
    /// <summary>
    /// The level's sound and light rows as a player reaches them: the level started as the host
    /// does, the console closed so the game runs, and the player walked with held keys.
    /// </summary>
    internal static class AVRig
    {
        public static PlayerEntity Player => GameManager.Player;

        public static PlayerEntity Start()
        {
            Game.Boot();
            Game.StartLevel();
            CloseConsole();
            return Player;
        }

        /// <summary>Closes the console (which pauses the game while open), as the player would.</summary>
        public static void CloseConsole()
        {
            if (ConsoleController.Instance.IsOpen) Game.Console("!press BackQuote", 3);
        }

        /// <summary>Types a console line and closes the console again; returns what the game logged.</summary>
        public static List<string> Command(string line)
        {
            var log = Game.Console(line);
            CloseConsole();
            return log;
        }

        /// <summary>Holds a key, a few frames at a time, until the player stands where asked.</summary>
        public static void Walk(string key, Func<Vector3, bool> until)
        {
            for (int i = 0; i < 300 && Player && !until(Player.transform.position); i++) Game.Console($"!hold {key} 2", 0);
            Game.Frames(20);
        }

        /// <summary>Strafes right (D) from the start to the lamp row, z = -3.5.</summary>
        public static void ToLampRow() => Walk("D", p => p.z <= -2.9f);

        public static Room ActiveRoom => Player.Model.RoomListener.ActiveRoom;

        /// <summary>The clips heard, from the host's `!look` lines "[sound] SOURCE: CLIP volume V".</summary>
        public static string[] Playing() => Game.Look().Where(l => l.StartsWith("[sound] ") && l.Contains(": ") && !l.EndsWith(" volume 0"))
            .Select(l => l.Substring(l.IndexOf(": ") + 2, l.LastIndexOf(" volume ") - l.IndexOf(": ") - 2)).ToArray();

        /// <summary>A `!look` screen line for a HUD element: "[screen] hud NAME shown|hidden [VALUE]".</summary>
        public static string Hud(string element) => Game.Look().FirstOrDefault(l => l.StartsWith($"[screen] hud {element} "));

        /// <summary>The visibility meter's level, as `!look` shows it.</summary>
        public static float Meter() => float.Parse(Hud("Visibility").Split(' ').Last(), System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>Music, ambience, rooms and weather in the level's cellar and yard.</summary>
    public class AVSoundTests
    {
        [Fact]
        public void WalkingIntoTheCellarPlaysItsMusicAndSoundscape()
        {
            AVRig.Start();
            Assert.DoesNotContain("Cellar Theme", AVRig.Playing());
            // the yard's wind comes from the sound manager's ambient tracks
            Assert.Same(SoundManager.GetAmbientTrack(AmbientTracks.Wind), UnityEngine.Object.FindObjectOfType<AmbientTrackPlayer>().mainSource.clip);
            Assert.Contains("Wind", AVRig.Playing());

            AVRig.Walk("D", p => p.z <= -7.5f);
            Game.Frames(150);
            Assert.Equal(Assets.CellarTrackId, GameManager.MusicManager.TrackId);
            Assert.Contains("Cellar Theme", AVRig.Playing());
            Assert.Contains("Cellar Drips", AVRig.Playing());
            GameManager.MusicManager.StopTrack(true);
        }

        [Fact]
        public void TheCellarsDripsPlayBetweenItsAmbience()
        {
            AVRig.Start();
            AVRig.Walk("D", p => p.z <= -7.5f);
            // a drip every 4 to 6 seconds, half a second long
            for (int i = 0; i < 100 && !AVRig.Playing().Contains("Drip"); i++) Game.Frames(5);
            Assert.Contains("Drip", AVRig.Playing());
            GameManager.MusicManager.StopTrack(true);
        }

        [Fact]
        public void RoomsFollowThePlayerThroughTheirPortals()
        {
            AVRig.Start();
            // the yard's gate window is culled from the global room beyond 4 m, drawn from the cellar
            var gate = GameObject.Find("Yard Gate Window").GetComponent<OcclusionPortal>();
            Assert.True(AVRig.ActiveRoom.isGlobal);
            AVRig.Walk("D", p => p.z <= -5f);
            Assert.True(AVRig.ActiveRoom.isGlobal);
            Assert.False(gate.open);
            AVRig.Walk("D", p => p.z <= -7.5f);
            Game.Frames(60);
            Assert.True(gate.open);
            Assert.Equal("cellar", AVRig.ActiveRoom.RoomId);
            Assert.Equal(RoomLayerFlags.Indoors, AVRig.Player.Model.RoomListener.GetRoomLayerFlags());
            Room cellar = AVRig.ActiveRoom;
            Assert.Equal(2, cellar.PortalCount);
            Assert.Contains(Enumerable.Range(0, 2), i => cellar.GetPortal(i).GetOppositeRoom(cellar).isGlobal);

            AVRig.Walk("D", p => p.z <= -13.5f);
            Assert.Equal("yard", AVRig.ActiveRoom.RoomId);
            Assert.Same(cellar, AVRig.ActiveRoom.GetPortal(0).GetOppositeRoom(AVRig.ActiveRoom));
            AVRig.Walk("A", p => p.z >= -4f);
            Assert.True(AVRig.ActiveRoom.isGlobal);
            GameManager.MusicManager.StopTrack(true);
        }

        [Fact]
        public void TheCellarRainsAndThundersTheYardSnowsAndTheGlobalRoomIsDry()
        {
            AVRig.Start();
            WeatherManager weather = GameManager.WeatherManager;
            AVRig.Walk("D", p => p.z <= -7.5f);
            Assert.Equal(RainTypes.Light, weather.RainType);
            var rain = (WeatherParticleSystem)Get(weather, "activeRainEffect");
            Assert.True(rain.IsPlaying);
            Assert.Contains("Rain", AVRig.Playing());
            // the first near clap comes 4 to 6 seconds in, heard up to 3 seconds later
            for (int i = 0; i < 120 && !AVRig.Playing().Contains("Thunder Near"); i++) Game.Frames(5);
            Assert.Contains("Thunder Near", AVRig.Playing());
            // the cellar's own fog is off, and stays off when the switch comes back on
            AVRig.Command("FOG 0");
            Assert.Contains(AVRig.Command("FOG 1"), l => l.Contains("'True'"));
            Assert.False(RenderSettings.fog);
            // a bare FOG sets the switch as it stands, not as the cellar's fog is
            Assert.Contains(AVRig.Command("FOG"), l => l.Contains("'True'"));

            AVRig.Walk("D", p => p.z <= -13.5f);
            Assert.Equal(SnowTypes.Light, weather.SnowType);
            Assert.Equal(RainTypes.None, weather.RainType);
            Assert.True(((WeatherParticleSystem)Get(weather, "activeSnowEffect")).IsPlaying);
            Game.Frames(150);
            Assert.Contains("Snow Wind", AVRig.Playing());

            AVRig.Walk("A", p => p.z >= -4f);
            Assert.Equal(SnowTypes.None, weather.SnowType);
            Assert.Contains(AVRig.Command("FOG 1"), l => l.Contains("'True'"));
            Assert.Contains(AVRig.Command("FOG 0"), l => l.Contains("'False'"));
            GameManager.MusicManager.StopTrack(true);
        }

        [Fact]
        public void ADryRoomUnderAGlobalRainInASceneWithoutAPlayerHearsTheRainFromOutside()
        {
            AVRig.Start();
            RoomManager.GlobalRoom.Config.TryGetWeatherConfiguration(GameManager.DifficultySettings.WeatherIndex, out WeatherConfig global);
            try
            {
                global.rain.enabled = true;
                global.rain.type = RainTypes.Light;
                Core.Title();
                Assert.False(GameManager.HasPlayer);
                // the title scene's own logic sets a dry room's weather
                Add<WeatherController>(Go("AV Weather"), ("targetConfig", Asset<WeatherConfig>("AV Dry Room"))).ApplyPreset();
                Assert.Equal(RainTypes.Light, GameManager.WeatherManager.RainType);
                Assert.Equal(WeatherLocation.OutOfRoom, GameManager.WeatherManager.RainLocation);
            }
            finally
            {
                global.rain.enabled = false;
                AVRig.Start();
            }
        }

        [Fact]
        public void ResettingTheFogRestoresTheScenesOwnFog()
        {
            (bool on, FogMode mode, Color color) before = (RenderSettings.fog, RenderSettings.fogMode, RenderSettings.fogColor);
            try
            {
                // the scene's own fog: off, linear and grey
                (RenderSettings.fog, RenderSettings.fogMode, RenderSettings.fogColor) = (false, FogMode.Linear, Color.gray);
                AVRig.Start();
                GameManager.WeatherManager.ResetFog();
                Assert.Equal((false, FogMode.Linear, Color.gray), (RenderSettings.fog, RenderSettings.fogMode, RenderSettings.fogColor));
            }
            finally
            {
                (RenderSettings.fog, RenderSettings.fogMode, RenderSettings.fogColor) = before;
            }
        }

        [Fact]
        public void TheRainsSoundStopsPastTheYardWhileItsDropsStillFall()
        {
            AVRig.Start();
            AVRig.Walk("D", p => p.z <= -7.5f);
            Assert.Contains("Rain", AVRig.Playing());
            // through the snowy yard and out past its far side before the cellar's drops are down
            AVRig.Walk("D", p => p.z <= -19f);
            Assert.True(AVRig.ActiveRoom.isGlobal);
            Game.Frames(300);
            Assert.DoesNotContain("Rain", AVRig.Playing());
            AVRig.Walk("A", p => p.z >= -4f);
            GameManager.MusicManager.StopTrack(true);
        }

        [Fact]
        public void TheYardsWindStoppedWithAFadeFadesOutInsteadOfCuttingOff()
        {
            AVRig.Start();
            var wind = UnityEngine.Object.FindObjectOfType<AmbientTrackPlayer>();
            Game.Frames(180);   // its 2.5 s fade in is over
            Assert.Contains("Wind", AVRig.Playing());

            wind.StopTrack(true);
            Game.Frames(30);
            Assert.Contains("Wind", AVRig.Playing());
            Game.Frames(180);
            Assert.DoesNotContain("Wind", AVRig.Playing());
        }

        [Fact]
        public void AShortFootstepRangeKeepsTheGuardFromHearingStepsBehindHim()
        {
            AIWorld.Level();
            var guard = AIWorld.LevelGuard();
            DifficultySettings difficulty = GameManager.DifficultySettings;
            float before = difficulty.PlayerFootstepAudibleRange;
            try
            {
                // the player's steps carry a tenth of their 10 m
                difficulty.PlayerFootstepAudibleRange = 0.1f;
                AIWorld.UntilGuardTurnsAway(guard);
                int since = Game.Log.Count;
                // round the door and up behind him, as when his ears catch the steps at full range
                Game.Console("!hold A 30", 20);
                Game.Console("!hold W 60", 20);
                Assert.False(AIWorld.Logged(since, "'Guard' heard 'Footstep'"));
            }
            finally { difficulty.PlayerFootstepAudibleRange = before; }
        }

        [Fact]
        public void AMusicEventStartsItsTrackAtItsSetTime()
        {
            AVRig.Start();
            MusicManager music = GameManager.MusicManager;
            music.ClearTracks();
            GameObject go = Go("AV Music Event");
            var musicEvent = Add<MusicEventController>(go, ("trackId", Assets.CellarTrackId), ("playbackTime", 12f));
            try
            {
                musicEvent.Play();
                Game.Frames(1);
                Assert.Equal(Assets.CellarTrackId, music.TrackId);
                Assert.InRange(music.TrackTime, 12f, 13f);
            }
            finally
            {
                music.StopTrack(true);
                UnityEngine.Object.Destroy(go);
            }
        }

        [Fact]
        public void AMusicEventSetToStopFadesOutOverItsOwnTime()
        {
            AVRig.Start();
            MusicManager music = GameManager.MusicManager;
            music.PlayTrack(Assets.CellarTrackId, 0f);
            GameObject go = Go("AV Music Event");
            var musicEvent = Add<MusicEventController>(go, ("action", MusicEventController.MusicEventActions.Stop), ("fadeOutTime", 1));
            try
            {
                Assert.Contains("Cellar Theme", AVRig.Playing());
                musicEvent.Play();
                Game.Frames(90);   // past its 1 s fade, well before the manager's 5 s
                Assert.DoesNotContain("Cellar Theme", AVRig.Playing());
            }
            finally
            {
                music.ClearTracks();
                UnityEngine.Object.Destroy(go);
            }
        }

        /// <summary>A sound asset with one clip of the given length.</summary>
        private static SoundAsset Sound(string name, float seconds, params (string n, object v)[] fields)
        {
            var clip = AudioClip.Create(name, (int)(44100 * seconds), 1, 44100, false);
            var asset = Asset<SoundAsset>(name, ("clips", new[] { clip }));
            foreach (var (n, v) in fields) Set(asset, n, v);
            return asset;
        }

        /// <summary>The level's mirror hum, a plain unpropagated source.</summary>
        private static SoundSource Hum => GameObject.Find("Mirror Hum").GetComponent<SoundSource>();

        [Fact]
        public void LowerPrioritySoundDoesNotCutInOnAPlayingOne()
        {
            AVRig.Start();
            // a lower number is the higher priority, as with Unity's audio priority
            SoundAsset alarm = Sound("AV Alarm", 2f, ("priority", 1));
            SoundAsset step = Sound("AV Step", 2f, ("priority", 5));
            SoundAsset shout = Sound("AV Shout", 2f, ("priority", 0));
            SoundSource source = Hum;
            source.SetPropagation(false);

            source.Play(alarm);
            source.Play(step);
            Game.Frames(1);
            Assert.Same(alarm.Clips[0], source.AudioSource.clip);

            source.Play(shout);
            Assert.Same(shout.Clips[0], source.AudioSource.clip);
            Game.Frames(150);
            Assert.False(source.IsPlaying);
        }

        [Fact]
        public void CaptionedLineIsShownOnlyWhenTheSubtitleSettingAllowsIt()
        {
            AVRig.Start();
            SoundAsset line = Sound("AV Guard Line", 1.5f, ("captioned", true), ("captionId", "guard_alert"),
                ("captionType", Elnevel.Languages.CaptionMode.Dialogue));
            SoundSource source = Hum;
            source.SetPropagation(false);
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

        [Fact]
        public void TheGuardsBarkQueuedWithADelayIsHeardOnceTheDelayHasRun()
        {
            AVRig.Start();
            Elnevel.Entity.AIEntity guard = AIWorld.LevelGuard();
            guard.Sounds.AddToSoundQueue(Elnevel.AI.AISoundCues.Vocal_Inform_FoundPlayer, Elnevel.Entity.EntitySoundChannels.Vocal, 0.5f, null);
            bool heard = false;
            for (int i = 0; i < 180 && !heard; i++)
            {
                Game.Frames(1);
                heard = guard.Sounds.TryGetChannelSource(Elnevel.Entity.EntitySoundChannels.Vocal, 0, out SoundSource vocal)
                    && vocal.AudioSource.isPlaying && vocal.AudioSource.clip.name == "guard_bark";
            }
            Assert.True(heard);
        }

        private static Elnevel.Languages.CaptionChannel[] Channels() =>
            GameManager.UIManager.GetWindow<Elnevel.Languages.CaptionWindow>(Elnevel.UI.UIWindowTypes.Caption)
                .GetComponentsInChildren<Elnevel.Languages.CaptionChannel>(true);
    }
}
