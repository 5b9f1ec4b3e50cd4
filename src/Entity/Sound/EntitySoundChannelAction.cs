/*
 * Defines the serializable value types that name entity sounds and say where they play.
 * EntitySoundCue, EntitySoundCueId and EntitySoundCueParams each pair a cue string with a
 * UnityEngine.PropertyName built from it. Each caches that name behind a flag, so the name is made
 * on first use whenever the flag is unset, for example after Unity loads a struct whose flag and
 * cache are not serialized. EntitySoundCueParams adds a channel and index and is usually filled
 * from an EntitySoundCue. EntitySoundChannelKey is the channel/index pair used for keying, and
 * EntitySoundChannelAction is an inspector-set record of channel, cue, asset, fade and mute
 * settings read back through getters.
 */
namespace Elnevel.Entity.Sound
{
  using System;
  using System.Collections.Generic;
  using Elnevel.Sound;
  using UnityEngine;

  /// <summary>
  /// The serialized fields are set in the inspector and only read back through getters; the only
  /// thing the struct changes itself is the cached name inside soundCue.
  /// </summary>
  [Serializable]
  public struct EntitySoundChannelAction
  {
    [SerializeField] private EntitySoundChannelPlayPresets preset;
    [SerializeField] private EntitySoundChannels         channel;
    [SerializeField] private int            channelIndex;
    [SerializeField] private bool           applyChannelPreset;
    [SerializeField] private SoundPlayPresets channelPreset;
    [SerializeField] private bool           requireSoundCue;
    [SerializeField] private EntitySoundCue soundCue;
    [SerializeField] private SoundAsset     soundAsset;
    [SerializeField] private float          fadeTime;
    [SerializeField] private bool           applyIgnoreMute;
    [SerializeField] private bool           ignoreMute;

    [NonSerialized] private PropertyName soundCuePropertyName;

    public       EntitySoundChannelPlayPresets Preset              => preset;
    public       EntitySoundChannels           Channel             => channel;
    public       int              ChannelIndex        => channelIndex;
    public       bool             ApplyChannelPreset  => applyChannelPreset;
    public       SoundPlayPresets ChannelPreset       => channelPreset;
    public       bool             RequireSoundCue     => requireSoundCue;
    public       SoundAsset       SoundAsset          => soundAsset;
    public       EntitySoundCue   SoundCue            => soundCue;
    public       float            FadeTime            => fadeTime;
    public       bool             ApplyIgnoreMute     => applyIgnoreMute;
    public       bool             IgnoreMute          => ignoreMute;

    /// <summary>
    /// Copies the stored cue into the out variable and reports whether it has an id; the copy is
    /// handed out even when the result is false, and any name that HasCueId builds is cached in the
    /// caller's copy, not in this action.
    /// </summary>
    public bool TryGetSoundCue( out EntitySoundCue soundCue )
    {
      soundCue = this.soundCue;
      return soundCue.HasCueId;
    }

    /// <summary>
    /// Drops the cached PropertyName in the stored cue so the next CuePropertyName read rebuilds it
    /// from the current id; as a struct method it affects only this action instance, not copies
    /// held elsewhere.
    /// </summary>
    public void ClearPropertyData() => soundCue.ClearPropertyData();
  }

  /// <summary>
  /// Implementing IEqualityComparer as well as IEquatable lets a default instance serve as the
  /// comparer for a Dictionary or HashSet keyed on this type; both compare and hash the same two
  /// fields, so new EntitySoundChannelKey(EntitySoundChannels.Vocal) equals and hashes like new
  /// EntitySoundChannelKey(EntitySoundChannels.Vocal, 0).
  /// </summary>
  [Serializable]
  public struct EntitySoundChannelKey : IEquatable<EntitySoundChannelKey>, IEqualityComparer<EntitySoundChannelKey>
  {
    [SerializeField] private EntitySoundChannels channel;
    [SerializeField] private int            channelIndex;

    public EntitySoundChannelKey( EntitySoundChannels channel, int channelIndex )
    {
      this.channel      = channel;
      this.channelIndex = channelIndex;
    }

    public EntitySoundChannelKey( EntitySoundChannels channel ) : this( channel, 0 )
    {
    }

    /// <summary>
    /// Changing either field of a key already stored in a hashed collection changes its hash, so
    /// that entry would no longer be found through the new value.
    /// </summary>
    public EntitySoundChannels SoundChannel
    {
      readonly get => channel;
      set => channel = value;
    }

    public int SoundChannelIndex
    {
      readonly get => channelIndex;
      set => channelIndex = value;
    }

    public readonly override bool Equals( object obj ) => obj is EntitySoundChannelKey key && channel == key.channel && channelIndex == key.channelIndex;

    public readonly override int GetHashCode() => HashCode.Combine( channel, channelIndex );
    
    public readonly bool Equals( EntitySoundChannelKey x, EntitySoundChannelKey y ) => x.channel      == y.channel && x.channelIndex == y.channelIndex;

    public readonly bool Equals( EntitySoundChannelKey other ) => channel == other.channel && channelIndex == other.channelIndex;

    public readonly int GetHashCode( EntitySoundChannelKey obj ) => HashCode.Combine( obj.channel, obj.channelIndex );
  }

  /// <summary>
  /// Only cueId is serialized; the private name field and the auto-property flag are not, so a cue
  /// loaded by Unity starts with HasPropertyName false and builds its name on first access.
  /// </summary>
  [Serializable]
  public struct EntitySoundCue
  {
    [SerializeField] private string       cueId;
    private                  PropertyName cuePropertyName;

    /// <summary>
    /// Builds the name eagerly, so cues created in static tables pay that cost once at
    /// initialization.
    /// </summary>
    public EntitySoundCue( string cueId )
    {
      this.cueId        = cueId;
      cuePropertyName   = new PropertyName( cueId );
      HasPropertyName = true;
    }

    /// <summary>
    /// Reading HasCueId or CuePropertyName can write the cache, so on a temporary copy, such as a
    /// value returned from a property, the write lands on that copy only.
    /// </summary>
    public bool         HasCueId                  => HasValidCueId();
    public string       CueId                     => cueId;
    public PropertyName CuePropertyName => TryGetPropertyName();
    
    private bool HasPropertyName { get; set; }

    public void SetSoundCueId( string cueId )
    {
      this.cueId = cueId;
      
      this.cuePropertyName = new PropertyName( cueId );
      this.HasPropertyName = true;
    }

    /// <summary>
    /// Stores the given name as is, without comparing it to cueId, so callers can reuse a name they
    /// already built.
    /// </summary>
    public void SetSoundCueId( string cueId, PropertyName cuePropertyName )
    {
      this.cueId         = cueId;
      this.cuePropertyName = cuePropertyName;
      HasPropertyName  = true;
    }
    
    /// <summary>
    /// Counts the id as present once a name is cached, without rechecking the string; otherwise a
    /// non-empty id gets its name built here and reports true, so a loaded cue with id "fx_death"
    /// returns true while None returns false.
    /// </summary>
    private bool HasValidCueId()
    {
      if ( HasPropertyName )
      {
        return true;
      }

      if ( !string.IsNullOrEmpty( cueId ) )
      {
        TryGetPropertyName();
        return true;
      }

      return false;
    }

    private PropertyName TryGetPropertyName()
    {
      if ( !HasPropertyName )
      {
        cuePropertyName = new PropertyName( cueId );
        HasPropertyName = true;
      }

      return cuePropertyName;
    }

    /// <summary>
    /// Clear empties both id and cache, whereas ClearPropertyData below keeps the id and only
    /// forces the name to be rebuilt.
    /// </summary>
    public void Clear()
    {
      cueId           = string.Empty;
      cuePropertyName = default;
      HasPropertyName = false;
    }
    
    public void ClearPropertyData()
    {
      cuePropertyName = null;
      HasPropertyName = false;
    }

    public override string ToString() => cueId;

    /// <summary>
    /// Both properties return a copy of the same empty cue, so changing the returned value leaves
    /// the shared instance untouched.
    /// </summary>
    public static EntitySoundCue None  => noneParams;
    public static EntitySoundCue Empty => noneParams;

    private static readonly EntitySoundCue noneParams = new EntitySoundCue
    {
      cueId           = string.Empty,
      cuePropertyName = default,
      HasPropertyName   = false
    };
  }

  /// <summary>
  /// Inspector pairing of a cue id with its asset; IsValid checks only the id, not whether an asset
  /// is assigned.
  /// </summary>
  [Serializable]
  public struct EntitySoundCueField
  {
    [SerializeField] private string      soundCueId;
    [SerializeField] private SoundAsset  soundAsset;

    public bool      IsValid      => !string.IsNullOrEmpty( soundCueId );
    public string    SoundCueId   => soundCueId;
    public SoundAsset SoundAsset => soundAsset;
  }

  /// <summary>
  /// Same lazy name scheme as EntitySoundCue but with public fields; a default instance has the
  /// flag unset and builds its name on first read.
  /// </summary>
  public struct EntitySoundCueId
  {
    public string        cueLookupId;
    public PropertyName  cuePropertyName;
    
    public EntitySoundCueId( string cueLookupId )
    {
      this.cueLookupId  = cueLookupId;
      cuePropertyName   = new PropertyName( cueLookupId );
      HasPropertyName = true;
    }

    /// <summary>
    /// After the name is built the flag is set, so past the empty check any non-empty id reports
    /// true.
    /// </summary>
    public bool IsValid
    {
      get
      {
        if ( HasPropertyName )
        {
          return true;
        }
        
        if ( string.IsNullOrEmpty( cueLookupId ) )
        {
          return false;
        }

        TryGetPropertyName();
        return HasPropertyName;
      }
    }
    
    public string         CueLookupId => cueLookupId;
    public PropertyName   CuePropertyName   => TryGetPropertyName();
    
    private bool HasPropertyName { get; set; }

    /// <summary>
    /// Replaces only the cached name and leaves cueLookupId unchanged, so the two can describe
    /// different cues.
    /// </summary>
    public void SetSoundCueId( PropertyName  cuePropertyName )
    {
      this.cuePropertyName = cuePropertyName;
      HasPropertyName      = true;
    }

    private PropertyName TryGetPropertyName()
    {
      if ( !HasPropertyName )
      {
        cuePropertyName = new PropertyName( cueLookupId );
        HasPropertyName = true;
      }

      return cuePropertyName;
    }
    
    public void ClearPropertyData()
    {
      cuePropertyName = null;
      HasPropertyName = false;
    }
    
  }

  /// <summary>
  /// hasPropertyName is NonSerialized, so after Unity loads this struct the name is rebuilt on
  /// first read of SoundCuePropertyName; HasCueId here checks only the string, unlike
  /// EntitySoundCue.HasCueId, which also accepts a cached name.
  /// </summary>
  [Serializable]
  public struct EntitySoundCueParams
  {
    [SerializeField] private string       soundCueId;
    [SerializeField] private EntitySoundChannels soundChannel;
    [SerializeField] private int          soundChannelIndex;

    [NonSerialized] private bool         hasPropertyName;
    [NonSerialized] private PropertyName soundCuePropertyName;

    public EntitySoundCueParams( string soundCueId )
    {
      this.soundCueId     = soundCueId;
      soundCuePropertyName = new PropertyName( soundCueId );
      
      soundChannel = default;
      soundChannelIndex = 0;
      
      hasPropertyName = true;
    }

    public EntitySoundCueParams( string soundCueId, PropertyName soundCuePropertyName )
    {
      this.soundCueId   = soundCueId;
      this.soundCuePropertyName = soundCuePropertyName;
      
      soundChannel = default;
      soundChannelIndex = 0;
      
      hasPropertyName = true;
    }

    /// <summary>
    /// Reading CuePropertyName builds the name on the argument copy if needed, so every constructor
    /// leaves this instance with a cached name; channel stays default and index 0 unless the later
    /// overloads supply them.
    /// </summary>
    public EntitySoundCueParams( EntitySoundCue soundCue )
    {
      this.soundCueId   = soundCue.CueId;
      soundCuePropertyName = soundCue.CuePropertyName;
      
      soundChannel = default;
      soundChannelIndex = 0;

      hasPropertyName = true;
    }

    public EntitySoundCueParams( EntitySoundCue soundCue, EntitySoundChannels soundChannel )
    {
      this.soundCueId   = soundCue.CueId;
      soundCuePropertyName = soundCue.CuePropertyName;
      
      this.soundChannel = soundChannel;
      soundChannelIndex = 0;

      hasPropertyName = true;
    }
    
    public EntitySoundCueParams( EntitySoundCue soundCue, EntitySoundChannels soundChannel, int soundChannelIndex )
    {
      this.soundCueId   = soundCue.CueId;
      soundCuePropertyName = soundCue.CuePropertyName;
      
      this.soundChannel = soundChannel;
      this.soundChannelIndex = soundChannelIndex;

      hasPropertyName = true;
    }

    public bool HasCueId => !string.IsNullOrEmpty( soundCueId );
    public string       SoundCueId       => soundCueId;
    public PropertyName SoundCuePropertyName  => TryGetPropertyName();
    
    public EntitySoundChannels SoundChannel => soundChannel;
    public int SoundChannelIndex => soundChannelIndex;
    
    public void SetSoundCueId( string soundCueId )
    {
      this.soundCueId   = soundCueId;
      soundCuePropertyName = new PropertyName( soundCueId );
      hasPropertyName     = true;
    }

    public void SetSoundCueId( string soundCueId, PropertyName soundCuePropertyName )
    {
      this.soundCueId   = soundCueId;
      this.soundCuePropertyName = soundCuePropertyName;
      hasPropertyName     = true;
    }

    public void SetSoundCueId( EntitySoundCue soundCue )
    {
      soundCueId   = soundCue.CueId;
      soundCuePropertyName = soundCue.CuePropertyName;
      hasPropertyName     = true;
    }

    public void SetSoundChannel( EntitySoundChannels soundChannel ) => this.soundChannel = soundChannel;
    public void SetSoundChannel( EntitySoundChannels soundChannel, int soundChannelIndex ) {
      this.soundChannel = soundChannel;
      this.soundChannelIndex = soundChannelIndex;
    }

    /// <summary>
    /// Copies all four values; reading SoundCuePropertyName from the argument builds its name if
    /// absent, so this instance always ends with the flag set.
    /// </summary>
    public void SetParameters( EntitySoundCueParams soundCueParams )
    {
      soundCueId   = soundCueParams.SoundCueId;
      soundCuePropertyName = soundCueParams.SoundCuePropertyName;
      
      soundChannel = soundCueParams.SoundChannel;
      soundChannelIndex = soundCueParams.SoundChannelIndex;

      hasPropertyName = true;
    }

    private PropertyName TryGetPropertyName()
    {
      if ( !hasPropertyName )
      {
        soundCuePropertyName = new PropertyName( soundCueId );
        hasPropertyName     = true;
      }

      return soundCuePropertyName;
    }

    /// <summary>
    /// Keeps channel and index so the same slot can be reused with a new cue, while Clear below
    /// also resets the slot to default and 0.
    /// </summary>
    public void ClearSoundCueId()
    {
      soundCueId           = string.Empty;
      soundCuePropertyName = default;
      hasPropertyName      = false;
    }

    public void Clear()
    {
      soundCueId        = string.Empty;
      soundCuePropertyName = default;
      soundChannel      = default;
      soundChannelIndex = 0;
      hasPropertyName     = false;
    }

    /// <summary>
    /// Vocal is an empty cue on the Vocal channel at index 0; since the property returns a copy, a
    /// caller can call SetSoundCueId on the result to target that channel without changing the
    /// shared template.
    /// </summary>
    public static EntitySoundCueParams Vocal => vocalParams;
    public static EntitySoundCueParams None  => noneParams;

    private static readonly EntitySoundCueParams vocalParams = new EntitySoundCueParams
    {
      soundCueId        = string.Empty,
      soundCuePropertyName = default,
      
      soundChannel      = EntitySoundChannels.Vocal,
      soundChannelIndex = 0,
      hasPropertyName     = false
    };

    private static readonly EntitySoundCueParams noneParams = new EntitySoundCueParams
    {
      soundCueId        = string.Empty,
      soundCuePropertyName = default,
      
      soundChannel      = default,
      soundChannelIndex = 0,
      hasPropertyName     = false
    };
  }
}
