// Stand-in for the Java.Lang binding of Xamarin.Android: the base object of every Java-side class, Class and Runnable.
using System;

namespace Java.Lang
{
	public class Object : IDisposable
	{
		public Class Class => new Class(GetType());
		public void Dispose() => Dispose(true);
		protected virtual void Dispose(bool disposing) { }
		public static Object FromArray<T>(T[] value) => new JavaArray<T>(value);
	}

	public class Class : Object
	{
		public Class(Type type) { Type = type; }
		public Type Type { get; }
		public string SimpleName => Type.Name;
		public static Class FromType(Type type) => new Class(type);
	}

	// A C# array handed over where Java takes an object.
	public class JavaArray<T> : Object
	{
		public JavaArray(T[] items) { Items = items; }
		public T[] Items { get; }
	}

	public class Runnable : Object
	{
	}
}
