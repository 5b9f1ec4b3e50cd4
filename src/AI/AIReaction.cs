/*
 * ScriptableObject asset describing one AI reaction. It holds an id and priority, an ordered array
 * of states, interrupt rules with cancel properties, and exit settings such as a follow-up
 * reaction id and a cooldown. Callers rank reactions with ComparePriority and walk states by index
 * through GetState or TryGetState, both of which treat an out-of-range index as absent. OnValidate
 * clears data held by each state's cycle properties.
 */
namespace Elnevel.AI {
using Elnevel.Animation;
using Elnevel.Entity;
using Elnevel.Entity.Effects;
using UnityEngine;

[CreateAssetMenu(fileName = "AIReaction", menuName = "Entity/AI/React/Reaction")]
public class AIReaction : ScriptableObject {
    public string ReactId => reactId;
    public int Priority => priority;
    public bool StartFromFirstStateWhenLoading => startFromFirstStateWhenLoading;

    public AIReactionCancelFlags CancelFlags => cancelFlags;

    public int StateCount => states.Length;
    public string LoopAnimId => loopAnimId;
    public string ExitReactId => exitReactId;
    public float Cooldown => cooldown;

    public int CancelPropertyCount => cancelProperties.Length;
    public bool ApplyCooldownOnEndOfReaction => applyCooldownOnEndOfReaction;
    public bool ApplySearchCooldown => applySearchCooldown;

    public AnimatorPlayParameters ResumeAnimParams => resumeAnimParams;

    /// <summary>
    /// Unity calls this in the editor when the asset is loaded or a value changes; states must be
    /// non-null here because Length is read directly.
    /// </summary>
    private void OnValidate() {
        int length = states.Length;

        if (length > 0) {
            for (int i = 0; i < length; i++) {
                states[i].ClearPropertyData();
            }
        }
    }

    /// <summary>
    /// Orders higher priority first: the result is 1 when the other reaction outranks this one, so
    /// a sort using it places this one after. With this at 5, another at 8 gives 1, another at 2
    /// gives -1, and equal priorities give 0.
    /// </summary>
    public int ComparePriority(AIReaction otherReaction) {
        if (otherReaction.Priority > priority) {
            return 1;
        } else if (otherReaction.Priority < priority) {
            return -1;
        }

        return 0;
    }

    /// <summary>
    /// Returns null for negative or too-large indices instead of throwing.
    /// </summary>
    public AIReactionState GetState(int index) => (index >= 0 && index < states.Length) ? states[index] : null;

    public bool TryGetState(int index, out AIReactionState state) {
        if (index >= 0 && index < StateCount) {
            state = states[index];
            return true;
        }

        state = null;
        return false;
    }

    public bool HasCancelFlags(AIReactionCancelFlags flags) => (cancelFlags & flags) != 0;

    /// <summary>
    /// Unlike GetState there is no bounds check, so index must be from 0 to CancelPropertyCount
    /// minus 1.
    /// </summary>
    public AIReactionCancelProperty GetCancelProperty(int index) => cancelProperties[index];

    [SerializeField] private string reactId;
    [SerializeField] private int priority;

    // Sequence
    [Header("Sequence")]
    [SerializeField] private string loopAnimId;
    [SerializeField] private bool startFromFirstStateWhenLoading = false;
    [SerializeField] private AIReactionState[] states;


    // Interrupt
    [Header("Interrupt")]
    [SerializeField, EnumMask] private AIReactionCancelFlags cancelFlags;
    [SerializeField] private AIReactionCancelProperty[] cancelProperties;
    [SerializeField] private AnimatorPlayParameters resumeAnimParams;

    // Exit
    [Header("Exit")]
    [SerializeField] private string exitReactId;
    [SerializeField] private float cooldown;
    [SerializeField] private bool applyCooldownOnEndOfReaction = false;
    [SerializeField] private bool applySearchCooldown = false;
}

}
