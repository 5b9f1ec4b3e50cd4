// Stand-in for FullSerializer's attributes fsObject, fsProperty and fsIgnore (FullSerializer JSON library).
using System;

namespace FullSerializer
{
    /// <summary>Marks a serialized type; a version string is written as "$version".</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public sealed class fsObjectAttribute : Attribute
    {
        public string VersionString;
        public Type[] PreviousModels;

        public fsObjectAttribute() { }

        public fsObjectAttribute(string versionString, params Type[] previousModels)
        {
            VersionString = versionString;
            PreviousModels = previousModels;
        }
    }

    /// <summary>Serializes a non-public field, optionally under another name.</summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public sealed class fsPropertyAttribute : Attribute
    {
        public string Name;

        public fsPropertyAttribute() : this(string.Empty) { }
        public fsPropertyAttribute(string name) { Name = name; }
    }

    /// <summary>Leaves a field out of serialization.</summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public sealed class fsIgnoreAttribute : Attribute { }
}
