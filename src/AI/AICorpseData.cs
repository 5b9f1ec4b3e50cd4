/*
 * Enums for a corpse's state and for the kind of body part.
 */
namespace Elnevel.AI
{
    public enum AICorpseStates
    {
        Dying,
        Default,
        Wall
    }

    public enum AICorpseTypes
    {
        Body,
        Head,
        Limb,
        Giblets
    }
}
