/*
 * Marker attribute with no data that can be applied to classes, structs, enums, interfaces and
 * delegates; derived types don't inherit it.
 */
using System;

namespace Microsoft.CodeAnalysis;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Interface | AttributeTargets.Delegate, Inherited = false)]
internal sealed class EmbeddedAttribute : Attribute
{
    public EmbeddedAttribute() { }
}
