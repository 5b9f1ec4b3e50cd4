using System;

namespace Elnevel
{
    /// <summary>
    /// Shows a flags enum field as a mask of check boxes in the inspector.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class EnumMaskAttribute : Attribute
    {
    }

    /// <summary>
    /// Shows a flags enum field as a flag picker in the inspector.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class EnumFlagAttribute : Attribute
    {
    }

    /// <summary>
    /// Marks an object field that must be assigned; the inspector flags it while empty.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class RequiredObjectAttribute : Attribute
    {
    }

    /// <summary>
    /// Shows a Vector2 field as a range slider between min and max (x is the low end, y the high
    /// end).
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class MinMaxSliderAttribute : Attribute
    {
        public readonly float min;
        public readonly float max;

        public MinMaxSliderAttribute(float min, float max)
        {
            this.min = min;
            this.max = max;
        }
    }
}

namespace Elnevel.Entity
{
    /// <summary>
    /// Shows a field in the inspector without letting it be edited. Declared here rather than in
    /// Elnevel so that job structs using Unity.Collections.ReadOnly keep that meaning.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class ReadOnlyAttribute : Attribute
    {
    }
}
