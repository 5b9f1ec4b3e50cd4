using Elnevel.AI;
using Elnevel.Cameras;
using Elnevel.Entity;
using Elnevel.Levels;
using Elnevel.Logic;
using Elnevel.Players;
using Elnevel.Rendering;
using Elnevel.Sound;
using Elnevel.World;
using Elnevel.World.Lighting;
using Elnevel.World.Rooms;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.Video;
using static Elnevel.Host.Build;

namespace Elnevel.Host
{
    /// <summary>
    /// The level's sound, light, weather and room rows: z &lt;= -2. Strafing right (D) from the start
    /// reaches the lamp row at z = -3 (ahead the lamp at x = 8; behind, the video screen's trigger
    /// at x = 1 and the mirror's travel trigger at x = -2; at x = 12 a brick wall), then the cellar's
    /// doorway at z = -6 and the yard's gate (and its area portal window) at z = -12.
    /// </summary>
    internal static partial class Scenes
    {
        /// <summary>Where the lamp hangs, and the row the lamp, mirror and video screen stand on.</summary>
        public static readonly Vector3 LampPoint = new Vector3(8f, 1.6f, -3.5f);
        public static readonly Vector3 CellarCentre = new Vector3(4f, 0f, -9f);
        public static readonly Vector3 YardCentre = new Vector3(4f, 0f, -15f);
        public static readonly Vector3 MirrorPoint = new Vector3(-4f, 1.5f, -3f);
        public static readonly Vector3 VideoPoint = new Vector3(1f, 1f, -3f);
        /// <summary>The connection the mirror's travel takes, back into this level by its mirror.</summary>
        public const int MirrorConnection = 2;

        private static void BuildSoundAndLight()
        {
            Room cellar = RoomAt("Cellar", assets.CellarRoom, "cellar", RoomLayers.Indoors, CellarCentre);
            Room yard = RoomAt("Yard", assets.YardRoom, "yard", RoomLayers.Outdoors, YardCentre);
            // the cellar's doorway leads to the global room (the builder joins a portal's missing side to it)
            GameObject doorway = Go("Cellar Doorway", null, new Vector3(4f, 1f, -6f));
            Add<RoomPortal>(doorway, ("room1", cellar), ("soundBlocker", Add<SoundBlocker>(doorway)));
            Add<RoomPortal>(Go("Yard Gate", null, new Vector3(4f, 1f, -12f)), ("room1", cellar), ("room2", yard));
            // the yard seen through the gate: drawn while the player is indoors, else only within 4 m
            GameObject window = Go("Yard Gate Window", null, new Vector3(4f, 1f, -12f));
            window.AddComponent<OcclusionPortal>();
            var occluder = window.AddComponent<MeshRenderer>();
            occluder.sharedMaterial = new Material((Shader)null) { name = "Yard Gate" };
            Add<AreaPortalWindow>(window, ("occluderMesh", occluder), ("startPortalFlags", AreaPortalFlags.Distance),
                ("roomLayerFlags", RoomLayerFlags.Outdoors), ("customPortalDistance", true), ("portalDistance", 4f));

            // the wind heard over the yard, from the sound manager's ambient tracks
            GameObject wind = Go("Yard Wind", null, YardCentre);
            wind.SetActive(false);
            Add<AmbientTrackPlayer>(wind, ("mainSource", wind.AddComponent<AudioSource>()), ("altSource", Go("Alt", wind.transform).AddComponent<AudioSource>()),
                ("startTrack", AmbientTracks.Wind), ("playOnStart", true));
            wind.SetActive(true);

            LightArea();
            Lamp();
            // the brick wall closing the lamp row, beyond the lamp
            GameObject wall = Go("Lamp Row Wall", null, new Vector3(12f, 1.5f, -3.5f));
            wall.layer = (int)LayerTypes.World;
            wall.AddComponent<BoxCollider>().size = new Vector3(0.4f, 3f, 3f);
            Mirror();
            Video();
        }

        /// <summary>A room: its config and a trigger box 8 m by 6 m, 4 m high, as its cell.</summary>
        private static Room RoomAt(string name, RoomConfig config, string id, RoomLayers layer, Vector3 at)
        {
            GameObject go = Go(name, null, at);
            var cell = Go("Cell", go.transform).AddComponent<BoxCollider>();
            cell.isTrigger = true;
            cell.center = new Vector3(0f, 2f, 0f);
            cell.size = new Vector3(8f, 4f, 6f);
            return Add<Room>(go, ("config", config), ("roomId", id), ("roomLayer", layer));
        }

        /// <summary>A level logic object that writes key = true to the globals when its Apply runs.</summary>
        private static LogicGlobal Global(string key)
        {
            var variable = new LogicVariable();
            object boxed = variable;
            Set(boxed, "varName", key);
            Set(boxed, "varType", LogicVariableTypes.Bool);
            Set(boxed, "intValue", 1);
            return Add<LogicGlobal>(Go("Global " + key), ("target", (LogicVariable)boxed));
        }

        /// <summary>The light visibility area over the play space, so the light tree has cells.</summary>
        private static void LightArea()
        {
            GameObject area = Go("Light Area");
            area.layer = (int)LayerTypes.IgnoreRaycast;
            var box = area.AddComponent<BoxCollider>();
            box.isTrigger = true;
            box.center = new Vector3(0f, 4f, 0f);
            box.size = new Vector3(64f, 16f, 64f);
            Add<LightVisibilityAreaVolume>(area);
        }

        /// <summary>
        /// A lamp: a point light and its LightSource, a lens flare, and a shade on the Interactive
        /// layer whose interact key switches it.
        /// </summary>
        private static void Lamp()
        {
            GameObject go = Go("Lamp", null, LampPoint);
            go.SetActive(false);
            var light = go.AddComponent<Light>();
            light.type = LightType.Point;
            light.range = 5f;
            light.intensity = 3f;
            light.color = Color.white;
            GameObject shade = Go("Shade", go.transform);
            shade.layer = LayerMask.NameToLayer("Interactive");
            var box = shade.AddComponent<BoxCollider>();
            box.size = new Vector3(0.6f, 0.6f, 0.6f);
            var model = Add<EntityModel>(shade, ("collider", box), ("interaction", Add<InteractiveBehaviour>(shade)));
            GameObject flareGo = Go("Flare", go.transform);
            flareGo.AddComponent<LensFlare>();
            var flare = Add<LightFlareFX>(flareGo);
            var lamp = Add<LightSource>(go, ("config", assets.LampConfig), ("model", model), ("isDynamic", true),
                ("saveState", false), ("createInputEvents", true), ("flare", flare));
            Set(flare, "lightSource", lamp);
            go.SetActive(true);
        }

        /// <summary>
        /// The countess mirror, open for travel: its travel trigger (the transition controller)
        /// runs the mirror transition back into this level, to the marker before the mirror.
        /// </summary>
        private static void Mirror()
        {
            GameObject go = Go("Countess Mirror", null, MirrorPoint);
            go.SetActive(false);
            var surface = Go("Surface", go.transform);
            surface.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "Mirror" };
            var renderer = surface.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = new Material((Shader)null) { name = "Mirror" };
            var cameraGo = Go("Mirror Camera", go.transform);
            var camera = cameraGo.AddComponent<Camera>();
            Add<CameraInvertCulling>(cameraGo);

            GameObject travel = Go("Mirror Travel", go.transform, new Vector3(2f, -0.5f, 0f));
            var trigger = travel.AddComponent<BoxCollider>();
            trigger.isTrigger = true;
            trigger.size = new Vector3(1f, 2f, 2f);
            var level = Add<LevelTrigger>(travel, ("connectedLevel", Assets.PlayLevel), ("connectionIndex", MirrorConnection),
                ("transitionType", LevelTransitionType.Mirror), ("fadeTime", 1f));
            var logic = Add<LogicTrigger>(travel);
            ((LogicTrigger.EventSettings)Get(logic, "events")).OnEnterEvent.AddListener(_ => level.StartTransition());
            Add<CountessMirror>(go, ("mirrorTransform", surface.transform), ("mirrorSurface", renderer), ("mirrorCam", camera),
                ("allowMirrorTravel", true), ("transitionController", travel), ("loopSource", Hum(go.transform)));
            go.SetActive(true);

            GameObject arrival = Go("Mirror Arrival", null, MirrorPoint + new Vector3(4f, -1.5f, 0f));
            arrival.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
            Add<EntityMarker>(arrival, ("markerFlags", MarkerFlags.Transition), ("connectedLevel", Assets.PlayLevel),
                ("connectionIndex", MirrorConnection), ("controlMode", PlayerControlModes.FirstPerson));
        }

        private static SoundSource Hum(Transform parent)
        {
            GameObject go = Go("Mirror Hum", parent);
            go.AddComponent<AudioSource>();
            return Widgets(Add<SoundSource>(go));
        }

        /// <summary>
        /// A video screen: walking into its trigger plays its clip; at its end the screen's
        /// OnCompleted writes video_completed.
        /// </summary>
        private static void Video()
        {
            GameObject go = Go("Video Screen", null, VideoPoint + new Vector3(0f, 1f, -2f));
            go.SetActive(false);
            var player = go.AddComponent<VideoPlayer>();
            player.playOnAwake = false;
            player.clip = new VideoClip(90, 30.0, 640, 360) { name = "Founding Film" };
            var image = Assets.Widget<RawImage>(go.transform, "Image");
            var video = Add<PlayVideo>(go, ("playOnStart", false), ("rawImage", image), ("videoPlayer", player),
                ("audioSource", go.AddComponent<AudioSource>()));
            video.OnCompleted.AddListener(Global("video_completed").Apply);
            go.SetActive(true);

            GameObject start = Go("Video Trigger", null, VideoPoint);
            var box = start.AddComponent<BoxCollider>();
            box.isTrigger = true;
            box.size = new Vector3(1f, 2f, 2f);
            ((LogicTrigger.EventSettings)Get(Add<LogicTrigger>(start), "events")).OnEnterEvent.AddListener(_ => video.Play());
        }
    }
}
