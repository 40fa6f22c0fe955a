using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace CipollaServiceLibrary
{
	/// <summary>
	/// Compares peers' callback channels as objects. A callback proxy of Mono's WCF does not equal
	/// itself (its Equals answers false), so a dead peer could never be removed; on .NET a proxy's
	/// equality is this one.
	/// </summary>
	internal sealed class SameInstanceComparer<T> : IEqualityComparer<T> where T : class
	{
		public static readonly SameInstanceComparer<T> Instance = new SameInstanceComparer<T>();

		public bool Equals(T x, T y)
		{
			return ReferenceEquals(x, y);
		}

		public int GetHashCode(T obj)
		{
			return RuntimeHelpers.GetHashCode(obj);
		}
	}
}
