using System;

namespace BetterHammer.Core
{
    /// <summary>
    /// Marks a config-driven feature class. <c>Name</c> is the feature's name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    internal sealed class FeatureAttribute : Attribute
    {
        public FeatureAttribute(string name) { Name = name; }

        /// <summary>
        /// Set only by the constructor. Nothing checks it for null or empty.
        /// </summary>
        public string Name { get; }
    }
}
