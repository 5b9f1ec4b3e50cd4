/*
 * Pairs a reaction id with a sound cue and a completion AIEvent, each exposed through a read-only
 * property.
 */
namespace Elnevel.AI {
using UnityEngine;

public class AIReactionConcept {

    public string ReactionId => reactionId;
    public AISoundCue SoundCue => soundCue;
    public AIEvent OnComplete => OnCompleteEvent;

    [SerializeField] private string reactionId;
    [SerializeField] private AISoundCue soundCue;

    private AIEvent OnCompleteEvent;

}

}
