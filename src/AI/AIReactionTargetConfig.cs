/*
 * Defines, as a ScriptableObject asset, how AIs of given factions react when they notice this
 * target, together with sensing flags, sound cues, range and count limits, and betrayal rules.
 * Reactions are an ordered array searched linearly; the first entry whose faction equals the AI's
 * faction and that passes the optional door or frob filter wins, so array order sets priority when
 * one faction appears more than once. The HasReaction overloads apply the same tests as the
 * matching TryGetReaction overloads but return only whether an entry passed. ShouldCauseBetrayal
 * maps an entity type onto a bit mask of which kinds of entity trigger betrayal.
 */
using Elnevel.Entity;
using Elnevel.Entity.Sound;
using Elnevel.World;
using UnityEngine;

namespace Elnevel.AI
{
    [CreateAssetMenu(fileName = "AIReactionTarget", menuName = "Entity/AI/Reaction Target")]
    public class AIReactionTargetConfig : ScriptableObject
    {
        /// <summary>
        /// Order matters: every lookup below returns or stops at the first entry that passes.
        /// </summary>
        [SerializeField] private AIReactCondition[] reactions;

        [SerializeField] [EnumMask] private AIDetectSenseFlags senseFlags;
        [SerializeField] private EntitySoundCueParams reactionCue;
        [SerializeField] private EntitySoundCueParams investigateCue;
        
        [SerializeField] private bool playReactionOnSweep;

        [SerializeField] private float investigateRange = 5.0f;
        [SerializeField] private float detectRangeMax = -1.0f;
        
        [SerializeField] private int investigatorCountMax = -1;
        
        [SerializeField] private int actorCountMax = -1;
        
        [Header("Betrayal")]
        [SerializeField][EnumMask] private AIReactTargetBetrayalType betrayalEntity;
        [SerializeField] private bool isTemporaryBetrayal;


        public AIDetectSenseFlags SenseFlags => senseFlags;

        public EntitySoundCueParams ReactionCue => reactionCue;
        public EntitySoundCueParams InvestigateCue => investigateCue;

        public float InvestigateRange => investigateRange;
        public float DetectRangeMax => detectRangeMax;

        public int InvestigatorCountMax => investigatorCountMax;
        public int ActorCountMax => actorCountMax;

        public bool IsTemporaryBetrayal => isTemporaryBetrayal;

        /// <summary>
        /// True as soon as any reaction shares the AI's faction, whatever its reaction type or
        /// flags; an empty array gives false.
        /// </summary>
        public bool HasReaction(AIEntity ai)
        {
            int reactionCount = reactions.Length;
            if (reactionCount > 0)
            {
                for (int i = 0; i < reactionCount; i++)
                {
                    if (ai.Faction == reactions[i].Faction)
                    {
                        return true;
                    }
                }
            }

            return false;
        }
        /// <summary>
        /// Filters only door reactions: an entry whose Reaction is not exactly Door passes on
        /// faction alone, while a Door entry also needs at least one bit in common with doorFlags.
        /// E.g. an entry with two door bits set matches a query holding either one of them.
        /// </summary>
        public bool HasReaction(AIEntity ai, DoorReactionFlags doorFlags)
        {
            int reactionCount = reactions.Length;
            if (reactionCount > 0)
            {
                for (int i = 0; i < reactionCount; i++)
                {
                    if (ai.Faction == reactions[i].Faction)
                    {
                        if (reactions[i].Reaction != AIReactionFlags.Door || (reactions[i].DoorFlags & doorFlags) != 0)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Same rule as the door overload, applied to entries whose Reaction is Frob and to their
        /// FrobFlags.
        /// </summary>
        public bool HasReaction(AIEntity ai, FrobReactionFlags frobFlags)
        {
            int reactionCount = reactions.Length;
            if (reactionCount > 0)
            {
                for (int i = 0; i < reactionCount; i++)
                {
                    if (ai.Faction == reactions[i].Faction)
                    {
                        if (reactions[i].Reaction != AIReactionFlags.Frob || (reactions[i].FrobFlags & frobFlags) != 0)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the first entry for the AI's faction; reaction is null when none matches.
        /// </summary>
        public bool TryGetReaction(AIEntity ai, out AIReactCondition reaction)
        {
            int reactionCount = reactions.Length;
            if (reactionCount > 0)
            {
                for (int i = 0; i < reactionCount; i++)
                {
                    if (ai.Faction == reactions[i].Faction)
                    {
                        reaction = reactions[i];
                        return true;
                    }
                }
            }

            reaction = null;
            return false;
        }

        /// <summary>
        /// Same filter as the matching HasReaction overload, but hands back the entry that passed;
        /// a same-faction Door entry that fails the flag test is skipped, so a later entry can
        /// still match.
        /// </summary>
        public bool TryGetReaction(AIEntity ai, DoorReactionFlags doorFlags, out AIReactCondition reaction)
        {
            int reactionCount = reactions.Length;
            if (reactionCount > 0)
            {
                for (int i = 0; i < reactionCount; i++)
                {
                    if (ai.Faction == reactions[i].Faction)
                    {
                        if (reactions[i].Reaction != AIReactionFlags.Door || (reactions[i].DoorFlags & doorFlags) != 0)
                        {
                            reaction = reactions[i];
                            return true;
                        }
                    }
                }
            }

            reaction = null;
            return false;
        }

        /// <summary>
        /// Frob counterpart of the door overload above, with the same first-match rule and null on
        /// failure.
        /// </summary>
        public bool TryGetReaction(AIEntity ai, FrobReactionFlags frobFlags, out AIReactCondition reaction)
        {
            int reactionCount = reactions.Length;
            if (reactionCount > 0)
            {
                for (int i = 0; i < reactionCount; i++)
                {
                    if (ai.Faction == reactions[i].Faction)
                    {
                        if (reactions[i].Reaction != AIReactionFlags.Frob || (reactions[i].FrobFlags & frobFlags) != 0)
                        {
                            reaction = reactions[i];
                            return true;
                        }
                    }
                }
            }

            reaction = null;
            return false;
        }

        /// <summary>
        /// Only AI and Player entity types can cause betrayal, each when its own bit is set in
        /// betrayalEntity; every other type returns false.
        /// </summary>
        public bool ShouldCauseBetrayal(EntityTypes type)
        {
            switch (type)
            {
                case EntityTypes.AI:
                    return betrayalEntity.HasFlag(AIReactTargetBetrayalType.AI);
                
                case EntityTypes.Player:
                    return betrayalEntity.HasFlag(AIReactTargetBetrayalType.Player);
                
                default:
                    return false;
            }
        }

        /// <summary>
        /// Distinct bit values let the EnumMask field hold Player and AI together, e.g. a stored
        /// value of 3 makes both cases in ShouldCauseBetrayal return true.
        /// </summary>
        public enum AIReactTargetBetrayalType
        {
            None = 0,
            Player = 1,
            AI = 1 << 1
        }
    }
}
