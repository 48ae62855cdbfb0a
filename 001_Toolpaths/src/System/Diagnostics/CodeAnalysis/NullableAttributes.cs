#nullable enable

#pragma warning disable RS0016

namespace System.Diagnostics.CodeAnalysis
{
    /// <summary>Specifies that <see langword="null"/> is allowed as an input even if the corresponding type disallows it.</summary>
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.Field | AttributeTargets.Property, Inherited = false)]
    [ExcludeFromCodeCoverage]
    internal sealed class AllowNullAttribute : Attribute
    { }

    /// <summary>Specifies that a method never returns normally.</summary>
    /// <remarks>
    /// This allows the compiler to interpret attributed code paths accordingly.
    /// </remarks>
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    [ExcludeFromCodeCoverage]
    internal sealed class DoesNotReturnAttribute : Attribute
    { }

    /// <summary>Specifies that when a method returns <see cref="ReturnValue"/>, the parameter will not be <see langword="null"/>.</summary>
    [AttributeUsage(AttributeTargets.Parameter, Inherited = false)]
    [ExcludeFromCodeCoverage]
    internal sealed class NotNullWhenAttribute : Attribute
    {
        /// <summary>Initializes the attribute with the specified return value condition.</summary>
        /// <param name="returnValue">
        /// The return value condition. If the method returns this value, the associated parameter will not have null value.
        /// </param>
        public NotNullWhenAttribute(bool returnValue)
        {
            // The flow analyser reads this value to decide on which return the argument is known
            // to be non-null, so it must match the value the annotated method actually returns for
            // a filled result.
            ReturnValue = returnValue;
        }

        /// <summary>The return value condition. If the method returns this value, the associated parameter will not have null value.</summary>
        public bool ReturnValue { get; }
    }

    /// <summary>
    /// Specifies that this constructor sets all required members for the current type.
    /// </summary>
    [AttributeUsage(AttributeTargets.Constructor, AllowMultiple = false, Inherited = false)]
    [ExcludeFromCodeCoverage]
    internal sealed class SetsRequiredMembersAttribute : Attribute
    {
    }
}
