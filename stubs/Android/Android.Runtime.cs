// Stand-in for Android.Runtime of Xamarin.Android: handle ownership and the GeneratedEnum attribute.
using System;

namespace Android.Runtime
{
	public enum JniHandleOwnership { DoNotTransfer = 0 }

	[AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
	public sealed class GeneratedEnumAttribute : Attribute { }
}
