#nullable enable
using System;

namespace System.Runtime.CompilerServices
{
	[AttributeUsage(AttributeTargets.Event | AttributeTargets.Field | AttributeTargets.GenericParameter | AttributeTargets.Parameter | AttributeTargets.Property | AttributeTargets.Class | AttributeTargets.ReturnValue, AllowMultiple = false, Inherited = false)]
	internal sealed class NullableAttribute : Attribute
	{
		/// <summary>
		/// The single-byte constructor wraps its flag in a one-element array.
		/// </summary>
		public readonly byte[] NullableFlags;

		public NullableAttribute(byte A_0)
		{
			NullableFlags = new byte[1] { A_0 };
		}

		public NullableAttribute(byte[] A_0)
		{
			// The passed array is stored as given, not copied.
			NullableFlags = A_0;
		}
	}
}
