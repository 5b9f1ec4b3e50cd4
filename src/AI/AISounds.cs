/*
 * Drives an AI entity's voice. It starts an ambient idle loop on start, plays periodic ambient
 * barks picked at random from those off cooldown, and greets nearby detected targets. OnUpdate
 * ticks the sound cue queue every frame, then counts down the bark timer and the greeting interval
 * and cooldown timers. Bark cooldowns live in a per-instance dictionary and in a static dictionary
 * shared by every AISounds, both keyed by the bark config's hash code. An ambient override, when
 * set, replaces the config's bark set and timing. Barks and greetings are gated on the entity's
 * health, sense, think and interact state and on conversations.
 */
using Elnevel.Entity;
using Elnevel.Entity.AI;
using Elnevel.Entity.Sound;
using Elnevel.Players;
using Elnevel.Sound;
using System.Collections.Generic;
using UnityEngine;

namespace Elnevel.AI
{
    public class AISounds : EntitySound
    {
        #region property
        /// <summary>
        /// The entity and config casts use "as", so they are null when the entity is not an
        /// AIEntity or the config is not an AISoundConfig.
        /// </summary>
        private AIManager AIManager => GameManager.AIManager;
        private AIEntity AIEntity => entityBehaviour as AIEntity;
        private AISoundConfig Config => config as AISoundConfig;

        private bool HasAmbientOverride { get; set; }

        /// <summary>
        /// Uses the override's bark interval while an override is set, otherwise the config's.
        /// </summary>
        private float AmbientBarkTime
        {
            get
            {
                if (!HasAmbientOverride)
                {
                    return Config.AmbientBarkTime;
                }

                return ambientOverride.AmbientBarkTime;
            }
        }

        private bool HasCreatedGreetSet { get; set; }
        private bool HasCreatedBarkList { get; set; }
        /// <summary>
        /// Static, so it covers all instances. It is set the first time any AI plays a bark that
        /// has a global cooldown.
        /// </summary>
        private static bool HasCreatedGlobalBarkData { get; set; }
        #endregion

        #region variable
        [SerializeField]
        private string customSpeakerId;

        /// <summary>
        /// GetSpeakerId fills this with the upper-cased id, so "Guard" becomes "GUARD_ID".
        /// </summary>
        private const string speakerIdFormat = "{0}_ID";

        /// <summary>
        /// Shared across all AISounds instances, so one AI playing a bark puts it on global
        /// cooldown for every other AI.
        /// </summary>
        private static Dictionary<int, AISoundCueData> globalBarkCooldownDict;

        private bool inConversation;

        private bool hasNextSoundCue;
        /// <summary>
        /// Set when a greeting starts and cleared only by StopGreet. OnUpdate uses it to decide
        /// whether to run the stop checks.
        /// </summary>
        private bool isGreeting;

        private float ambientBarkTimer;
        private float greetTimer;
        /// <summary>
        /// greetTimer spaces out failed greeting attempts, and greetCooldownTimer follows a
        /// successful greeting.
        /// </summary>
        private float greetCooldownTimer;

        private int ambientLoopIndex;
        private int animationHash;

        private AISoundCue nextSoundCue;
        private SoundParams soundParams;

        private bool muteBarks;

        /// <summary>
        /// Per-instance cooldown records, created with barkList in TryCreateBarkList.
        /// </summary>
        private Dictionary<int, AISoundCueData> barkCooldownDict;

        /// <summary>
        /// Scratch list that AmbientBark clears and refills with eligible barks on each call.
        /// </summary>
        private List<AIAmbientBarkConfig> barkList;
        private Queue<AISoundCue> soundCueQueue;
        /// <summary>
        /// Remembers every entity already greeted, so GetGreetTargetCue can choose a follow-up cue
        /// for repeat greetings.
        /// </summary>
        private HashSet<EntityBehaviour> greetSet;

        private AIEntity self;

        private float vocalPitch = 1f;

        #region ambient
        private AIAmbientVariables ambientOverride;
        #endregion        
        
        #region instigator
        private GameObject barkInstigator;
        /// <summary>
        /// Remaining barks before the instigator is cleared. Values of 0 or below are never counted
        /// down, so -1 keeps the instigator until it is replaced.
        /// </summary>
        private int barkInstigatorAlertCount;
        #endregion
        #endregion

        /// <summary>
        /// Caches the AI entity and resets the shared SoundParams. The bark list is built here only
        /// when the config itself has ambient barks; SetAmbientOverride builds it otherwise.
        /// </summary>
        protected override void OnEntityInitialize()
        {
            base.OnEntityInitialize();

            self = entityBehaviour as AIEntity;

            soundParams = SoundParams.Default;

            if (Config && Config.AmbientBarkCount > 0)
            {
                TryCreateBarkList();
            }
        }

        #region set method
        /// <summary>
        /// Idempotent: the list and the per-instance cooldown dictionary are created once and kept
        /// for later calls.
        /// </summary>
        private void TryCreateBarkList()
        {
            if (!HasCreatedBarkList)
            {
                barkList = new List<AIAmbientBarkConfig>();
                barkCooldownDict = new Dictionary<int, AISoundCueData>();

                HasCreatedBarkList = true;
            }
        }

        /// <summary>
        /// Reports no data, with a default value, until the bark list exists, so lookups work
        /// before creation.
        /// </summary>
        private bool TryGetBarkData(int barkId, out AISoundCueData cueData)
        {
            if (HasCreatedBarkList)
            {
                return barkCooldownDict.TryGetValue(barkId, out cueData);
            }

            cueData = default(AISoundCueData);
            return false;
        }

        private static void TryCreateGlobalBarkData()
        {
            if (!HasCreatedGlobalBarkData)
            {
                globalBarkCooldownDict = new Dictionary<int, AISoundCueData>();

                HasCreatedGlobalBarkData = true;
            }
        }

        private bool TryGetGlobalBarkData(int barkId, out AISoundCueData cueData)
        {
            if (HasCreatedGlobalBarkData)
            {
                return globalBarkCooldownDict.TryGetValue(barkId, out cueData);
            }

            cueData = default(AISoundCueData);
            return false;
        }
        #endregion

        #region entity behaviour
        /// <summary>
        /// Binds the sound listener to the entity and room, seeds the bark timer, and applies the
        /// config's vocal pitch to both the vocal and ambient channels.
        /// </summary>
        private void Start()
        {
            if (SoundListener)
            {
                SoundListener.SetOwner(self.gameObject);
                SoundListener.SetRoomListener(self.RoomListener);
            }

            if (config)
            {
                ambientBarkTimer = AmbientBarkTime;

                vocalPitch = Config.VocalPitch;

                SoundSource vocalSource;
                if (TryGetChannelSource(EntitySoundChannels.Vocal, out vocalSource))
                {
                    vocalSource.SetPitchModifier(vocalPitch);
                }

                SoundSource ambientSource;
                if (TryGetChannelSource(EntitySoundChannels.Ambient, out ambientSource))
                {
                    ambientSource.SetPitchModifier(vocalPitch);
                }
            }

            // The idle loop starts only if the AI is alive or has no health component, has a think
            // component, and is either without a sleep task or not in asleep mode. An AI with no
            // think component gets no loop here.
            if (!self.HasComponent(AIComponentFlags.Health) || self.Health.IsAlive)
            {
                if (self.HasComponent(AIComponentFlags.Think))
                {
                    if (!self.Think.TryGetSleepTask(out var _) || self.AIMode != AIModes.Asleep)
                    {
                        if (!IsChannelPlaying(EntitySoundChannels.Ambient))
                        {
                            // Passes a time-percent range of 0 to 0.75 for the idle cue, then
                            // clears the params so the range does not carry into later cues.
                            soundParams.timePercentMin = 0f;
                            soundParams.timePercentMax = 0.75f;
                            PlaySoundCue(AISoundCues.Ambient_Idle, EntitySoundChannels.Ambient, soundParams);
                            soundParams.Clear();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The cue queue advances even while muted; every other step is skipped when muted.
        /// </summary>
        protected override void OnUpdate(float deltaTime)
        {
            UpdateSoundCueQueue(deltaTime);

            if (isMuted)
            {
                return;
            }

            // The timer only counts down while barking is allowed, so blocked time does not count.
            // With a 10 s interval, 3 s of allowed time, 4 s blocked, then allowed again, the bark
            // comes after 7 more seconds. If AmbientBark finds nothing eligible it leaves the
            // timer at or below zero and retries next frame.
            if (ShouldAmbientBark())
            {
                if (ambientBarkTimer > 0f)
                {
                    ambientBarkTimer -= deltaTime;
                }
                else
                {
                    AmbientBark();
                }
            }

            // ShouldGreet also runs the countdowns. A successful greeting starts the cooldown; a
            // failed attempt waits the interval before trying again.
            if (ShouldGreet(deltaTime))
            {
                if (TryGreetNearbyTargets())
                {
                    greetCooldownTimer = Config.Greeting.Cooldown;
                }
                else
                {
                    greetTimer = Config.Greeting.IntervalTime;
                }
            }
            else
            {
                // While a greeting is in progress but no new one is due, it ends once the vocal
                // line finishes or the AI's state changes.
                if (isGreeting && ShouldStopGreet())
                {
                    StopGreet();
                }
            }
        }

        /// <summary>
        /// Refuses to sleep while the config or an override has ambient barks, or greeting is
        /// enabled. Otherwise the base class decides.
        /// </summary>
        protected override bool ShouldSleep()
        {
            if (Config.AmbientBarkCount > 0)
            {
                return false;
            }

            if (HasAmbientOverride && ambientOverride.AmbientBarkCount > 0)
            {
                return false;
            }

            if (Config.Greeting.Enabled)
            {
                return false;
            }

            return base.ShouldSleep();
        }

        /// <summary>
        /// Checked every frame in this order: the active bark set has barks, not muted, barks not
        /// muted, ambient channel audible, vocal channel free, alive, not alerted, not reacting,
        /// warning or searching, no door task with a target, and no local or global conversation.
        /// </summary>
        private bool ShouldAmbientBark()
        {
            if (HasAmbientOverride)
            {
                if (ambientOverride.AmbientBarkCount <= 0)
                {
                    return false;
                }
            }
            else
            {
                if (Config.AmbientBarkCount <= 0)
                {
                    return false;
                }
            }

            if (isMuted)
            {
                return false;
            }

            if (muteBarks)
            {
                return false;
            }

            SoundSource source;
            // Blocks only when an ambient source exists and its propagated volume is zero; a
            // missing ambient source does not block.
            if (TryGetChannelSource(EntitySoundChannels.Ambient, out source) && source.PropagatedVolume <= 0f)
            {
                return false;
            }

            if (IsChannelPlaying(EntitySoundChannels.Vocal))
            {
                return false;
            }

            if (self.HasComponent(AIComponentFlags.Health) && self.Health.IsDead)
            {
                return false;
            }

            if (self.HasComponent(AIComponentFlags.Sense) && self.Sense.AlertLevel > AIAlertLevel.None)
            {
                return false;
            }

            if (self.HasComponent(AIComponentFlags.Think))
            {
                if (self.Think.InReaction || self.Think.IsWarning || self.Think.IsSearching)
                {
                    return false;
                }
            }

            if (self.HasComponent(AIComponentFlags.Interact))
            {
                if (self.Interact.TryGetDoorTask(out var doorTask))
                {
                    if (doorTask.HasTarget)
                    {
                        return false;
                    }
                }
            }

            if (inConversation || AIManager.AIConversationIsActive)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Builds the eligible barks, picks one at random, plays its animation, cue and sound
        /// asset, counts down the instigator, records cooldowns, resets the timer and wakes the
        /// component. Nothing is recorded and the timer is not reset when no bark is eligible.
        /// </summary>
        public void AmbientBark()
        {
            if (IsChannelPlaying(EntitySoundChannels.Vocal))
            {
                return;
            }

            barkList.Clear();

            AIAmbientBarkConfig barkConfig;
            float time = Time.time;

            var ambient = GetAmbientVariables();
            var ambientBarkCount = ambient.AmbientBarkCount;

            int barkId = -1;

            for (int i = 0; i < ambientBarkCount; i++)
            {
                if (ambient.TryGetAmbientBark(i, out barkConfig))
                {
                    // The config's hash code is the key for both cooldown dictionaries; the same
                    // key is used when the cooldown is written below.
                    barkId = barkConfig.GetHashCode();

                    // Skips a bark that has played and whose cooldown has not passed. With a 30 s
                    // cooldown last played at 100, a call at 120 skips it (20 < 30), and one at
                    // 131 allows it.
                    if (barkConfig.Cooldown > 0f)
                    {
                        if (barkCooldownDict.TryGetValue(barkId, out var bark))
                        {
                            if (bark.hasPlayed && time - bark.lastPlayTime < barkConfig.Cooldown)
                            {
                                continue;
                            }
                        }
                    }
                    
                    // Same test against the shared record. If another AI played this bark 10 s ago
                    // and its global cooldown is 20 s, it is skipped here too.
                    if (barkConfig.GlobalCooldown > 0f)
                    {
                        if (TryGetGlobalBarkData(barkId, out var bark))
                        {
                            if (bark.hasPlayed && time - bark.lastPlayTime < barkConfig.GlobalCooldown)
                            {
                                continue;
                            }
                        }
                    }

                    // Reached only for barks off cooldown; indexes that TryGetAmbientBark rejects
                    // add nothing.
                    barkList.Add(barkConfig);
                }
            }

            if (barkList.Count > 0)
            {
                int barkIndex = MathHelper.RandomInt(0, barkList.Count);
                barkConfig = barkList[barkIndex];

                barkId = barkConfig.GetHashCode();

                // Animation properties apply whenever there is a model; the animation clip plays
                // only if the bark asks for it and yields a hash id.
                if (self.HasModel)
                {
                    self.Model.PlayAnimationProperty(barkConfig.AnimationProperties);
                }

                if (barkConfig.PlayAnimation)
                {
                    if (self.Model)
                    {
                        if (barkConfig.TryGetAnimationHashId(out animationHash))
                        {
                            self.Model.PlayAnimation(animationHash);
                        }
                    }
                }

                soundParams.Clear();
                soundParams.priority = 1;

                // A bark may define both a cue and a sound asset; each plays when present, using
                // the instigator if one is set.
                if (barkConfig.SoundCue.HasCueId)
                {
                    if (barkInstigator)
                    {
                        PlaySoundCue(barkConfig.SoundCue, soundParams, barkInstigator);
                    }
                    else
                    {
                        PlaySoundCue(barkConfig.SoundCue, soundParams);
                    }
                }

                if (barkConfig.SoundAsset)
                {
                    if (barkInstigator)
                    {
                        PlaySound(barkConfig.SoundAsset, EntitySoundChannels.Vocal, soundParams, barkInstigator);
                    }
                    else
                    {
                        PlaySound(barkConfig.SoundAsset, EntitySoundChannels.Vocal, soundParams);
                    }
                }

                // With a limit of 2, the instigator is cleared after the second bark that plays
                // while it is set.
                if (barkInstigator)
                {
                    if (barkInstigatorAlertCount > 0)
                    {
                        barkInstigatorAlertCount--;
                        
                        if (barkInstigatorAlertCount == 0)
                        {
                            SetBarkInstigator(null);
                        }
                    }
                }

                // A new record is marked as played; an existing one keeps its flag. The updated
                // record is written back to the dictionary either way.
                if (barkConfig.Cooldown > 0f)
                {
                    if (!TryGetBarkData(barkId, out var bark))
                    {
                        bark.hasPlayed = true;
                    }

                    bark.lastPlayTime = time;
                    barkCooldownDict[barkId] = bark;
                }

                if (barkConfig.GlobalCooldown > 0f)
                {
                    // The only place the shared dictionary is created, so it first exists after
                    // some AI plays a bark with a global cooldown.
                    TryCreateGlobalBarkData();

                    if (!TryGetGlobalBarkData(barkId, out var bark))
                    {
                        bark.hasPlayed = true;
                    }

                    bark.lastPlayTime = time;
                    globalBarkCooldownDict[barkId] = bark;
                }

                // The next bark waits the interval of whichever bark set is active, override or
                // config.
                ambientBarkTimer = ambient.AmbientBarkTime;

                Wake();
            }
        }

        public void SetMuteBarks(bool muted)
        {
            muteBarks = muted;
        }

        /// <summary>
        /// Passes -1, so the instigator stays until it is replaced or cleared.
        /// </summary>
        public void SetBarkInstigator(GameObject instigator)
        {
            SetBarkInstigator(instigator, -1);
        }
        
        public void SetBarkInstigator(GameObject instigator, int maxCount)
        {
            barkInstigatorAlertCount = maxCount;
            barkInstigator = instigator;
        }

        private AIAmbientVariables GetAmbientVariables()
        {
            if (HasAmbientOverride)
            {
                return ambientOverride;
            }

            return Config.Ambient;
        }

        #region set
        /// <summary>
        /// Ignores null. Makes sure the bark list exists, then starts the timer at a random point
        /// between 0.25 s and the override interval. With an 8 s interval, the first override bark
        /// comes within 0.25 to 8 s, which staggers AIs given the same override.
        /// </summary>
        public void SetAmbientOverride(AIAmbientVariables ambient)
        {
            if (ambient != null)
            {
                ambientOverride = ambient;
                HasAmbientOverride = true;

                if (ambientOverride.AmbientBarkCount > 0)
                {
                    TryCreateBarkList();
                }

                ambientBarkTimer = UnityEngine.Random.Range(0.25f, ambient.AmbientBarkTime);
            }
        }

        /// <summary>
        /// The running bark timer is left as is; the next bark simply draws from the config again.
        /// </summary>
        public void ResetAmbientOverride()
        {
            ambientOverride = null;
            HasAmbientOverride = false;
        }
        #endregion

        #region try get
        /// <summary>
        /// Picks the cue in priority order: asleep, has a target, attacking a door, searching,
        /// otherwise idle. It returns whether that cue exists, with the cue set either way.
        /// </summary>
        public bool TryGetBestAmbientCue(out EntitySoundCue soundCue)
        {
            if (self.IsAsleep)
            {
                soundCue = AISoundCues.Ambient_Sleep;
            }
            else if (self.HasComponent(AIComponentFlags.Targeting) && self.Targeting.HasTarget)
            {
                soundCue = AISoundCues.Ambient_Combat;
            }
            else if (self.HasComponent(AIComponentFlags.Interact) && self.Interact.IsAttackingDoor)
            {
                soundCue = AISoundCues.Ambient_Combat;
            }
            else if (self.HasComponent(AIComponentFlags.Think) && self.Think.IsSearching)
            {
                soundCue = AISoundCues.Ambient_Alerted;
            }
            else
            {
                soundCue = AISoundCues.Ambient_Idle;
            }

            return HasSoundCue(soundCue);
        }
        #endregion
        #endregion

        #region conversation
        /// <summary>
        /// Leaving a conversation restarts the ambient idle cue.
        /// </summary>
        public void SetInConversation(bool inConversation)
        {
            this.inConversation = inConversation;

            if (!inConversation)
            {
                PlaySoundCue(AISoundCues.Ambient_Idle);
            }
        }
        #endregion

        #region vocal
        /// <summary>
        /// Skips if the vocal channel is busy. Low morale gives the heavy grunt and high morale the
        /// light one; normal morale or no combat component gives the plain grunt.
        /// </summary>
        public void PlayGruntCue()
        {
            if (IsChannelPlaying(EntitySoundChannels.Vocal))
            {
                return;
            }

            var soundCue = AISoundCues.Vocal_Action_Grunt;

            if (self.HasComponent(AIComponentFlags.Combat))
            {
                var morale = self.Combat.MoraleLevel;

                switch (morale)
                {
                    case AIMoraleLevel.Low:
                        soundCue = AISoundCues.Vocal_Action_GruntHeavy;
                        break;

                    case AIMoraleLevel.Normal:
                        soundCue = AISoundCues.Vocal_Action_Grunt;
                        break;

                    case AIMoraleLevel.High:
                        soundCue = AISoundCues.Vocal_Action_GruntLight;
                        break;
                }
            }

            PlaySoundCue(soundCue, EntitySoundChannels.Vocal);
        }

        /// <summary>
        /// Default defers to the morale-based overload; Light and Heavy force that grunt.
        /// </summary>
        public void PlayGruntCue(AIGruntType type)
        {
            if (IsChannelPlaying(EntitySoundChannels.Vocal))
            {
                return;
            }

            EntitySoundCue soundCue = AISoundCues.Vocal_Action_Grunt;

            switch (type)
            {
                case AIGruntType.Default:
                    PlayGruntCue();
                    return;

                case AIGruntType.Light:
                    soundCue = AISoundCues.Vocal_Action_GruntLight;
                    break;

                case AIGruntType.Heavy:
                    soundCue = AISoundCues.Vocal_Action_GruntHeavy;
                    break;
            }

            PlaySoundCue(soundCue, EntitySoundChannels.Vocal);
        }
        #endregion

        #region try get
        /// <summary>
        /// A betraying player gets the traitor cue first. Otherwise the reaction comes from the AI
        /// manager for the entity's faction, and with no faction the cue is None and the result
        /// false.
        /// </summary>
        public bool TryGetTargetReactCue(EntityBehaviour targetEntity, bool isSearching, out EntitySoundCue soundCue)
        {
            bool hasSoundCue = false;

            var faction = AIEntity.Faction;

            if (targetEntity is PlayerEntity player && self.Targeting.IsBetrayer(player))
            {
                soundCue = AISoundCues.Vocal_React_Player_Traitor;
                hasSoundCue = true;
            }
            else
            {
                if (faction)
                {
                    hasSoundCue = AIManager.TryGetTargetReactCue(faction, targetEntity, isSearching, out soundCue);
                }
                else
                {
                    soundCue = EntitySoundCue.None;
                }
            }

            return hasSoundCue;
        }

        /// <summary>
        /// Returns None when the entity has no faction; otherwise the AI manager picks the kill cue
        /// for that faction and victim.
        /// </summary>
        public EntitySoundCue GetKillCue(EntityBehaviour entityBehaviour)
        {
            EntitySoundCue soundCue = EntitySoundCue.None;

            var faction = AIEntity.Faction;

            if (faction)
            {
                soundCue = AIManager.GetTargetKillCue(faction, entityBehaviour);
            }

            return soundCue;
        }
        #endregion

        #region override
        /// <summary>
        /// A cue plays only if it has an id and the AI manager allows it at this priority, which
        /// lets the manager coordinate speech across AIs.
        /// </summary>
        public override bool CanPlaySoundCue(EntitySoundCue soundCue, bool isPlaying, int priority)
        {
            return soundCue.HasCueId && AIManager.CanPlaySoundCue(soundCue, isPlaying, priority);
        }
        #endregion

        #region speaker
        /// <summary>
        /// Falls back to the config's SpeakerID when the custom id is an empty string, then
        /// upper-cases it into speakerIdFormat.
        /// </summary>
        public string GetSpeakerId()
        {
            var speakerId = (customSpeakerId != string.Empty) ? customSpeakerId : config.SpeakerID;
            speakerId = string.Format(speakerIdFormat, speakerId.ToUpper());
            return speakerId;
        }

        /// <summary>
        /// A non-empty custom id wins and is formatted by the base helper; otherwise the base class
        /// resolves the id.
        /// </summary>
        public override bool TryGetActiveSpeakerId(out string speakerId)
        {
            if (!string.IsNullOrEmpty(customSpeakerId))
            {
                speakerId = GetFormattedSpeakerId(customSpeakerId);
                return true;
            }

            return base.TryGetActiveSpeakerId(out speakerId);
        }
        #endregion

        #region greet
        /// <summary>
        /// The set is created on the first greeting and only grows; HashSet ignores duplicate adds.
        /// </summary>
        private void AddGreetTarget(EntityBehaviour target)
        {
            if (!HasCreatedGreetSet)
            {
                greetSet = new HashSet<EntityBehaviour>();
                HasCreatedGreetSet = true;
            }

            greetSet.Add(target);
        }

        private bool HasGreetTarget(EntityBehaviour target)
        {
            return HasCreatedGreetSet && greetSet.Contains(target);
        }

        /// <summary>
        /// Unlike barks, greetings are not blocked by searching or door tasks. The interval timer
        /// counts down first, then the cooldown, and each returns false while running. With a 2 s
        /// interval left, the AI waits 2 s before the cooldown is checked. When the player has a
        /// beast form component but is not in beast form, no greeting happens.
        /// </summary>
        private bool ShouldGreet(float deltaTime)
        {
            if (!Config.Greeting.Enabled)
            {
                return false;
            }

            if (IsChannelPlaying(EntitySoundChannels.Vocal))
            {
                return false;
            }

            if (self.HasComponent(AIComponentFlags.Health) && self.Health.IsDead)
            {
                return false;
            }

            if (self.HasComponent(AIComponentFlags.Sense) && self.Sense.AlertLevel > AIAlertLevel.None)
            {
                return false;
            }

            if (self.HasComponent(AIComponentFlags.Think))
            {
                if (self.Think.InReaction || self.Think.IsWarning)
                {
                    return false;
                }
            }

            if (inConversation)
            {
                return false;
            }

            if (greetTimer > 0f)
            {
                greetTimer -= deltaTime;
                return false;
            }
            else
            {
                if (greetCooldownTimer > 0f)
                {
                    greetCooldownTimer -= deltaTime;
                    return false;
                }
            }

            var player = GameManager.Player;
            if (player)
            {
                if (player.HasComponent(EntityComponentFlags.BeastForm) && !player.BeastForm.InBeastForm)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns true once the vocal line has stopped, or when the AI has died, is alerted or is
        /// reacting.
        /// </summary>
        public bool ShouldStopGreet()
        {
            if (!IsChannelPlaying(EntitySoundChannels.Vocal))
            {
                return true;
            }

            if (self.HasComponent(AIComponentFlags.Health) && self.Health.IsDead)
            {
                return true;
            }

            if (self.HasComponent(AIComponentFlags.Sense) && self.Sense.AlertLevel > AIAlertLevel.None)
            {
                return true;
            }

            if (self.HasComponent(AIComponentFlags.Think) && self.Think.InReaction)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Clears the greeting flag and turns off the speaking motion on the model.
        /// </summary>
        private void StopGreet()
        {
            isGreeting = false;

            if (self.Model)
            {
                self.Model.SetAnimationSpeakMotion(false, false);
            }
        }

        /// <summary>
        /// Takes the most-detected target within the configured contact time. Its sight level must
        /// exceed the minimum, it must resolve to an entity that passes the target filter, and it
        /// must be within range. Range is compared squared: a 6 m range allows a squared distance
        /// up to 36. A target out of range returns false, so the caller waits the interval.
        /// </summary>
        private bool TryGreetNearbyTargets()
        {
            bool greeted = false;

            if (self.HasComponent(AIComponentFlags.Sense))
            {
                if (self.Sense.TryGetMostDetected(Config.Greeting.DetectSortFlags, Config.Greeting.ContactTimeMax, out var result))
                {
                    if (result.sightLevel > Config.Greeting.SightLevelMin)
                    {
                        GameObject targetObject = result.target;

                        float range = Config.Greeting.RangeMax;
                        float rangeSqr = range * range;

                        EntityBehaviour targetEntity;

                        if (targetObject.TryFindEntity(out targetEntity) && Config.Greeting.TargetFilter.AllowEntityTarget(targetEntity, self))
                        {
                            if (Vector3.SqrMagnitude(targetEntity.Position - self.Position) > rangeSqr)
                            {
                                return greeted;
                            }

                            var soundCue = GetGreetTargetCue(targetEntity);

                            // Asks the AI manager whether the cue may play, then plays it on the
                            // vocal channel with the target as instigator and priority 1.
                            if (AIManager.CanPlaySoundCue(soundCue))
                            {
                                soundParams.Clear();
                                soundParams.instigator = targetObject;
                                soundParams.priority = 1;

                                PlaySoundCue(soundCue, EntitySoundChannels.Vocal, soundParams);

                                // Recording the target makes the next greeting to it use the
                                // follow-up cue.
                                if (!HasGreetTarget(targetEntity))
                                {
                                    AddGreetTarget(targetEntity);
                                }

                                if (self.HasModel)
                                {
                                    self.Model.SetAnimationSpeakMotion(true, false);
                                }

                                isGreeting = true;
                                greeted = true;
                            }
                        }
                    }
                }
            }

            return greeted;
        }

        /// <summary>
        /// A player gets the greet cue the first time and the react cue afterwards. An AI gets the
        /// same ally cue either way, and any other entity type gets None.
        /// </summary>
        private EntitySoundCue GetGreetTargetCue(EntityBehaviour target)
        {
            EntitySoundCue soundCue;

            var entityType = target.EntityType;
            var hasGreeted = HasGreetTarget(target);

            switch (entityType)
            {
                case EntityTypes.AI:
                    soundCue = hasGreeted ? AISoundCues.Vocal_Greet_Ally_Disguise : AISoundCues.Vocal_Greet_Ally_Disguise;
                    break;

                case EntityTypes.Player:
                    soundCue = (hasGreeted) ? AISoundCues.Vocal_React_Player_Disguise : AISoundCues.Vocal_Greet_Player_Disguise;
                    break;

                default:
                    soundCue = EntitySoundCue.None;
                    break;
            }

            return soundCue;
        }
        #endregion

        #region sound
        /// <summary>
        /// The play time is reported to the AI manager only when the source's target propagated
        /// volume is above zero, so inaudible cues are not recorded there.
        /// </summary>
        protected override void OnPlaySoundCue(EntitySoundCue soundCue, SoundSource soundSource, float time)
        {
            if (soundSource.TargetPropagateVolume > 0f)
            {
                AIManager.SetSoundCuePlayTime(soundCue, time);
            }
        }
        #endregion
    }
}
