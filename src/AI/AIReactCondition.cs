/*
 * Serializable rule that pairs a faction and alert level with a reaction mode. It also carries
 * door and frob reaction flags, whether a search is required or cancelled, and optional overrides
 * for the reaction and investigate sound cues. Instances come either from the inspector or from
 * the constructor, and are read through getters only.
 */
namespace Elnevel.AI {

using Elnevel.Entity;
using Elnevel.Entity.Sound;
using Elnevel.World;
using System;
using UnityEngine;

[Serializable]
public class AIReactCondition {
    /// <summary>
    /// The constructor sets door flags but not frob flags, which keep the enum's zero value. Both
    /// sound cue overrides start as EntitySoundCueParams.None, a search is required, and search
    /// cancelling is off.
    /// </summary>
    public AIReactCondition(AIFaction faction, AIAlertLevel alertLevel, AIReactionFlags reaction,
        DoorReactionFlags doorFlags) {

        this.faction = faction;
        this.alertLevel = alertLevel;
        this.reaction = reaction;
        this.doorReactionFlag = doorFlags;
        overrideReactionCue = EntitySoundCueParams.None;
        overrideInvestigateCue = EntitySoundCueParams.None;
        requireSearch = true;
        cancelSearch = false;
    }

    public AIFaction Faction => faction;

    public AIReactionFlags Reaction => reaction;

    public AIAlertLevel AlertLevel => alertLevel;

    public DoorReactionFlags DoorFlags => doorReactionFlag;

    public FrobReactionFlags FrobFlags => frobReactionFlag;

    public bool RequireSearch => requireSearch;

    public bool CancelSearch => cancelSearch;

    public EntitySoundCueParams OverrideReactionCue => overrideReactionCue;

    public EntitySoundCueParams OverrideInvestigateCue => overrideInvestigateCue;

    [SerializeField] private AIFaction faction;
    [SerializeField] private AIAlertLevel alertLevel;
    [SerializeField, EnumMask] private DoorReactionFlags doorReactionFlag;
    [SerializeField, EnumMask] private FrobReactionFlags frobReactionFlag;
    /// <summary>
    /// Inspector-created instances start with requireSearch false, while the constructor sets it to
    /// true.
    /// </summary>
    [SerializeField] private bool requireSearch;
    [SerializeField] private bool cancelSearch;
    [SerializeField] private EntitySoundCueParams overrideReactionCue;
    [SerializeField] private EntitySoundCueParams overrideInvestigateCue;
    /// <summary>
    /// The Normal default only applies to inspector-created instances; the constructor overwrites
    /// it with its argument.
    /// </summary>
    [SerializeField] private AIReactionFlags reaction = AIReactionFlags.Normal;
}

}
