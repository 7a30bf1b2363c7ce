/*
 * Declares internal copies of compiler-support types under their System.Runtime.CompilerServices
 * names. The compiler looks for these to enable init accessors, required members, module
 * initializers, interpolated-string handlers and overload priorities. Declaring them here lets
 * those language features compile against frameworks that lack the types. Apart from storing
 * constructor arguments, none of them contains behavior.
 */
using System.Diagnostics.CodeAnalysis;

namespace System.Runtime.CompilerServices
{
    [ExcludeFromCodeCoverage]
    [AttributeUsage(AttributeTargets.All, AllowMultiple = true, Inherited = false)]
    internal sealed class CompilerFeatureRequiredAttribute : Attribute
    {
        /// <summary>
        /// Holds the name of the compiler feature that a consumer must support.
        /// </summary>
        public string FeatureName { get; }

        public CompilerFeatureRequiredAttribute(string featureName)
        {
            FeatureName = featureName;
        }
    }

    [ExcludeFromCodeCoverage]
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, Inherited = false, AllowMultiple = false)]
    internal sealed class InterpolatedStringHandlerAttribute : Attribute;

    /// <summary>
    /// A static class with no members, needed only so that init accessors compile.
    /// </summary>
    [ExcludeFromCodeCoverage]
    internal static class IsExternalInit;

    [ExcludeFromCodeCoverage]
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute;

    [ExcludeFromCodeCoverage]
    [AttributeUsage(AttributeTargets.Constructor | AttributeTargets.Method | AttributeTargets.Property, AllowMultiple = false, Inherited = false)]
    internal sealed class OverloadResolutionPriorityAttribute : Attribute
    {
        /// <summary>
        /// Higher values are preferred when overloads are otherwise equally good.
        /// </summary>
        public int Priority { get; }

        public OverloadResolutionPriorityAttribute(int priority)
        {
            Priority = priority;
        }
    }

    /// <summary>
    /// Allowed on classes, structs, fields and properties, matching where required members can be
    /// declared.
    /// </summary>
    [ExcludeFromCodeCoverage]
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = false, Inherited = false)]
    internal sealed class RequiredMemberAttribute : Attribute;
}
