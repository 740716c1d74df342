/*
 * Declares the attribute locally so this assembly can use it to skip access checks on the named
 * assembly's non-public members.
 */
using System;

namespace System.Runtime.CompilerServices;

/// <summary>
/// Indicates that the attributed assembly is compiled with private internals access enabled.
/// This allows direct calls to inaccessible members of the targeted assembly.
/// </summary>
[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
internal sealed class IgnoresAccessChecksToAttribute : Attribute
{
    /// <summary>
    /// The constructor stores nothing; only the name recorded in metadata is read.
    /// </summary>
    public IgnoresAccessChecksToAttribute(string assemblyName)
    {
    }
}
