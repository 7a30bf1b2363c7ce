/*
 * Declares internal copies of code-analysis attribute types under their framework names. The
 * compiler recognizes these types by full name, so the code can use nullable-flow and related
 * annotations when the target framework does not provide them. They carry no logic.
 */
namespace System.Diagnostics.CodeAnalysis
{
    [ExcludeFromCodeCoverage]
    [AttributeUsage(AttributeTargets.Parameter, Inherited = false)]
    internal sealed class ConstantExpectedAttribute : Attribute
    {
        public object? Min { get; set; }
        public object? Max { get; set; }
    }

    [ExcludeFromCodeCoverage]
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class DoesNotReturnAttribute : Attribute
    {
    }

    [ExcludeFromCodeCoverage]
    [AttributeUsage(AttributeTargets.Parameter, Inherited = false)]
    internal sealed class NotNullWhenAttribute(bool returnValue)
        : Attribute
    {
        /// <summary>
        /// Set from the primary-constructor parameter. It is the return value for which the
        /// annotated argument is not null.
        /// </summary>
        public bool ReturnValue { get; } = returnValue;
    }

    [ExcludeFromCodeCoverage]
    [AttributeUsage(AttributeTargets.Constructor, AllowMultiple = false, Inherited = false)]
    internal sealed class SetsRequiredMembersAttribute : Attribute;

    /// <summary>
    /// Targets methods, parameters and properties, and may appear once per target.
    /// </summary>
    [ExcludeFromCodeCoverage]
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter | AttributeTargets.Property, AllowMultiple = false, Inherited = false)]
    internal sealed class UnscopedRefAttribute : Attribute;
}
