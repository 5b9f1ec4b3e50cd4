/*
 * Water volume behaviour plus its config asset and flow settings. On first use it falls back to
 * the weather manager's default config, turns each trigger collider among its children into a
 * WaterCell owned by this Water, and picks the transform that orients flow. Cells report colliders
 * entering and leaving, and the Water adds or removes the config's stim tags on the entity behind
 * them. WaterConfig also answers per-entity-group speed modifiers, and WaterFlowProperty turns
 * direction and strength settings into a flow force.
 */
using Elnevel.Players;
using System.Collections.Generic;
using UnityEngine;
using EntityBehaviour = Elnevel.Entity.EntityBehaviour;
using EntityStimReceiver = Elnevel.Entity.EntityStimReceiver;

namespace Elnevel.Physics {
    public class Water : MonoBehaviour {
        [SerializeField] private WaterConfig config;
        [SerializeField] private MeshRenderer surface;
        [SerializeField] private WaterFlowProperty flowProperty;
        [SerializeField] private bool swimmable = true;
        private Vector3 relativePushForce;
        private PlayerEntity player;
        private Collider waterCollider;
        private List<WaterCell> cellList;
        private Transform flowTr;
        public WaterConfig Config => config;
        private bool HasCreatedTouchCache { get; set; }
        private bool HasInitialized { get; set; }

        private void Awake() {
            // Initialization also happens lazily through TryInitialize, so the HasInitialized
            // check keeps Awake from repeating it.
            if (!HasInitialized) {
                Initialize();
            }
        }
        private void Initialize() {
            if (config == null) {
                config = GameManager.WeatherManager.DefaultWater;
            }
            // Until this has run, cellList is null and TryGetWaterCells reports false.
            FindWaterCells();
            // The orient transform is used only when flow is enabled and one is assigned;
            // otherwise flow direction is relative to this Water's own transform.
            if (flowProperty.Enabled && flowProperty.OrientTransform) {
                flowTr = flowProperty.OrientTransform;
            } else {
                flowTr = transform;
            }
            HasInitialized = true;
        }
        private bool TryInitialize() {
            if (!HasInitialized) {
                Initialize();
            }
            return HasInitialized;
        }
        private int FindWaterCells() {
            cellList = new List<WaterCell>();
            var count = 0;
            // GetComponentsInChildren includes this GameObject's own colliders. Non-trigger
            // colliders are skipped, a WaterCell is added to any trigger collider lacking one, and
            // each call replaces cellList with a new list.
            var cols = GetComponentsInChildren<Collider>();
            int cellCount = cols != null ? cols.Length : 0;
            if (cellCount > 0) {
                for (int i = 0; i < cellCount; i++) {
                    Collider col = cols[i];
                    if (col.isTrigger) {
                        if (!col.TryGetComponent<WaterCell>(out WaterCell cell)) {
                            cell = col.gameObject.AddComponent<WaterCell>();
                        }
                        // If the cell already holds colliders, SetOwner replays their contact so
                        // nothing already inside is missed.
                        cell.SetOwner(this);
                        cellList.Add(cell);
                        count++;
                    }
                }
            }
            return count;
        }
        /// <summary> Gets a list of every WaterCell on this Water. </summary>
        public bool TryGetWaterCells(out List<WaterCell> waterCells) {
            waterCells = null;
            if (cellList != null) {
                // The cached list itself is returned, not a copy, so changes made through it
                // affect this Water.
                waterCells = cellList;
                return true;
            }
            return false;
        }
        /// <summary> Gets a property for the type of entity specified. </summary>
        public bool TryGetTargetProperty(EntityBehaviour entityBehaviour, out WaterConfig.TargetProperty property) {
            return config.TryGetTargetProperty(entityBehaviour, out property);
        }
        public bool TryGetFlowForce(out Vector3 force) {
            // Ensures flowTr is set even if this is called before Awake has run.
            TryInitialize();
            if (flowProperty.Enabled) {
                // Establish flow direction + strength.
                force = flowTr.TransformDirection(flowProperty.FlowDirection);
                force = force * flowProperty.GetFlowStrength();
                return true;
            }
            force = default;
            return false;
        }
        public float GetPointDepth(Vector3 point) {
            float depth = 0f;
            var origin = new Vector3(point.x, point.y + 10f, point.z);
            var ray = new Ray(origin, Vector3.down);
            return depth;
        }
        public void SetWaterContact(GameObject instigator, bool inContact) {
            // Called by WaterCell on trigger enter, on exit and from SetOwner. Nothing happens
            // when the config has no stim tags or the object has no entity with a stim receiver.
            // The instigator itself is passed as the tag source, whereas OnWaterEnter and
            // OnWaterExit pass this Water's GameObject.
            if (instigator.TryFindEntity(out EntityBehaviour entityBehaviour) && config.StimTagCount > 0) {
                if (entityBehaviour.TryGetComponent(Entity.EntityComponentFlags.StimReceiver, out EntityStimReceiver stimReceiver)) {
                    if (inContact) {
                        stimReceiver.AddStimTags(config.StimTags, instigator);
                    } else {
                        stimReceiver.RemoveStimTags(config.StimTags, instigator);
                    }
                }
            }
        }
        public void OnWaterEnter(GameObject instigator) {
            if (config.StimTagCount > 0 && instigator.TryFindEntity(out EntityBehaviour entityBehaviour)) {
                if (entityBehaviour.TryGetComponent(out EntityStimReceiver stimReceiver)) {
                    stimReceiver.AddStimTags(config.StimTags, gameObject);
                }
            }
        }
        public void OnWaterExit(GameObject instigator) {
            if (config.StimTagCount > 0 && instigator.TryFindEntity(out EntityBehaviour entityBehaviour)) {
                if (entityBehaviour.TryGetComponent(out EntityStimReceiver stimReceiver)) {
                    stimReceiver.RemoveStimTags(config.StimTags, gameObject);
                }
            }
        }
    }

    [CreateAssetMenu(fileName = "Water", menuName = "Entity/Components/Water")]
    public class WaterConfig : ScriptableObject {
        [SerializeField] private Color underwaterColor;
        [SerializeField] private Color skyColor;
        [SerializeField] private Color particleColor;
        [SerializeField] private World.Weather.FogPreset fog;
        [Header("Motion")]
        [SerializeField] private AnimationCurve flowCurve = AnimationCurve.Linear(0f, 1f, 1f, 1f);
        [Header("Tags")]
        [SerializeField] private Entity.EntityStimTag[] stimTags = System.Array.Empty<Entity.EntityStimTag>();
        [Header("Targets")]
        [SerializeField] private TargetProperty[] targetProperties = System.Array.Empty<TargetProperty>();
        [Header("Audio")]
        [SerializeField] private Sound.Soundscape soundscape;
        public Color UnderwaterColor => underwaterColor;
        public Color SkyColor => skyColor;
        public Color ParticleColor => particleColor;
        public World.Weather.FogPreset FogPreset => fog;
        /// <summary>
        /// Treats a null array as zero tags, so callers can gate on this count without a null
        /// check.
        /// </summary>
        public int StimTagCount => stimTags != null ? stimTags.Length : 0;
        public AnimationCurve FlowCurve => flowCurve;
        public Sound.Soundscape Soundscape => soundscape;
        public Entity.EntityStimTag[] StimTags => stimTags;

        /// <summary>
        /// Returns the first entry, in array order, whose group flags share any bit with the
        /// entity's flags. For example, an entity flagged Players checked against entries [AI,
        /// Players|AI] gets the second. No match or an empty array gives false and null.
        /// </summary>
        public bool TryGetTargetProperty(EntityBehaviour entityBehaviour, out TargetProperty property) {
            var groupFlags = entityBehaviour.EntityGroupFlags;
            var count = targetProperties.Length;
            if (count > 0) {
                for (int i = 0; i < count; i++) {
                    property = targetProperties[i];
                    if ((property.EntityGroupFlags & groupFlags) != 0) {
                        return true;
                    }
                }
            }
            property = null;
            return false;
        }

        [System.Serializable]
        public class TargetProperty {
            [SerializeField, EnumMask] private Entity.EntityGroupFlags groupFlags = Entity.EntityGroupFlags.Players
                | Entity.EntityGroupFlags.AI;
            [SerializeField] private float wadeSpeedModifier = 1f;
            [SerializeField] private float swimSpeedModifier = 1f;
            public Entity.EntityGroupFlags EntityGroupFlags => groupFlags;
            public float WadeSpeedModifier => wadeSpeedModifier;
            public float SwimSpeedModifier => swimSpeedModifier;
        }
    }

    [System.Serializable]
    public class WaterFlowProperty {
        [SerializeField] private bool enabled;
        [SerializeField] private Vector3 flowDirection = new Vector3(0f, 0f, 1f);
        [SerializeField] private Transform orientTransform;
        [SerializeField] private float flowStrength = 1f;
        [SerializeField] private float poweredFlowStrength = 1f;
        [SerializeField] private float gravityStrength = 0f;
        [Header("Electric")]
        [SerializeField] private ElectricalBehaviour electricBehaviour;
        public bool Enabled => enabled;
        public ElectricalBehaviour ElectricBehaviour => electricBehaviour;
        public Transform OrientTransform => orientTransform;
        public Vector3 FlowDirection => flowDirection;
        public float FlowStrength => flowStrength;
        public float GravityStrength => gravityStrength;

        /// <summary>
        /// Disabled flow yields 0. When an electric behaviour is assigned and HasPowerRequirements
        /// returns true, poweredFlowStrength is used instead of flowStrength.
        /// </summary>
        public float GetFlowStrength() {
            float strength = 0f;
            if (enabled) {
                if (electricBehaviour && electricBehaviour.HasPowerRequirements()) {
                    strength = poweredFlowStrength;
                } else {
                    strength = flowStrength;
                }
            }
            return strength;
        }
    }
}
