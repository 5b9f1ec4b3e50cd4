namespace Elnevel
{
    /// <summary>
    /// How a rotating handle animates: turned to its target, or sprung back.
    /// </summary>
    public enum HandleAnimationTypes
    {
        Turn,
        Spring
    }
}
