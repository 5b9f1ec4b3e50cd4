namespace Elnevel.Rendering
{
    /// <summary>
    /// How often dynamic probe lighting updates; zero means it is not forced.
    /// </summary>
    public enum LightProbePriorityFlags
    {
    }
}
