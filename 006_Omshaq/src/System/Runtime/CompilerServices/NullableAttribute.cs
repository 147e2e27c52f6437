/*
 * Attribute holding flags as a byte array. One constructor wraps a single flag in a one-element
 * array; the other keeps the given array as passed.
 */
#nullable enable
using System;

namespace System.Runtime.CompilerServices
{
	[AttributeUsage(AttributeTargets.Event | AttributeTargets.Field | AttributeTargets.GenericParameter | AttributeTargets.Parameter | AttributeTargets.Property | AttributeTargets.Class | AttributeTargets.ReturnValue, AllowMultiple = false, Inherited = false)]
	internal sealed class NullableAttribute : Attribute
	{
		public readonly byte[] NullableFlags;

		public NullableAttribute(byte flag)
		{
			NullableFlags = new byte[1] { flag };
		}

		public NullableAttribute(byte[] flags)
		{
			NullableFlags = flags;
		}
	}
}
