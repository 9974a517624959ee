/*
 * Attribute applied at most once per module, holding one integer version that the constructor sets
 * and Version exposes read-only.
 */
using System;
using System.Diagnostics;

namespace System.Runtime.CompilerServices;

[CompilerGenerated]
[DebuggerNonUserCode]
[AttributeUsage(
        AttributeTargets.Module,
        AllowMultiple = false,
        Inherited = false)]
internal sealed class RefSafetyRulesAttribute : Attribute
{
    public int Version { get; }

    public RefSafetyRulesAttribute(int version) => Version = version;
}
