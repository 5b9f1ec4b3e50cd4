/*
 * Drives a light fixture by turning a set of Unity lights, emissive materials, a flare, a light
 * shaft, particles, VFX, sounds and an AI reaction target on and off together from one set of
 * state flags (Lit, Powered, Burning, Broken). Callers change the flags and then call
 * ApplyLightFlags, which derives a target brightness of 0 or 1 and either applies it at once or
 * starts a timed fade. Each OnUpdateRenderPosition call gets the view position. It refreshes moved
 * dynamic lights, fades distance culling, steps fades and flicker/pulse animation at a rate set by
 * distance priority, and routes every change into ApplyLightBrightness. That method is the single
 * writer of intensities, emissive colors and effect states, and it marks the light dirty with the
 * RenderManager. The class also answers visibility and attenuation queries and saves its flags
 * through the SaveLoadManager.
 */
using Elnevel.AI;
using Elnevel.Entity;
using Elnevel.Input;
using Elnevel.Players;
using Elnevel.Rendering;
using Elnevel.Saving;
using Elnevel.Sound;
using Elnevel.VFX;
using NewBlood.Rendering;
using System;
using UnityEngine;
using UnityEngine.Events;

namespace Elnevel.World.Lighting
{
	[SelectionBase]
	public class LightSource : EntityBehaviour, ISaveComponent
	{
		private const float visSpotlightAngleMod = 0.3f;

		private const float visInnerRangeRatio = 0.25f;

		private const float attenuationDecayRange = 0.8f;

		public const float MaxLightRange = 1000f;

		/// <summary>
		/// Value SetDirty loads into updateFrameCount. A change marked during one update keeps
		/// isDirty (HasUpdated) true through the end of the next OnUpdateRenderPosition call, which
		/// then clears it.
		/// </summary>
		private const int updateFrames = 1;

		private const float priorityRangeLow = 50f;

		/// <summary>
		/// CalculateLightPriority compares squared view distances with this and
		/// priorityRangeHighSq: under 900 (30 units) is High, under 2500 (50 units) is Moderate,
		/// and anything farther is Low.
		/// </summary>
		private const float priorityRangeLowSq = 2500f;

		private const float priorityRangeHigh = 30f;

		private const float priorityRangeHighSq = 900f;

		/// <summary>
		/// Seconds between animation steps at Moderate priority; High uses animationUpdateTime, and
		/// Low steps never.
		/// </summary>
		private const float animationUpdateTimeSlow = 0.5f;

		private const float animationUpdateTime = 0.025f;

		private const float animationUpdateRangeSlow = 30f;

		private const float animationUpdateRangeSlowSq = 900f;

		private const float animationUpdateRangeOff = 50f;

		private const float animationUpdateRangeOffSq = 2500f;

		/// <summary>
		/// Seconds between fade steps at High priority; Moderate uses transitionUpdateTimeSlow, and
		/// Low or None snap straight to the fade target.
		/// </summary>
		private const float transitionUpdateTime = 0.025f;

		private const float transitionUpdateTimeSlow = 0.075f;

		/// <summary>
		/// Seconds a cull fade takes to move cullBrightnessModifier from its value at the cull
		/// change to 0 or 1.
		/// </summary>
		private const float cullTransitionTime = 0.5f;

		private const string loadId = "light";

		private static PropertyName entityTypeId = "entity_light";

		public static int emissivePropID = Shader.PropertyToID("_EmissionColor");

		[SerializeField]
		private bool applyOnStart = true;

		[SerializeField]
		private bool startLit = true;

		/// <summary>
		/// When set, OnInitialize registers this component with the SaveLoadManager; ShouldSave
		/// also accepts a nonzero saveFlags.
		/// </summary>
		[SerializeField]
		private bool saveState = true;

		[SerializeField]
		private LightSourcePriorityFlags forcePriority;

		[SerializeField]
		private bool isDynamic;

		[SerializeField]
		private bool detachLights;

		[SerializeField]
		private SaveObjectRegisterFlags saveFlags;

		[SerializeField]
		private LightSourceCullMode cullMode;

		[Header("Components")]
		[SerializeField]
		private Light[] lights;

		[SerializeField]
		private Light legacyLight;

		[SerializeField]
		private RendererGroup rendererGroup;

		[SerializeField]
		private EmissiveRenderer[] renderers;

		[SerializeField]
		private ElectricalBehaviour electrical;

		[SerializeField]
		private FireSource fireSource;

		[SerializeField]
		private LightFlareFX flare;

		[SerializeField]
		private LightShaftFX lightShaft;

		[SerializeField]
		private ParticleSystem particle;

		[SerializeField]
		private VFXSystem lightFX;

		[SerializeField]
		private VFXSystem mothFX;

		[SerializeField]
		private DynamicLightProbe lightProbe;

		[SerializeField]
		private SoundSource soundSource;

		[SerializeField]
		private SoundSource loopSource;

		[Header("AI")]
		[SerializeField]
		[EnumMask]
		private AIReactionLightFlags aiReactFlags;

		[SerializeField]
		private AIReactionTarget aiReactTarget;

		[Header("Runtime")]
		[SerializeField]
		private LightAnimationConfig animationConfig;

		[SerializeField]
		private bool forceSlowMode;

		[SerializeField]
		private bool debug;

		[SerializeField]
		private float visibilityModifier = 1f;

		[SerializeField]
		private float cullDistance = 100f;

		private float brightnessModifier = 1f;

		private bool isCulled;

		private float lastCullBrightness = 1f;

		/// <summary>
		/// Multiplies every light intensity; 0 disables the lights, and the cull fade moves it
		/// between 0 and 1.
		/// </summary>
		private float cullBrightnessModifier = 1f;

		/// <summary>
		/// Set once the entity has been disabled, so re-enabling registers with the RenderManager
		/// again; the first enable is skipped because OnInitialize already registered.
		/// </summary>
		private bool beenDisabled;

		private bool hasConfig;

		/// <summary>
		/// False until the first ApplyLightBrightness, which always counts as a change and always
		/// starts the moth FX when lit.
		/// </summary>
		private bool hasApplied;

		private bool isDirty;

		/// <summary>
		/// Fade state: base brightness when the fade began, its target, the fade length, and the
		/// remaining time counted down step by step.
		/// </summary>
		private float lastBaseBrightness;

		private float baseBrightness;

		private float targetBaseBrightness;

		private float brightnessTime;

		private float brightnessTimer;

		/// <summary>
		/// Accumulates frame time between fixed-size fade steps; the overshoot carries into the
		/// next step.
		/// </summary>
		private float transitionTimer;

		private float lastTransitionTime;

		private float animateTimer;

		private float flickerTimer;

		private float flickerTime;

		private float pulseTimer;

		private float cullTransitionTimer;

		/// <summary>
		/// Countdown of further updates during which isDirty stays set.
		/// </summary>
		private int updateFrameCount;

		private int lightCount;

		private bool playSFX = true;

		/// <summary>
		/// Flips on each flicker expiry and chooses which of the two flicker states the next expiry
		/// applies.
		/// </summary>
		private bool isFlickeredOut;

		private Color startColor;

		/// <summary>
		/// Current light color; startColor keeps the value from OnInitialize for ResetLightColor.
		/// </summary>
		private Color lightColor;

		private Color lightEmissiveColor;

		private Color startEmissiveColor;

		private Light primaryLight;

		/// <summary>
		/// Object credited for the last change, handed to the AI reaction target and to sounds.
		/// </summary>
		private GameObject instigator;

		/// <summary>
		/// Flags computed from the serialized settings and component states; startLightFlags is the
		/// baseline ShouldSave compares against.
		/// </summary>
		private LightSourceFlags startLightFlags;

		private LightSourceFlags lightFlags;

		[Header("Events")]
		[SerializeField]
		private bool createInputEvents;

		private LightAnimationData animationData;

		/// <summary>
		/// Staging copy built by fade and animation steps, then passed to ApplyLightBrightness in
		/// place of animationData.
		/// </summary>
		private LightAnimationData nextAnimationData;

		/// <summary>
		/// Per renderer: its property block group and the emissive color each material slot had at
		/// initialization.
		/// </summary>
		private RendererPropertyData[] emissiveData;

		private bool hasRendererGroup;

		private bool hasEmissiveMaterials;

		/// <summary>
		/// One instance shared by every LightSource; CalculateVisibility overwrites its fields
		/// before each CalculateAttenuation call.
		/// </summary>
		private static LightAttenuationParams attenParams = new LightAttenuationParams();

		private Vector3Int cellCoordinate;

		[NonSerialized]
		public LightData[] LightDatas;

		[NonSerialized]
		public Vector3 LastLightPosition;

		[NonSerialized]
		public float LightRangeSq;

		[NonSerialized]
		public float CachedBrightness;

		private PropertyBlockGroup[] propertyBlocks;

		/// <summary>
		/// Goes by base brightness only, so it turns true on the first fade step above 0 and stays
		/// true until a fade-out reaches 0.
		/// </summary>
		public bool IsLit => baseBrightness > 0f;

		public bool InLightList { get; set; }

		public LightSourcePriorityFlags LightPriority { get; private set; }

		public bool IsBroken => (lightFlags & LightSourceFlags.Broken) != 0;

		public bool IsBurning => (lightFlags & LightSourceFlags.Burning) != 0;

		public bool IsDynamic => isDynamic;

		public bool IsDirectional
		{
			get
			{
				if (TryGetPrimaryLight(out var light))
				{
					return light.type == LightType.Directional;
				}
				return false;
			}
		}

		public bool HasUpdated => isDirty;

		/// <summary>
		/// Base brightness times the external modifier times flicker and pulse, which count only
		/// above Low priority. Example: base 1, modifier 0.5, flicker 0.8, pulse 1 gives 0.4.
		/// </summary>
		public float Brightness => baseBrightness * brightnessModifier * GetAnimationBrightness();

		public float BrightnessModifier
		{
			get
			{
				return brightnessModifier;
			}
			set
			{
				// Reapplies straight away, so lights and effects pick up the new modifier without
				// a flag change.
				ApplyLightBrightness(baseBrightness, animationData, value);
			}
		}

		public int LightCount
		{
			get
			{
				return lightCount;
			}
			private set
			{
				lightCount = value;
			}
		}

		/// <summary>
		/// The primary-light accessors read entry 0 of LightDatas and return fixed defaults when
		/// there is none.
		/// </summary>
		public float LightIntensity
		{
			get
			{
				if (!TryGetPrimaryLight(out var light))
				{
					return 0f;
				}
				return light.intensity;
			}
		}

		public float LightRange
		{
			get
			{
				if (!TryGetPrimaryLight(out var light))
				{
					return 0f;
				}
				return light.range;
			}
		}

		public float VisibilityModifier => visibilityModifier;

		public LightType LightType
		{
			get
			{
				if (!TryGetPrimaryLight(out var light))
				{
					return LightType.Point;
				}
				return light.type;
			}
		}

		public Color LightColor
		{
			get
			{
				if (!TryGetPrimaryLight(out var light))
				{
					return Color.black;
				}
				return light.color;
			}
		}

		public Vector3 LightPosition
		{
			get
			{
				if (!TryGetPrimaryLight(out var light))
				{
					return tr.position;
				}
				return light.transform.position;
			}
		}

		public Light[] Lights => lights;

		public LightFlareFX Flare => flare;

		public bool FlareUpdate
		{
			set
			{
				UpdateFlare(value);
			}
		}

		public Vector3Int CellCoordinate
		{
			get
			{
				return cellCoordinate;
			}
			set
			{
				cellCoordinate = value;
			}
		}

		public Vector3Int CellCoordinateMin { get; set; }

		public Vector3Int CellCoordinateMax { get; set; }

		public LightSourceConfig Config => config;

		/// <summary>
		/// Set by the first ApplyLightFlags on an active object; after that GetLightFlags returns
		/// the live flags and Start no longer applies start flags.
		/// </summary>
		private bool AppliedFlags { get; set; }

		private bool RequirePower => (RequirementFlags & LightSourceRequirementFlags.Power) != 0;

		private bool RequireFire => (RequirementFlags & LightSourceRequirementFlags.Fire) != 0;

		private bool HasCachedInitialValues { get; set; }

		private bool HasStartFlags { get; set; }

		private bool HasChangedColor { get; set; }

		private bool ShouldAnimate { get; set; }

		private bool InTransition { get; set; }

		private LightSourceRequirementFlags RequirementFlags { get; set; }

		private LightSourceConfig config
		{
			get
			{
				return base.config as LightSourceConfig;
			}
			set
			{
				config = value;
			}
		}

		private RenderManager RenderManager => GameManager.RenderManager;

		public string LoadID => loadId;

		/// <summary>
		/// Saves only when state differs from the start. Example: a light that started lit and is
		/// still lit with its original color returns false; after SetLit(false) it returns true.
		/// </summary>
		public bool ShouldSave
		{
			get
			{
				if (!saveState && saveFlags == 0)
				{
					return false;
				}
				if (lightFlags == startLightFlags && !HasChangedColor)
				{
					return false;
				}
				return true;
			}
		}

		public SaveVersion SaveVersion => saveVersion;

		public SaveComponentFlags SaveFlags => SaveComponentFlags.None;

		private static SaveVersion saveVersion = new SaveVersion(0, 0, 0);

		/// <summary>
		/// Brightness is stored, but LoadData restores only the flags and lets ApplyLightFlags
		/// derive brightness again.
		/// </summary>
		public object SaveData()
		{
			return new StateData
			{
				brightness = baseBrightness,
				flags = (int)lightFlags
			};
		}

		/// <summary>
		/// Applies instantly, without a fade; on an active object this also sets AppliedFlags, so
		/// Start will not overwrite the loaded flags.
		/// </summary>
		public void LoadData(object dataIn)
		{
			StateData stateData = (StateData)dataIn;
			SetLightFlags((LightSourceFlags)stateData.flags);
			ApplyLightFlags();
		}

		private void CreateInputEvents()
		{
			AddInputEvent(InputActions.Interact, InputActivateTypes.Press, OnInputInteractPress);
			AddInputEvent(InputActions.PrimaryFire, InputActivateTypes.Press, OnInputPrimaryFirePress);
		}

		private void OnInputInteractPress(GameObject instigator)
		{
			ToggleLit();
		}

		/// <summary>
		/// Toggles only when the instigator resolves to a player whose luggage is open.
		/// </summary>
		public void OnInputPrimaryFirePress(GameObject instigator)
		{
			if (instigator.TryFindPlayer(out PlayerEntity entity) && entity.Equipment.IsLuggageOpen)
			{
				ToggleLit();
			}
		}

		/// <summary>
		/// Ignored unless power is required; reads the current state from electrical rather than
		/// from the event.
		/// </summary>
		private void OnPowered(GameObject instigator)
		{
			if (RequirePower)
			{
				if (electrical && electrical.IsPowered)
				{
					AddLightFlags(LightSourceFlags.Powered);
				}
				else
				{
					RemoveLightFlags(LightSourceFlags.Powered);
				}
				ApplyLightFlags();
			}
		}

		public void OnBurning(bool burning, GameObject instigator)
		{
			if (RequireFire)
			{
				this.instigator = instigator;
				if (burning)
				{
					AddLightFlags(LightSourceFlags.Burning);
				}
				else
				{
					RemoveLightFlags(LightSourceFlags.Burning);
				}
				ApplyLightFlags();
			}
		}

		/// <summary>
		/// Broken always overrides Lit, so ApplyLightFlags turns the light off at once.
		/// </summary>
		private void OnKilled(DamageEventInfo damageEvent)
		{
			instigator = damageEvent.instigator;
			AddLightFlags(LightSourceFlags.Broken);
			ApplyLightFlags();
		}

		protected override void OnEntityEnabled()
		{
			if (beenDisabled)
			{
				RenderManager.AddLight(this);
			}
		}

		protected override void OnEntityDisabled()
		{
			RenderManager.RemoveLight(this);
			beenDisabled = true;
		}

		protected override void OnPreDestroy()
		{
			RenderManager.RemoveLight(this);
			if (health)
			{
				health.OnKilled -= OnKilled;
			}
			if (saveState || saveFlags != 0)
			{
				SaveLoadManager.RemoveSaveObject(base.gameObject);
			}
		}

		public override PropertyName GetEntityTypeId()
		{
			return entityTypeId;
		}

		/// <summary>
		/// The order matters: lights must be resolved before colors, LightDatas and the flare are
		/// set up, and LightDatas must exist before Brightness and GetLightPosition are read at the
		/// end.
		/// </summary>
		protected override void OnInitialize()
		{
			base.OnInitialize();
			health = GetComponent<EntityHealth>();
			hasConfig = config;
			if (lights.Length == 0)
			{
				Light attachedLight = GetComponent<Light>();
				if (attachedLight)
				{
					lights = new Light[1] { attachedLight };
				}
			}
			if (electrical)
			{
				electrical.OnPowerChanged += OnPowered;
				electrical.OnPowerLoadedFromSave += UpdatePowerStatus;
				if (electrical.RequiresPower)
				{
					RequirementFlags |= LightSourceRequirementFlags.Power;
				}
			}
			if (fireSource)
			{
				RequirementFlags |= LightSourceRequirementFlags.Fire;
			}
			if (health)
			{
				health.OnKilled += OnKilled;
			}
			// A config supplies the start color; otherwise the first light's color is used.
			if (config)
			{
				lightColor = config.LightColor;
				startEmissiveColor = config.EmissiveColor;
			}
			else if (lights.Length != 0)
			{
				lightColor = lights[0].color;
			}
			startColor = lightColor;
			if (!HasStartFlags)
			{
				GetStartLightFlags();
			}
			if (rendererGroup)
			{
				hasRendererGroup = true;
			}
			else if (renderers.Length != 0)
			{
				// Captures each material slot's current emission from its property block, so later
				// scaling starts from the authored value.
				emissiveData = new RendererPropertyData[renderers.Length];
				for (int i = 0; i < renderers.Length; i++)
				{
					Renderer renderer = renderers[i].renderer;
					PropertyBlockGroup blockGroup = PropertyBlockGroup.GetOrCreate(renderer);
					int materialCount = renderer.GetMaterialCount();
					emissiveData[i] = new RendererPropertyData
					{
						renderer = renderer,
						block = blockGroup,
						startColor = new Color[materialCount],
						emissiveStartColor = new Color[materialCount]
					};
					for (int j = 0; j < materialCount; j++)
					{
						emissiveData[i].emissiveStartColor[j] = blockGroup.GetColor(emissivePropID, j);
					}
				}
				hasEmissiveMaterials = true;
			}
			LightCount = lights.Length;
			LightDatas = new LightData[LightCount];
			if (LightCount > 0)
			{
				for (int k = 0; k < LightCount; k++)
				{
					Light light = lights[k];
					Transform transform = light.transform;
					// Directional lights get a position 1000 units back along their forward axis,
					// giving distance and direction math a point far away along the incoming rays.
					Vector3 lightPosition = ((light.type != LightType.Directional) ? transform.position : (transform.forward * -1000f));
					LightDatas[k] = new LightData
					{
						light = light,
						type = light.type,
						transform = transform,
						position = lightPosition,
						forward = transform.forward,
						startColor = light.color,
						baseIntensity = light.intensity,
						baseRange = light.range,
						flickerMod = 1f,
						pulseMod = 1f
					};
				}
			}
			if (flare)
			{
				// Assumes at least one light when a flare is assigned.
				flare.SetLight(lights[0]);
				flare.SetBaseColor(lightColor);
			}
			if (lightProbe)
			{
				lightProbe.SetLightSource(this);
			}
			ShouldAnimate = animationConfig != null;
			if (ShouldAnimate)
			{
				animationData = new LightAnimationData
				{
					pulse = 1f,
					flicker = 1f
				};
				if (animationConfig.flicker.enabled)
				{
					// A random starting offset means lights initialized together do not all
					// flicker at the same moment.
					flickerTime = GetFlickerDelayTime(animationConfig.flicker);
					flickerTimer = MathHelper.RandomFloat(0f, flickerTime);
				}
				if (animationConfig.AllowPulse && animationConfig.PulseRandomizeInitial)
				{
					pulseTimer = MathHelper.RandomFloat(0f, 1f);
				}
			}
			if (createInputEvents && base.model && base.model.Interaction)
			{
				CreateInputEvents();
			}
			CachedBrightness = Brightness;
			LastLightPosition = GetLightPosition();
			float lightRange = LightRange;
			LightRangeSq = lightRange * lightRange;
			if (saveState)
			{
				SaveLoadManager.AddSaveComponent(base.gameObject, SaveObjectType.Object, this);
			}
			RenderManager.AddLight(this);
		}

		/// <summary>
		/// UpdatePowerStatus runs with apply false so Powered is current before the single
		/// ApplyLightFlags call; start flags replace any flags added earlier.
		/// </summary>
		private void Start()
		{
			if (applyOnStart && !AppliedFlags)
			{
				SetLightFlags(startLightFlags);
				UpdatePowerStatus(apply: false);
				ApplyLightFlags();
			}
		}

		/// <summary>
		/// Never sleeps, so render updates keep reaching it.
		/// </summary>
		protected override bool ShouldSleep()
		{
			return false;
		}

		/// <summary>
		/// Returns early for a dynamic light that is not fading and is broken, or lacks required
		/// power or fire. That also skips culling, animation and the dirty countdown.
		/// </summary>
		public void OnUpdateRenderPosition(Vector3 viewPosition, float deltaTime)
		{
			TryInitialize();
			float distanceSq = 0f;
			float nextBaseBrightness = baseBrightness;
			LightSourceUpdateFlags lightSourceUpdateFlags = LightSourceUpdateFlags.None;
			// Positions are refreshed only while the light is lit or fading in.
			if (IsLit || targetBaseBrightness > 0f)
			{
				if (isDynamic)
				{
					if (!InTransition && ((lightFlags & LightSourceFlags.Broken) != 0 || (RequirePower && (lightFlags & LightSourceFlags.Powered) == 0) || (RequireFire && (lightFlags & LightSourceFlags.Burning) == 0)))
					{
						return;
					}
					// Only this entity's own transform is checked; after the cached data is
					// refreshed the flag is cleared so the same move is not handled twice.
					if (tr.hasChanged)
					{
						for (int i = 0; i < LightCount; i++)
						{
							ref LightData lightData = ref LightDatas[i];
							lightData.forward = lightData.transform.forward;
							bool isDirectional = lightData.type == LightType.Directional;
							lightData.position = ((!isDirectional) ? lightData.transform.position : (lightData.forward * -1000f));
						}
						RenderManager.UpdateLightVisibility(this);
						SetDirty(dirty: true);
						tr.hasChanged = false;
					}
					float lightRange = LightRange;
					LightRangeSq = lightRange * lightRange;
					LastLightPosition = GetLightPosition();
				}
			}
			// Distance is measured only when culling or animation needs it; otherwise 0 is used.
			distanceSq = ((cullMode != 0 || ShouldAnimate) ? Vector3.SqrMagnitude(viewPosition - LastLightPosition) : 0f);
			nextBaseBrightness = baseBrightness;
			lightSourceUpdateFlags = LightSourceUpdateFlags.None;
			if (cullMode != 0)
			{
				// On a cull change, a 0.5 s fade starts from the current modifier. Example: culled
				// while at 1, a 0.1 s frame gives t = 0.2 and modifier 0.8. Mathf.Lerp clamps t,
				// so the last step lands exactly on 0 or 1.
				bool wasCulled = isCulled;
				isCulled = ShouldCullLight(distanceSq);
				if (isCulled != wasCulled)
				{
					lastCullBrightness = cullBrightnessModifier;
					cullTransitionTimer = cullTransitionTime;
					lightSourceUpdateFlags |= LightSourceUpdateFlags.Brightness;
				}
				else if (cullTransitionTimer > 0f)
				{
					cullTransitionTimer -= deltaTime;
					float t = (cullTransitionTime - cullTransitionTimer) / cullTransitionTime;
					float cullTarget = (isCulled ? 0f : 1f);
					cullBrightnessModifier = Mathf.Lerp(lastCullBrightness, cullTarget, t);
					lightSourceUpdateFlags |= LightSourceUpdateFlags.Brightness;
				}
			}
			if (ShouldAnimate)
			{
				LightPriority = CalculateLightPriority(distanceSq);
				// Fades advance in fixed steps. Example: 0.05 s fade, 0.025 s steps. Step one
				// leaves 0.025 s (t = 0.5), step two leaves 0 (t = 1, target reached), and step
				// three snaps and ends the fade. With a step size of 0 (Low), the target is
				// applied at once.
				if (InTransition)
				{
					float animationTransitionTime = GetAnimationTransitionTime(LightPriority);
					if (animationTransitionTime > 0f)
					{
						transitionTimer += deltaTime;
						if (transitionTimer >= animationTransitionTime)
						{
							if (1f - brightnessTimer / brightnessTime < 1f)
							{
								brightnessTimer -= animationTransitionTime;
								nextBaseBrightness = Mathf.Lerp(lastBaseBrightness, targetBaseBrightness, 1f - brightnessTimer / brightnessTime);
							}
							else
							{
								nextBaseBrightness = targetBaseBrightness;
								InTransition = false;
							}
							nextAnimationData = animationData;
							lightSourceUpdateFlags = LightSourceUpdateFlags.Brightness | LightSourceUpdateFlags.Animation;
							transitionTimer -= animationTransitionTime;
						}
					}
					else
					{
						nextBaseBrightness = targetBaseBrightness;
						nextAnimationData = animationData;
						lightSourceUpdateFlags = LightSourceUpdateFlags.Brightness | LightSourceUpdateFlags.Animation;
						InTransition = false;
					}
				}
				// None skips animation; Low gets a step time of 0 and therefore never animates.
				if (LightPriority != 0)
				{
					float animationUpdateTime = GetAnimationUpdateTime(LightPriority);
					if (animationUpdateTime > 0f)
					{
						animateTimer += deltaTime;
						if (animateTimer >= animationUpdateTime)
						{
							if (UpdateFXAnimation(animationUpdateTime))
							{
								lightSourceUpdateFlags = LightSourceUpdateFlags.Brightness | LightSourceUpdateFlags.Animation;
							}
							// Subtracting the step instead of zeroing keeps the leftover time, so
							// the average step rate holds under uneven frames.
							animateTimer -= animationUpdateTime;
						}
					}
				}
			}
			// All changes from this call go through one ApplyLightBrightness. Staged animation
			// data is used only when an animation or fade step produced it.
			if (lightSourceUpdateFlags != 0)
			{
				ApplyLightBrightness(nextBaseBrightness, ((lightSourceUpdateFlags & LightSourceUpdateFlags.Animation) != 0) ? nextAnimationData : animationData, brightnessModifier);
			}
			if (isDirty)
			{
				if (updateFrameCount > 0)
				{
					updateFrameCount--;
				}
				else
				{
					isDirty = false;
				}
			}
		}

		/// <summary>
		/// Example: cullDistance 100 culls at a squared distance of 10001 but not at 10000.
		/// </summary>
		private bool ShouldCullLight(float distanceSq)
		{
			if (cullMode != 0 && cullMode == LightSourceCullMode.Distance && distanceSq > cullDistance * cullDistance)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Example: with no forced priority and not dynamic, a squared distance of 1600 (40 units)
		/// is Moderate.
		/// </summary>
		public LightSourcePriorityFlags CalculateLightPriority(float distanceSq)
		{
			LightSourcePriorityFlags result = LightSourcePriorityFlags.None;
			if (forcePriority != 0)
			{
				result = forcePriority;
			}
			else if (isDynamic)
			{
				result = LightSourcePriorityFlags.High;
			}
			else if (distanceSq < priorityRangeHighSq)
			{
				result = LightSourcePriorityFlags.High;
			}
			else if (distanceSq < priorityRangeLowSq)
			{
				result = LightSourcePriorityFlags.Moderate;
			}
			else
			{
				result = LightSourcePriorityFlags.Low;
			}
			return result;
		}

		public void SetInstigator(GameObject instigator)
		{
			this.instigator = instigator;
		}

		/// <summary>
		/// False when there are no lights or the first light has been destroyed.
		/// </summary>
		public bool TryGetPrimaryLight(out Light light)
		{
			TryInitialize();
			if (LightCount > 0)
			{
				light = LightDatas[0].light;
				return light != null;
			}
			light = null;
			return false;
		}

		/// <summary>
		/// An out-of-range index returns the first entry instead of failing.
		/// </summary>
		public LightData GetLightData(int index)
		{
			TryInitialize();
			if (index < 0 || index >= LightCount)
			{
				return LightDatas[0];
			}
			return LightDatas[index];
		}

		public Vector3 GetLightPosition()
		{
			TryInitialize();
			if (LightCount > 0)
			{
				return LightDatas[0].position;
			}
			return tr.position;
		}

		public Vector3 GetLightPosition(LightData lightData)
		{
			return lightData.position;
		}

		/// <summary>
		/// Unit vector from the target toward the light; for directional lights, the reverse of the
		/// light's forward.
		/// </summary>
		public Vector3 GetLightDirection(LightData lightData, Vector3 targetPosition)
		{
			return ((lightData.light.type != LightType.Directional) ? (lightData.transform.position - targetPosition).normalized : (-lightData.transform.forward.normalized));
		}

		public void SetLightBrightnessModifier(float brightness)
		{
			ApplyLightBrightness(baseBrightness, animationData, brightness);
		}

		public void SetLightColor(Color color)
		{
			SetLightColor(color, apply: true);
		}

		/// <summary>
		/// With apply false only the stored color changes. Either way HasChangedColor is set, which
		/// makes ShouldSave true and makes the configured emissive color give way to
		/// lightEmissiveColor.
		/// </summary>
		public void SetLightColor(Color color, bool apply)
		{
			lightColor = color;
			if (apply)
			{
				foreach (Light light in lights)
				{
					light.color = color;
				}
				if (flare)
				{
					flare.SetBaseColor(color);
				}
				ApplyLightBrightness(baseBrightness, animationData, brightnessModifier);
				SetDirty(dirty: true);
			}
			HasChangedColor = true;
		}

		/// <summary>
		/// Stored only; it shows up on the next ApplyLightBrightness.
		/// </summary>
		public void SetEmissiveColor(Color emissiveColor)
		{
			lightEmissiveColor = emissiveColor;
			HasChangedColor = true;
		}

		/// <summary>
		/// HasChangedColor stays set, so the light still counts as changed for saving.
		/// </summary>
		public void ResetEmissiveColor()
		{
			lightEmissiveColor = startEmissiveColor;
		}

		private Color GetEmissiveColor(Material material)
		{
			if (HasChangedColor)
			{
				return lightEmissiveColor;
			}
			if (config == null || config.emissiveSettings.useLightColor)
			{
				return lightColor;
			}
			if (config.emissiveSettings.applyColor)
			{
				return config.emissiveSettings.color * config.emissiveSettings.brightness;
			}
			return material.GetColor(emissivePropID);
		}

		public void ResetLightColor()
		{
			TryInitialize();
			lightColor = startColor;
			for (int i = 0; i < LightCount; i++)
			{
				LightDatas[i].light.color = LightDatas[i].startColor;
			}
			if (flare)
			{
				flare.SetBaseColor(startColor);
			}
			ApplyLightBrightness(baseBrightness, animationData, brightnessModifier);
			SetDirty(dirty: true);
		}

		/// <summary>
		/// Reads component states at call time, so the result depends on when it first runs, during
		/// OnInitialize or GetLightFlags.
		/// </summary>
		private LightSourceFlags GetStartLightFlags()
		{
			startLightFlags = LightSourceFlags.None;
			if (startLit)
			{
				startLightFlags |= LightSourceFlags.Lit;
			}
			if (electrical && electrical.IsPowered)
			{
				startLightFlags |= LightSourceFlags.Powered;
			}
			if (fireSource && fireSource.StartHealth > 0)
			{
				startLightFlags |= LightSourceFlags.Burning;
			}
			if (health && health.IsDead)
			{
				startLightFlags |= LightSourceFlags.Broken;
			}
			HasStartFlags = true;
			return startLightFlags;
		}

		/// <summary>
		/// Same rule as ApplyLightFlags, but it reads the start flags until flags have been applied
		/// once.
		/// </summary>
		public float GetTargetBrightness()
		{
			LightSourceFlags lightFlags = GetLightFlags();
			float result = 0f;
			if ((lightFlags & LightSourceFlags.Lit) != 0)
			{
				result = 1f;
				if ((lightFlags & LightSourceFlags.Broken) != 0 || (RequirePower && (lightFlags & LightSourceFlags.Powered) == 0) || (RequireFire && (lightFlags & LightSourceFlags.Burning) == 0))
				{
					result = 0f;
				}
			}
			else
			{
				result = 0f;
			}
			return result;
		}

		public LightSourceFlags GetLightFlags()
		{
			if (AppliedFlags)
			{
				return lightFlags;
			}
			if (HasStartFlags)
			{
				return startLightFlags;
			}
			return GetStartLightFlags();
		}

		/// <summary>
		/// The three flag setters change only the field; nothing visible happens until
		/// ApplyLightFlags.
		/// </summary>
		public void AddLightFlags(LightSourceFlags lightFlags)
		{
			this.lightFlags |= lightFlags;
		}

		public void SetLightFlags(LightSourceFlags lightFlags)
		{
			this.lightFlags = lightFlags;
		}

		public void RemoveLightFlags(LightSourceFlags lightFlags)
		{
			this.lightFlags &= ~lightFlags;
		}

		public void ApplyLightFlags()
		{
			ApplyLightFlags(instant: true);
		}

		/// <summary>
		/// On an inactive object nothing changes and AppliedFlags stays false. A missing
		/// requirement or Broken forces an instant switch-off.
		/// </summary>
		public void ApplyLightFlags(bool instant)
		{
			if (!base.gameObject.activeSelf)
			{
				return;
			}
			TryInitialize();
			float targetValue = 0f;
			if ((lightFlags & LightSourceFlags.Lit) != 0)
			{
				targetValue = 1f;
				if ((lightFlags & LightSourceFlags.Broken) != 0 || (RequirePower && (lightFlags & LightSourceFlags.Powered) == 0) || (RequireFire && (lightFlags & LightSourceFlags.Burning) == 0))
				{
					targetValue = 0f;
					instant = true;
					playSFX = false;
				}
			}
			else
			{
				targetValue = 0f;
			}
			float fadeTime = 0f;
			// Fades happen only with an animation config. Example: activateTime 0.5 and base 0
			// with target 1 starts a 0.5 s fade; if the target already equals the base, the value
			// is reapplied immediately.
			if (!instant && ShouldAnimate)
			{
				if (targetValue > baseBrightness)
				{
					fadeTime = animationConfig.activateTime;
				}
				else if (targetValue < baseBrightness)
				{
					fadeTime = animationConfig.deactivateTime;
				}
			}
			if (fadeTime > 0f)
			{
				brightnessTime = fadeTime;
				brightnessTimer = fadeTime;
				lastBaseBrightness = baseBrightness;
				targetBaseBrightness = targetValue;
				transitionTimer = 0f;
				InTransition = true;
			}
			else
			{
				InTransition = false;
				ApplyLightBrightness(targetValue, animationData, brightnessModifier);
			}
			if (aiReactTarget)
			{
				if (instigator)
				{
					aiReactTarget.TrySetInstigator(instigator);
				}
				aiReactTarget.SetReactive(ShouldAIReact());
			}
			AppliedFlags = true;
		}

		/// <summary>
		/// Replaces every flag, not only Lit.
		/// </summary>
		public void PlayLightSourceEvent(LightSourceEvent lightSourceEvent)
		{
			SetLightFlags(lightSourceEvent.LightFlags);
			ApplyLightFlags(lightSourceEvent.InstantApply);
		}

		private float GetAnimationUpdateTime(LightSourcePriorityFlags priority)
		{
			return priority switch
			{
				LightSourcePriorityFlags.None => 0f, 
				LightSourcePriorityFlags.Low => 0f, 
				LightSourcePriorityFlags.Moderate => animationUpdateTimeSlow, 
				LightSourcePriorityFlags.High => animationUpdateTime, 
				_ => animationUpdateTime, 
			};
		}

		private float GetAnimationTransitionTime(LightSourcePriorityFlags priority)
		{
			return priority switch
			{
				LightSourcePriorityFlags.None => 0f, 
				LightSourcePriorityFlags.Low => 0f, 
				LightSourcePriorityFlags.Moderate => transitionUpdateTimeSlow, 
				LightSourcePriorityFlags.High => transitionUpdateTime, 
				_ => transitionUpdateTime, 
			};
		}

		/// <summary>
		/// Lights at Low or None priority show steady brightness, ignoring the flicker and pulse
		/// last computed.
		/// </summary>
		private float GetAnimationBrightness()
		{
			TryInitialize();
			float result = 1f;
			if (ShouldAnimate && LightPriority > LightSourcePriorityFlags.Low)
			{
				result = animationData.Brightness;
			}
			return result;
		}

		public void TurnOn(GameObject instigator)
		{
			SetLit(lit: true, instigator);
		}

		public void TurnOff(GameObject instigator)
		{
			SetLit(lit: false, instigator);
		}

		public void ToggleLit()
		{
			SetLit(!IsLit, instant: false, playFX: true);
		}

		public void ToggleLit(bool playFX)
		{
			SetLit(!IsLit, instant: false, playFX);
		}

		/// <summary>
		/// The own GameObject is passed to sounds but is not stored as the instigator.
		/// </summary>
		public void SetLit(bool lit)
		{
			SetLit(lit, base.gameObject, instant: false);
		}

		public void SetLit(bool lit, GameObject instigator)
		{
			this.instigator = instigator;
			SetLit(lit, instigator, instant: false);
		}

		/// <summary>
		/// The non-instant path already plays the douse FX; this covers instant switch-off when FX
		/// are wanted.
		/// </summary>
		public void SetLit(bool lit, bool instant, bool playFX)
		{
			SetLit(lit, base.gameObject, instant);
			if (!lit && playFX && instant)
			{
				PlayUnlitFX();
			}
		}

		/// <summary>
		/// Turn-on and turn-off sounds and the douse FX play only for non-instant changes; the loop
		/// sound follows lit state either way.
		/// </summary>
		public void SetLit(bool lit, GameObject instigator, bool instant)
		{
			if (lit)
			{
				AddLightFlags(LightSourceFlags.Lit);
			}
			else
			{
				RemoveLightFlags(LightSourceFlags.Lit);
			}
			ApplyLightFlags(instant);
			if (!instant)
			{
				if (lit)
				{
					if (soundSource && config && config.TurnOnSound)
					{
						soundSource.Play(config.TurnOnSound, instigator);
					}
				}
				else
				{
					PlayUnlitFX();
					if (soundSource && config && config.TurnOffSound)
					{
						soundSource.Play(config.TurnOffSound, instigator);
					}
				}
			}
			if (loopSource)
			{
				if (lit)
				{
					loopSource.Play(instigator);
				}
				else
				{
					loopSource.Stop(instigator != null);
				}
			}
		}

		public void SetLitInstant(bool lit)
		{
			SetLit(lit, base.gameObject, instant: true);
		}

		/// <summary>
		/// Flag only; call ApplyLightFlags for it to take effect.
		/// </summary>
		public void SetBroken(bool broken)
		{
			if (broken)
			{
				AddLightFlags(LightSourceFlags.Broken);
			}
			else
			{
				RemoveLightFlags(LightSourceFlags.Broken);
			}
		}

		private void DetachLight()
		{
			for (int i = 0; i < LightCount; i++)
			{
				LightDatas[i].transform.SetParent(null, worldPositionStays: true);
			}
		}

		/// <summary>
		/// previousBrightness is read before the fields are overwritten, so change detection
		/// compares old and new combined values. A cull fade also counts as a change.
		/// </summary>
		private void ApplyLightBrightness(float baseBrightness, LightAnimationData animationData, float brightnessModifier)
		{
			float previousBrightness = Brightness;
			this.baseBrightness = baseBrightness;
			this.animationData = animationData;
			this.brightnessModifier = brightnessModifier;
			float newBrightness = Brightness;
			bool changed = !hasApplied || newBrightness != previousBrightness || (cullMode != 0 && cullBrightnessModifier != lastCullBrightness);
			bool lit = newBrightness > 0f;
			CachedBrightness = newBrightness;
			TryInitialize();
			if (LightCount > 0)
			{
				for (int i = 0; i < LightCount; i++)
				{
					LightData lightData = LightDatas[i];
					// Lights are enabled only while lit and not fully culled; intensity scales the
					// base intensity by brightness and the cull modifier.
					lightData.light.enabled = lit && cullBrightnessModifier > 0f;
					lightData.light.intensity = MathHelper.Round(lightData.baseIntensity * newBrightness * cullBrightnessModifier, 2);
				}
			}
			if (hasRendererGroup || hasEmissiveMaterials)
			{
				// Emission uses the configured or changed color when applyColor is set, otherwise
				// each slot's captured start emission. Color.Lerp clamps, so at brightness 0.5 an
				// emission of (2,2,2) becomes (1,1,1), and brightness above 1 gives the full
				// color.
				bool applyConfigColor = config && config.emissiveSettings.applyColor;
				int rendererCount = (hasRendererGroup ? rendererGroup.RendererCount : emissiveData.Length);
				Color color = (applyConfigColor ? (HasChangedColor ? lightEmissiveColor : ((!config.emissiveSettings.useLightColor) ? config.EmissiveColor : lightColor)) : Color.black);
				for (int j = 0; j < rendererCount; j++)
				{
					PropertyBlockGroup propertyBlockGroup = (hasRendererGroup ? rendererGroup.GetPropertyBlockGroup(j) : emissiveData[j].block);
					for (int k = 0; k < propertyBlockGroup.MaterialCount; k++)
					{
						Color materialEmissiveStartColor = (hasRendererGroup ? rendererGroup.GetMaterialEmissiveStartColor(j, k) : emissiveData[j].emissiveStartColor[k]);
						if (!applyConfigColor)
						{
							color = materialEmissiveStartColor;
						}
						Color emissiveColor = ((!lit) ? Color.black : Color.Lerp(Color.black, color, newBrightness));
						propertyBlockGroup.SetColor(emissivePropID, k, emissiveColor);
					}
				}
			}
			if (particle)
			{
				particle.gameObject.SetActive(lit);
			}
			if (lightFX)
			{
				if (lit)
				{
					lightFX.Play();
				}
				else
				{
					lightFX.Stop();
				}
			}
			if (mothFX)
			{
				mothFX.gameObject.SetActive(lit);
				// The moth effect restarts only when going from dark to lit, not on every
				// brightness step.
				if (lit && (!hasApplied || previousBrightness <= 0f))
				{
					mothFX.Clear();
					mothFX.Play();
				}
				else if (!lit)
				{
					mothFX.Stop();
				}
			}
			if (flare)
			{
				flare.SetRendered(lit);
				if (lit)
				{
					// Brightness becomes a grey tint from black to white.
					Color c = Color.Lerp(Color.black, Color.white, newBrightness);
					flare.SetColorModifier(c);
					flare.SetBrightnessModifier(brightnessModifier);
				}
			}
			if (lightShaft)
			{
				Color shaftColor = lightShaft.ShaftColor;
				// The shaft keeps its own color unless the config overrides it, and is then dimmed
				// by brightness.
				if (config && config.shaftSettings.applyColor)
				{
					shaftColor = (config.shaftSettings.useLightColor ? lightColor : config.shaftSettings.color);
				}
				shaftColor = Color.Lerp(Color.black, shaftColor, newBrightness);
				lightShaft.gameObject.SetActive(lit);
				lightShaft.SetColor(shaftColor);
			}
			if (loopSource)
			{
				if (lit && !loopSource.IsPlaying)
				{
					loopSource.Play();
				}
				else if (!lit && loopSource.IsPlaying)
				{
					loopSource.Stop();
				}
			}
			if (aiReactTarget)
			{
				if (ShouldAIReact())
				{
					aiReactTarget.TrySetInstigator(instigator);
					aiReactTarget.SetReactive(reactive: true);
				}
				else
				{
					aiReactTarget.SetReactive(reactive: false);
				}
			}
			if (changed)
			{
				// Notifies the RenderManager and starts the dirty countdown.
				SetDirty(changed);
			}
			hasApplied = true;
		}

		private void SetDirty(bool dirty)
		{
			if (dirty)
			{
				RenderManager.SetLightDirty(this);
				updateFrameCount = updateFrames;
			}
			isDirty = dirty;
		}

		public bool IsVisibilityBlocked(Vector3 position, float distance, LayerMask blockLayer, Collider[] ignoreColliders)
		{
			return IsVisibilityBlocked(position, LightPosition, LightPosition - position, distance, blockLayer, ignoreColliders);
		}

		/// <summary>
		/// With an ignore list, every hit in the shared ReusableArrayHolder buffer is checked, and
		/// one hit not in the list blocks. Without a list, any hit on blockLayer blocks.
		/// </summary>
		private bool IsVisibilityBlocked(Vector3 position, Vector3 lightPosition, Vector3 directionNormalized, float distance, LayerMask blockLayer, Collider[] ignoreColliders)
		{
			if (ignoreColliders.Length > 0)
			{
				int hitCount = UnityEngine.Physics.RaycastNonAlloc(position, directionNormalized, ReusableArrayHolder.RaycastHits, distance, blockLayer);
				for (int i = 0; i < hitCount; i++)
				{
					bool ignored = false;
					for (int j = 0; j < ignoreColliders.Length; j++)
					{
						if (ignoreColliders[j] == ReusableArrayHolder.RaycastHits[i].collider)
						{
							ignored = true;
							break;
						}
					}
					if (!ignored)
					{
						return true;
					}
				}
				return false;
			}
			return UnityEngine.Physics.Raycast(position, directionNormalized, distance, blockLayer);
		}

		/// <summary>
		/// Compares against half the primary light's spotAngle whatever its type; true when there
		/// is no light.
		/// </summary>
		public bool IsWithinAngle(Vector3 position)
		{
			TryInitialize();
			if (TryGetPrimaryLight(out var light))
			{
				Transform transform = LightDatas[0].transform;
				Vector3 direction = (position - transform.position).normalized;
				if (Vector3.Angle(transform.forward, direction) > light.spotAngle * 0.5f)
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// The caller supplies the squared distance; true as soon as any one light passes.
		/// </summary>
		public bool IsWithinRange(Vector3 position, float sqrDistance, LayerMask blockLayer)
		{
			TryInitialize();
			if (LightCount > 0)
			{
				for (int i = 0; i < LightCount; i++)
				{
					if (IsWithinRange(lights[i], LightDatas[i].transform, position, sqrDistance, blockLayer))
					{
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Range and cone come from the passed light, while the spot test and line cast use the
		/// primary light's type and position.
		/// </summary>
		public bool IsWithinRange(Light light, Transform lightTr, Vector3 position, float sqrDistance, LayerMask blockLayer)
		{
			TryInitialize();
			if (sqrDistance > light.range * light.range)
			{
				return false;
			}
			if (LightType == LightType.Spot)
			{
				Vector3 direction = (position - LightPosition).normalized;
				if (Vector3.Angle(lightTr.forward, direction) > light.spotAngle * 0.5f)
				{
					return false;
				}
			}
			if (UnityEngine.Physics.Linecast(LightPosition, position, blockLayer))
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Returns 0 at zero base brightness; otherwise sums over enabled lights only.
		/// </summary>
		public float CalculateVisibility(Vector3 position, LightAttenuationFlags attenFlags, LayerMask blockLayer)
		{
			float visibility = 0f;
			if (baseBrightness <= 0f)
			{
				return visibility;
			}
			TryInitialize();
			if (LightCount > 0)
			{
				for (int i = 0; i < LightCount; i++)
				{
					if (lights[i].enabled)
					{
						visibility += CalculateVisibility(lights[i], LightDatas[i], position, attenFlags, blockLayer);
					}
				}
			}
			return visibility;
		}

		/// <summary>
		/// Mean of the color channels times intensity times the three attenuation factors. Example:
		/// white light, intensity 2, attenuation (0.5, 1, 1) gives 1.
		/// </summary>
		private float CalculateVisibility(Light light, LightData lightData, Vector3 position, LightAttenuationFlags attenFlags, LayerMask blockLayer)
		{
			float distanceSq = Vector3.SqrMagnitude(position - lightData.position);
			attenParams.position = position;
			attenParams.lightPosition = lightData.position;
			attenParams.distanceSq = distanceSq;
			attenParams.distance = Mathf.Sqrt(distanceSq);
			attenParams.rangeSq = light.range * light.range;
			attenParams.directionNormalized = GetLightDirection(lightData, position);
			attenParams.attenFlags = attenFlags;
			attenParams.blockLayer = blockLayer;
			Vector3 attenuation = CalculateAttenuation(lightData, attenParams);
			// With no ignore colliders CalculateAttenuation leaves blocking to its caller, so the
			// ray is cast here while the light still reaches the position.
			if ((attenFlags & LightAttenuationFlags.Block) != 0 && attenuation.x * attenuation.y > 0f && IsVisibilityBlocked(position, lightData.position, attenParams.directionNormalized, attenParams.distance, blockLayer, Array.Empty<Collider>()))
			{
				attenuation.z = 0f;
			}
			return (light.color.r + light.color.g + light.color.b) / 3f * light.intensity * (attenuation.x * attenuation.y * attenuation.z);
		}

		/// <summary>
		/// x is distance falloff, y the spot cone and z occlusion, each starting at 1; an early
		/// return leaves the rest at 1, so callers multiply all three. Directional lights skip
		/// distance and cone.
		/// </summary>
		public Vector3 CalculateAttenuation(LightData lightData, LightAttenuationParams attenParams)
		{
			TryInitialize();
			if (CachedBrightness <= 0f)
			{
				return Vector3.zero;
			}
			Light light = lightData.light;
			Vector3 result = Vector3.one;
			float distance = attenParams.distance;
			LightAttenuationFlags attenFlags = attenParams.attenFlags;
			LayerMask blockLayer = attenParams.blockLayer;
			Collider[] ignoreColliders = attenParams.ignoreColliders;
			if (lightData.type != LightType.Directional)
			{
				if ((attenFlags & LightAttenuationFlags.Distance) != 0)
				{
					result.x = CalculateDistanceFalloff(lightData, attenParams, attenParams.distanceSq, attenParams.rangeSq);
				}
				if (result.x <= float.Epsilon)
				{
					return result;
				}
				if (lightData.type == LightType.Spot && (attenFlags & LightAttenuationFlags.Angle) != 0)
				{
					result.y = CalculateAngleFalloff(lightData.forward, light.spotAngle, attenParams.directionNormalized);
					if (result.y <= float.Epsilon)
					{
						return result;
					}
				}
			}
			// Blocking is tested only when ignore colliders are given; without them the caller
			// casts the ray (DynamicProbeLighting through a visibility request).
			if ((attenFlags & LightAttenuationFlags.Block) != 0 && ignoreColliders != null && ignoreColliders.Length > 0 && IsVisibilityBlocked(attenParams.position, attenParams.lightPosition, attenParams.directionNormalized, distance, blockLayer, ignoreColliders))
			{
				result.z = 0f;
			}
			return result;
		}

		/// <summary>
		/// Anything at or beyond range gives 0; spot lights use the point-light curve, and
		/// directional lights give 1.
		/// </summary>
		private float CalculateDistanceFalloff(LightData lightData, LightAttenuationParams attenParams, float sqrDistance, float sqrRange)
		{
			float result = 0f;
			if (sqrDistance >= sqrRange)
			{
				return result;
			}
			TryInitialize();
			result = lightData.type switch
			{
				LightType.Point => Elnevel.Rendering.LightExtensions.GetPointLightDistanceFalloff(sqrDistance, sqrRange), 
				LightType.Spot => Elnevel.Rendering.LightExtensions.GetPointLightDistanceFalloff(sqrDistance, sqrRange), 
				LightType.Directional => 1f, 
				_ => 0f, 
			};
			return result;
		}

		/// <summary>
		/// The inner cone is 7/8 of the spot angle. Example: angle 80 gives outer cos 40° ≈ 0.766
		/// and inner cos 35° ≈ 0.819; a target 37.5° off axis gives (0.793 - 0.766) / 0.053 ≈ 0.51.
		/// The direction points toward the light, so it is negated.
		/// </summary>
		private float CalculateAngleFalloff(Vector3 forward, float spotLightAngle, Vector3 direction)
		{
			float outerCone = spotLightAngle;
			float innerCone = Mathf.Round(spotLightAngle * 7f / 8f);
			outerCone = Mathf.Cos(outerCone * ((float)Math.PI / 180f) * 0.5f);
			innerCone = Mathf.Cos(innerCone * ((float)Math.PI / 180f) * 0.5f);
			float alignment = 0f - Vector3.Dot(direction, forward);
			float fadeRange = innerCone - outerCone;
			return Mathf.Clamp01((alignment - outerCone) / fadeRange);
		}

		/// <summary>
		/// The second check hides the flare whenever required power is missing, whatever the first
		/// set.
		/// </summary>
		private void UpdateFlare(bool enabled)
		{
			if (flare)
			{
				flare.SetRendered(enabled && Brightness > 0f);
			}
			if (flare && RequirePower && (GetLightFlags() & LightSourceFlags.Powered) == 0)
			{
				flare.SetRendered(isRendered: false);
			}
		}

		private void UpdatePowerStatus(bool apply)
		{
			if (RequirePower)
			{
				if (electrical && electrical.IsPowered)
				{
					AddLightFlags(LightSourceFlags.Powered);
				}
				else
				{
					RemoveLightFlags(LightSourceFlags.Powered);
				}
			}
			if (apply)
			{
				ApplyLightFlags();
			}
		}

		private void UpdatePowerStatus()
		{
			UpdatePowerStatus(apply: true);
		}

		/// <summary>
		/// Reports whether flicker or pulse changed, so OnUpdateRenderPosition reapplies only then;
		/// unlit lights stay still.
		/// </summary>
		private bool UpdateFXAnimation(float deltaTime)
		{
			bool result = false;
			nextAnimationData = animationData;
			if (animationConfig.flicker.enabled && baseBrightness > 0f)
			{
				nextAnimationData.flicker = UpdateFlicker(animationConfig.flicker, deltaTime);
				if (nextAnimationData.flicker != animationData.flicker)
				{
					result = true;
				}
			}
			if (animationConfig.pulse.enabled && baseBrightness > 0f)
			{
				nextAnimationData.pulse = UpdatePulse(animationConfig.pulse, deltaTime);
				if (nextAnimationData.pulse != animationData.pulse)
				{
					result = true;
				}
			}
			return result;
		}

		/// <summary>
		/// On each expiry the state flips. With the field true it applies intensityMin, plays the
		/// flicker sound, hides particles and shaft, and waits timeMin–timeMax; with it false it
		/// applies intensityMax, shows them, and waits a delay from GetFlickerDelayTime.
		/// </summary>
		private float UpdateFlicker(LightAnimationConfig.FlickerSettings flickerParams, float deltaTime)
		{
			flickerTimer += deltaTime;
			if (flickerTimer >= flickerTime)
			{
				if (isFlickeredOut)
				{
					flickerTime = MathHelper.RandomFloat(flickerParams.timeMin, flickerParams.timeMax);
					if (soundSource && flickerParams.flickerSound)
					{
						soundSource.Play(flickerParams.flickerSound);
					}
				}
				else
				{
					flickerTime = GetFlickerDelayTime(flickerParams);
				}
				float intensity = (isFlickeredOut ? flickerParams.intensityMin : flickerParams.intensityMax);
				if (flare)
				{
					if (intensity > 0f)
					{
						flare.SetBrightnessModifier(intensity);
						flare.SetRendered(isRendered: true);
					}
					else
					{
						flare.SetRendered(isRendered: false);
					}
				}
				if (particle)
				{
					particle.gameObject.SetActive(!isFlickeredOut);
				}
				if (lightShaft)
				{
					lightShaft.gameObject.SetActive(!isFlickeredOut);
				}
				flickerTimer = 0f;
				isFlickeredOut = !isFlickeredOut;
				return intensity;
			}
			return animationData.flicker;
		}

		/// <summary>
		/// Example: rapidChance 0.2 picks the rapid delay range about one time in five, and the
		/// long range otherwise.
		/// </summary>
		private float GetFlickerDelayTime(LightAnimationConfig.FlickerSettings flickerParams)
		{
			float result = 0f;
			if (MathHelper.RandomFloat(0f, 1f) < flickerParams.rapidChance)
			{
				result = MathHelper.RandomFloat(flickerParams.delayRapidTimeMin, flickerParams.delayRapidTimeMax);
			}
			else
			{
				result = MathHelper.RandomFloat(flickerParams.delayLongTimeMin, flickerParams.delayLongTimeMax);
			}
			return result;
		}

		/// <summary>
		/// The sine phase maps to 0–1 to pick between min and max intensity, then the curve
		/// evaluated at the raw phase scales it. At phase 0, sin gives 0.5, the midpoint.
		/// </summary>
		private float UpdatePulse(LightAnimationConfig.PulseSettings pulseParams, float deltaTime)
		{
			pulseTimer += deltaTime * pulseParams.cycleSpeed;
			float time = (Mathf.Sin(pulseTimer) + 1f) / 2f;
			float a = Mathf.Lerp(pulseParams.intensityMin, pulseParams.intensityMax, time);
			float b = pulseParams.pulseCurve.Evaluate(pulseTimer);
			return a * b;
		}

		/// <summary>
		/// Spawns at the douse offset relative to the particle object when one is set, otherwise
		/// relative to this transform.
		/// </summary>
		public void PlayUnlitFX()
		{
			if (config && config.douseFX)
			{
				Vector3 fxPosition = ((!particle) ? tr.TransformPoint(config.douseOffset) : particle.transform.TransformPoint(config.douseOffset));
				GameObjectGenerator.Create(config.douseFX, fxPosition, tr.rotation).Play();
			}
		}

		public void ClearShadowCookie()
		{
			foreach (Light light in lights)
			{
				light.cookieSize = 0f;
			}
		}

		/// <summary>
		/// Reacts if any enabled condition holds; Changed compares against startLit, and Doused
		/// needs the light to have started burning.
		/// </summary>
		private bool ShouldAIReact()
		{
			if (aiReactFlags != 0)
			{
				if ((aiReactFlags & AIReactionLightFlags.On) != 0 && IsLit)
				{
					return true;
				}
				if ((aiReactFlags & AIReactionLightFlags.Off) != 0 && !IsLit)
				{
					return true;
				}
				if ((aiReactFlags & AIReactionLightFlags.Changed) != 0 && startLit != IsLit)
				{
					return true;
				}
				if ((aiReactFlags & AIReactionLightFlags.Broken) != 0 && IsBroken)
				{
					return true;
				}
				if ((aiReactFlags & AIReactionLightFlags.Doused) != 0 && (startLightFlags & LightSourceFlags.Burning) != 0 && !IsBurning)
				{
					return true;
				}
			}
			return false;
		}

		[Serializable]
		public class EmissiveRenderer
		{
			public Renderer renderer;

			public int emissiveIndex;
		}

		/// <summary>
		/// Combined animation factor is flicker times pulse; both start at 1.
		/// </summary>
		public struct LightAnimationData
		{
			public float flicker;

			public float pulse;

			public float Brightness => flicker * pulse;
		}

		public enum LightAnimationUpdateMode
		{
			Off = 0,
			Slow = 1,
			Normal = 2
		}

		public struct LightData
		{
			public Light light;

			public Transform transform;

			public Vector3 position;

			public Vector3 forward;

			public Color startColor;

			public LightType type;

			public float baseRange;

			public float baseIntensity;

			public float flickerMod;

			public float pulseMod;
		}

		/// <summary>
		/// Shape written by SaveData; flags are stored as their integer value.
		/// </summary>
		private struct StateData
		{
			public float brightness;

			public int flags;
		}
	}
}
