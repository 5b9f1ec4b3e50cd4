/*
 * Turns captioned sounds into on-screen text lines, using a small pool of caption channels held in
 * the caption window. DisplayCaption builds the pool on its first call and looks up localized text
 * by the sound's caption id. It then picks a channel in this order: the speaker's own channel if
 * it is still playing, then any idle channel, then one that CanOverride accepts for the sound's
 * mode and priority. channelDict maps speaking objects to channels, so one speaker keeps updating
 * the same line. ClearChannel and ClearChannels stop playback and drop those mappings.
 */
using Elnevel.UI;
using Elnevel.Sound;
using Elnevel.Entity;
using Elnevel.Entity.AI;
using TMPro;
using UnityEngine;
using System.Collections.Generic;
using Elnevel.AI;
using Elnevel.Entity.Sound;

namespace Elnevel.Languages {
    public class CaptionManager : MonoBehaviour {
        #region SERIALIZED_VARIABLES
        [SerializeField] private CaptionConfig config;
        /// <summary>
        /// Number of channels CreateChannels instantiates. ClearChannels also loops up to this
        /// count rather than over channelList.
        /// </summary>
        [SerializeField] private int channelCount = 3;
        #endregion

        #region PRIVATE_VARIABLES
        /// <summary>
        /// Builds per-clip ids from the caption id and a 1-based clip number; caption id "GREET"
        /// with clipIndex 2 gives "GREET_3".
        /// </summary>
        private const string captionFormat = "{0}_{1}";
        /// <summary>
        /// Written by SetCaptionMode and read only by ShouldShowCaption; DisplayCaption uses the
        /// sound's own CaptionType in a local of the same name.
        /// </summary>
        private CaptionMode captionMode;
        private List<CaptionChannel> channelList;
        private Dictionary<GameObject, CaptionChannel> channelDict;
        #endregion

        #region REFERENCES
        private CaptionWindow captionWindow;
        #endregion

        #region GETTERS
        private LanguageManager LanguageManager => GameManager.LanguageManager;
        /// <summary>
        /// Stays false until the first DisplayCaption call builds the pool. Until then every
        /// channel lookup returns false and the assign and clear methods do nothing.
        /// </summary>
        private bool HasChannels { get; set; }
        #endregion

        #region MONOBEHAVIOUR_METHODS
        private void Awake() {
            // CreateChannel attaches channels only if this lookup found a window.
            captionWindow = GameManager.UIManager.GetWindow<CaptionWindow>( UIWindowTypes.Caption );
        }
        #endregion

        #region CHANNEL_MANAGEMENT
        private void CreateChannels() {
            // Each call replaces the list and map, so earlier channels and owner mappings are no
            // longer tracked.
            channelList = new List<CaptionChannel>();
            channelDict = new Dictionary<GameObject, CaptionChannel>();
            for( int i = 0; i < channelCount; i++ ) {
                CreateChannel();
            }
            HasChannels = true;
        }

        private CaptionChannel CreateChannel() {
            // Each channel is an instance of the config prefab, parented under the window, then
            // hidden until it plays.
            CaptionChannel newChannel = Instantiate( config.ChannelPrefab );
            channelList.Add( newChannel );
            if( captionWindow ) {
                captionWindow.AttachChannel( newChannel );
            }
            newChannel.Hide();
            return newChannel;
        }

        /// <summary>
        /// Returns the first idle channel in list order, so channels earlier in the list are reused
        /// first.
        /// </summary>
        public bool TryGetOpenChannel( out CaptionChannel channel ) {
            if( HasChannels ) {
                for( int i = 0; i < channelList.Count; i++ ) {
                    if( !channelList[ i ].IsPlaying ) {
                        channel = channelList[ i ];
                        return true;
                    }
                }
            }
            channel = null;
            return false;
        }

        /// <summary>
        /// The override rule is up to each channel's CanOverride; the first channel that accepts
        /// the mode and priority wins.
        /// </summary>
        public bool TryGetOverrideChannel( CaptionMode captionMode, int priority, out CaptionChannel channel ) {
            if( HasChannels ) {
                for( int i = 0; i < channelList.Count; i++ ) {
                    if( channelList[ i ].CanOverride( captionMode, priority ) ) {
                        channel = channelList[ i ];
                        return true;
                    }
                }
            }
            channel = null;
            return false;
        }

        /// <summary>
        /// Sets the channel's owner, then updates channelDict so the owner maps to this channel.
        /// </summary>
        public void AssignOwnerToChannel( GameObject owner, CaptionChannel channel ) {
            if( HasChannels ) {
                channel.SetOwner( owner );
                // Forget any other owner still mapped to this channel, so it cannot reuse it later.
                GameObject previousOwner = null;
                bool hasPreviousOwner = false;
                foreach( KeyValuePair<GameObject, CaptionChannel> pair in channelDict ) {
                    // The other owner is only noted here and removed after the loop, because
                    // changing a Dictionary while enumerating it throws. The owner passed in is
                    // skipped by reference, so its own entry is kept.
                    if( pair.Value == channel && !ReferenceEquals( pair.Key, owner ) ) {
                        previousOwner = pair.Key;
                        hasPreviousOwner = true;
                        break;
                    }
                }
                if( hasPreviousOwner ) {
                    channelDict.Remove( previousOwner );
                }
                // An owner maps to only one channel; an existing entry is moved to the new channel
                // rather than added twice.
                if( channelDict.ContainsKey( owner ) ) {
                    channelDict[ owner ] = channel;
                } else {
                    channelDict.Add( owner, channel );
                }
            }
        }

        public bool TryGetChannelByOwner( GameObject owner, out CaptionChannel channel ) {
            // Dictionary lookup with a null key throws, so callers check the owner before calling.
            if( HasChannels && channelDict.TryGetValue( owner, out channel ) ) {
                return true;
            }
            channel = null;
            return false;
        }

        public void ClearChannelOwner( GameObject owner ) {
            if( HasChannels ) {
                // Drops only the mapping; stopping the channel and clearing its owner are left to
                // the caller, as ClearChannel does.
                channelDict.Remove( owner );
            }
        }
        #endregion

        #region CAPTION_FUNCTIONALITY
        /// <summary>
        /// Sets the current captioning mode.
        /// </summary>
        public void SetCaptionMode( CaptionMode captionMode ) {
            this.captionMode = captionMode;
        }

        /// <summary>
        /// Returns true if the given sound should be captioned.
        /// </summary>
        public bool ShouldShowCaption( SoundAsset soundAsset ) {
            // Sounds not flagged as captioned are never shown, whatever the mode.
            if( !soundAsset.Captioned ) { return false; }

            bool shouldShowCaption;
            // The mode works as a threshold on the sound's CaptionType flags. Dialogue mode shows
            // only dialogue-flagged sounds, Bark mode shows bark or dialogue sounds, and None or
            // any other value shows nothing. Example: a Bark-only sound is hidden in Dialogue mode
            // and shown in Bark mode.
            switch( captionMode ) {
                default:
                case CaptionMode.None:
                    shouldShowCaption = false;
                    break;
                case CaptionMode.Dialogue:
                    shouldShowCaption = ( soundAsset.CaptionType & CaptionMode.Dialogue ) != 0;
                    break;
                case CaptionMode.Bark:
                    shouldShowCaption
                        = ( soundAsset.CaptionType & CaptionMode.Bark ) != 0
                        || ( soundAsset.CaptionType & CaptionMode.Dialogue ) != 0;
                    break;
            }
            return shouldShowCaption;
        }

        /// <summary>
        /// Displays the given caption.
        /// </summary>
        public void DisplayCaption( GameObject owner, SoundAsset soundAsset, AudioClip audioClip, int clipIndex ) {
            if( !HasChannels ) {
                // The pool is built on first display rather than in Awake.
                CreateChannels();
            }

            // The id is upper-cased before lookup. A suffix is added only when the asset has more
            // than one clip, so single-clip sounds use the bare id.
            string contentId = soundAsset.CaptionId.ToUpper();
            string soundClipId = soundAsset.ClipCount > 1
                ? string.Format( captionFormat, contentId, clipIndex + 1 )
                : contentId;

            // Try to get content from language
            if( !LanguageManager.TryGetLocalizedContent( LanguageDataTypes.Dialogue, LanguageElementTypes.None, soundClipId, out string content ) ) {
                // With no localized text for the id, the sound plays without a caption and no
                // channel is touched.
                return;
            }

            // Assess params
            CaptionMode captionMode = soundAsset.CaptionType;
            int priority = soundAsset.CaptionPriority;
            // The caption lasts exactly as long as the audio clip.
            float duration = audioClip.length;

            // Get required channel
            EntityBehaviour ownerEntity = null;
            // Only owners that are alive and resolve to an entity count as owners. Ownerless
            // captions never get a channel mapped and so never reuse a line.
            bool hasOwner = owner && owner.TryFindEntity( out ownerEntity );

            // && binds tighter than ||, so this reads as (speaker's channel is still playing) or
            // (an idle channel exists) or (an overridable channel exists). A speaker whose
            // previous line has finished competes for channels like anyone else. Each later Try
            // call overwrites channel, so the one that succeeds supplies it.
            if( hasOwner
                && TryGetChannelByOwner( owner, out CaptionChannel channel )
                && channel.IsPlaying
                || TryGetOpenChannel( out channel )
                || TryGetOverrideChannel( captionMode, priority, out channel ) ) {

                // Call OpenWindow just in case the caption window has closed
                captionWindow.OpenWindow();
                // The channel object is made active before Play.
                channel.gameObject.SetActive( true );

                // Fallbacks for owners without an entity: no speaker name, and a Neutral relation
                // for choosing colors.
                string speakerName = string.Empty;
                AIRelationType relation = AIRelationType.Neutral;
                TMP_ColorGradient speakerNameGradient, speakerContentGradient;

                // Repeats the entity lookup done for hasOwner and gives the same result.
                if( owner && owner.TryFindEntity( out ownerEntity ) ) {

                    // Try to get speaker's name if the owner has a sound supervisor
                    string speakerNameId = string.Empty;
                    if( ownerEntity.TryGetComponent<EntitySound>( EntityComponentFlags.Sound, out EntitySound entitySound ) ) {
                        // Name id comes from the entity's sound component, if it has one.
                        speakerNameId = entitySound.GetActiveSpeakerId();
                    }

                    // Try to get relationship if it's an AI
                    if( ownerEntity is AIEntity ai ) {
                        // The speaker's relation to the player selects the content color below.
                        relation = ai.GetRelationship( GameManager.Player );
                    }

                    // Try to get localized speaker name
                    LanguageManager.TryGetLocalizedContent( LanguageDataTypes.Dialogue, LanguageElementTypes.None, speakerNameId, out speakerName );
                }

                // The content colors fall back on the config if nothing else can be found
                speakerNameGradient = config.SpeakerNameGradient;
                // Name color always comes from the config. Content color is replaced when a mode
                // config exists for this mode and relation.
                speakerContentGradient = config.SpeakerContentGradient;

                // Try to get the content gradient for the owner's AI relation in the given captioning mode
                if( config.TryGetModeConfig( captionMode, relation, out CaptionConfig.CaptionModeConfig captionModeConfig ) ) {
                    speakerContentGradient = captionModeConfig.ColorGradient;
                }

                // The owner is mapped only after a channel is chosen, so a later line from the
                // same speaker can find it.
                if( hasOwner ) {
                    // Assign owner to captioning channel
                    AssignOwnerToChannel( owner, channel );
                }

                // Play caption
                channel.Play( speakerName, speakerNameGradient, content, speakerContentGradient, captionMode, priority, duration );
            }
        }

        /// <summary>
        /// Its parameter matches the Health.OnKilled handler shape, and it removes itself from that
        /// event on AI owners so it runs once per death.
        /// </summary>
        public void ClearChannel( DamageEventInfo damageEvent ) {
            CaptionChannel channel;
            // The bool cast uses Unity's alive check, so destroyed targets are skipped along with
            // null ones.
            if( ( bool )damageEvent.target && TryGetChannelByOwner( damageEvent.target, out channel ) ) {

                // Check entity has health and unlisten from the OnKill action
                if( damageEvent.target.TryFindEntity<AIEntity>( out AIEntity ai ) ) {
                    if( ai.HasComponent( AIComponentFlags.Health ) ) {
                        ai.Health.OnKilled -= ClearChannel;
                    }
                }

                // Clear the owner from the channel, stop playing, and clear owner
                ClearChannelOwner( damageEvent.target );
                // Removes the mapping, then stops playback, then clears the channel's own owner.
                channel.Stop();
                channel.ClearOwner();
            }
        }
        #endregion
        /// <summary>
        /// Stops every playing channel and forgets all owner mappings. Channels stay in the pool
        /// for reuse.
        /// </summary>
        public void ClearChannels() {
            if( HasChannels ) {
                for( int i = 0; i < channelCount; i++ ) {
                    if( channelList[ i ].IsPlaying ) {
                        channelList[ i ].Stop();
                    }
                }
                channelDict.Clear();
            }
        }

        #region DEPRECATED
        /// <summary>
        /// Ranks two captions. A dialogue-flagged caption beats a non-dialogue one whatever the
        /// priority; otherwise the higher priority wins. Returns 1 if the first ranks higher, -1 if
        /// lower, 0 on a tie. Example: (Bark, 5) against (Dialogue, 1) gives -1.
        /// </summary>
        private int ComparePriority( CaptionMode c1, int p1, CaptionMode c2, int p2 ) {
            if( ( c1 & CaptionMode.Dialogue ) != 0 && ( c2 & CaptionMode.Dialogue ) == 0 ) { // Is dialogue and other is not
                return 1;
            }
            if( ( c2 & CaptionMode.Dialogue ) != 0 && ( c1 & CaptionMode.Dialogue ) == 0 ) { // Is dialogue and other is not
                return -1;
            }
            if( p1 > p2 ) {
                return 1;
            }
            if( p2 > p1 ) {
                return -1;
            }
            return 0;
        }
        #endregion
    }
}
