/*
 * Internal attribute that stores a byte array of flags and is allowed once per target, without
 * inheritance. The single-byte constructor wraps its value in a one-element array, and the array
 * constructor keeps the passed reference as given.
 */
using System;

namespace System.Runtime.CompilerServices
{
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Event |
					AttributeTargets.Field | AttributeTargets.GenericParameter |
					AttributeTargets.Parameter | AttributeTargets.Property |
					AttributeTargets.ReturnValue, AllowMultiple = false,
					Inherited = false)]
	internal sealed partial class NullableAttribute : Attribute
	{
		public readonly byte[] NullableFlags;
		public NullableAttribute(byte value)
		{
			NullableFlags = new[] { value };
		}

		public NullableAttribute(byte[] value)
		{
			NullableFlags = value;
		}
	}
}
