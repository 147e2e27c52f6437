/*
 * Memberless marker attribute, allowed once on a class, struct, enum, interface or delegate, and
 * not inherited.
 */
#nullable enable
using System;

namespace Microsoft.CodeAnalysis
{
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Interface | AttributeTargets.Delegate, AllowMultiple = false, Inherited = false)]
	internal sealed class EmbeddedAttribute : Attribute
	{
	}
}
