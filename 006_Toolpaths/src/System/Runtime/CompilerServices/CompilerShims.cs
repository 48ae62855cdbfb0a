/*
 * Declares internal attribute types in two framework namespaces so that the compiler can resolve
 * language features by these exact names: interpolated string handlers, module initializers,
 * required members and nullable flow analysis. The types carry no logic of their own; their
 * AttributeUsage settings decide where each may be applied. All of them are excluded from code
 * coverage.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Allowed only on classes and structs, at most once each, and a derived type does not inherit
    /// the mark from its base.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = false, Inherited = false)]
    [ExcludeFromCodeCoverage]
    internal sealed class InterpolatedStringHandlerAttribute : Attribute
    {
        public InterpolatedStringHandlerAttribute()
        {
        }
    }

    /// <summary>
    /// Allowed only on methods; the compiler finds this attribute by its name when a module
    /// initializer is declared.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    [ExcludeFromCodeCoverage]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
        public ModuleInitializerAttribute()
        {
        }
    }

    /// <summary>
    /// Allowed on types, properties and fields that take part in required members; Inherited =
    /// false means a subclass is not marked through its base.
    /// </summary>
    [AttributeUsage(
        AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Property | AttributeTargets.Field,
        AllowMultiple = false,
        Inherited = false)]
    [ExcludeFromCodeCoverage]
    internal sealed class RequiredMemberAttribute : Attribute
    {
        public RequiredMemberAttribute()
        {
        }
    }
}

namespace System.Diagnostics.CodeAnalysis
{
    /// <summary>
    /// Nullable analysis hint that null may be assigned to the annotated property, field or
    /// parameter.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter, Inherited = false)]
    [ExcludeFromCodeCoverage]
    internal sealed class AllowNullAttribute : Attribute
    {
        public AllowNullAttribute()
        {
        }
    }

    /// <summary>
    /// Nullable analysis hint that the annotated method never returns normally.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    [ExcludeFromCodeCoverage]
    internal sealed class DoesNotReturnAttribute : Attribute
    {
        public DoesNotReturnAttribute()
        {
        }
    }

    [AttributeUsage(AttributeTargets.Parameter, Inherited = false)]
    [ExcludeFromCodeCoverage]
    internal sealed class NotNullWhenAttribute : Attribute
    {
        /// <summary>
        /// For example, true on an out parameter means the argument is not null whenever the method
        /// returns true.
        /// </summary>
        public NotNullWhenAttribute(bool returnValue)
        {
            ReturnValue = returnValue;
        }

        public bool ReturnValue { get; }
    }

    /// <summary>
    /// Marks a constructor that sets every required member, so callers of it need no initializer
    /// for those members.
    /// </summary>
    [AttributeUsage(AttributeTargets.Constructor, AllowMultiple = false, Inherited = false)]
    [ExcludeFromCodeCoverage]
    internal sealed class SetsRequiredMembersAttribute : Attribute
    {
        public SetsRequiredMembersAttribute()
        {
        }
    }
}
