/*
 * Maps cue ids to SoundAsset values, filled lazily from the inspector's customCues array plus any
 * cues a subclass adds in AddDefinedSoundCues. Each entry goes into two dictionaries, one keyed by
 * PropertyName and one by the raw string, and every lookup builds them first while isInitialized
 * is false. ClearData empties them so the next lookup rebuilds from current data.
 */
namespace Elnevel.Entity.Sound
{
  using System;
  using System.Collections.Generic;
  using Elnevel.Sound;
  using UnityEngine;

  [CreateAssetMenu( fileName = "EntitySoundLibrary", menuName = "Entity/Sound/Sound Library" )]
  public class EntitySoundLibrary : ScriptableObject
  {
    [SerializeField] private EntitySoundCueField[] customCues;

    [NonSerialized] private bool isInitialized;
    [NonSerialized] private Dictionary<PropertyName, SoundAsset> assetPropertyDict;
    [NonSerialized] private Dictionary<string, SoundAsset> assetLookupDict;

    /// <summary>
    /// Custom entries are added before defined ones; Dictionary.Add throws on a repeated key, so an
    /// id listed twice, or a defined cue reusing a custom id, stops the build before isInitialized
    /// is set, and the next lookup starts over with fresh dictionaries.
    /// </summary>
    public void BuildData()
    {
      assetPropertyDict = new Dictionary<PropertyName, SoundAsset>();
      assetLookupDict   = new Dictionary<string, SoundAsset>();
      
      if ( customCues.Length > 0 )
      {
        for ( int iCue = 0; iCue < customCues.Length; iCue++ )
        {
          if ( string.IsNullOrEmpty( customCues[iCue].SoundCueId ) )
          {
            continue;
          }
          
          AddSoundCue( customCues[iCue].SoundCueId, customCues[iCue].SoundAsset );
        }
      }
      AddDefinedSoundCues();
      
      isInitialized = true;
    }

    protected virtual void AddDefinedSoundCues() { }

    /// <summary>
    /// Entries whose asset is null are skipped, so HasSoundCue and TryGetSound report false for
    /// those ids.
    /// </summary>
    protected void AddSoundCue( string cueLookupId, SoundAsset soundAsset )
    {
      if ( soundAsset == null )
      {
        return;
      }
      
      assetPropertyDict.Add( new PropertyName( cueLookupId ), soundAsset );
      assetLookupDict.Add( cueLookupId, soundAsset );
    }

    protected void AddSoundCue( EntitySoundCue soundCue, SoundAsset soundAsset )
    {
      if ( soundAsset == null )
      {
        return;
      }
      
      assetPropertyDict.Add( soundCue.CuePropertyName, soundAsset );
      assetLookupDict.Add( soundCue.CueId, soundAsset );
    }

    /// <summary>
    /// Goes through the cue's PropertyName, so a cue without a cached name gets one built on the
    /// passed copy before the lookup.
    /// </summary>
    public bool HasSoundCue( EntitySoundCue soundCue )
    {
      return HasSoundCue( soundCue.CuePropertyName );
    }

    public bool HasSoundCue( PropertyName propertyName )
    {
      if ( !isInitialized )
      {
        BuildData();
      }
      
      return assetPropertyDict.ContainsKey( propertyName );
    }

    public bool HasSoundCue( string lookupId )
    {
      if ( !isInitialized )
      {
        BuildData();
      }
      
      return assetLookupDict.ContainsKey( lookupId );
    }

    public bool TryGetSound( EntitySoundCue soundCue, out SoundAsset soundAsset )
    {
      return TryGetSound( soundCue.CuePropertyName, out soundAsset );
    }

    public bool TryGetSound( PropertyName propertyName, out SoundAsset soundAsset )
    {
      if ( !isInitialized )
      {
        BuildData();
      }
      
      return assetPropertyDict.TryGetValue( propertyName, out soundAsset );
    }

    public bool TryGetSound( string lookupId, out SoundAsset soundAsset )
    {
      if ( !isInitialized )
      {
        BuildData();
      }
      
      return assetLookupDict.TryGetValue( lookupId, out soundAsset );
    }

    /// <summary>
    /// Empties the dictionaries only when they were built, since they are null before the first
    /// BuildData.
    /// </summary>
    public void ClearData()
    {
      if ( isInitialized )
      {
        assetPropertyDict.Clear();
        assetLookupDict.Clear();
      }

      isInitialized = false;
    }
    
  }

}
