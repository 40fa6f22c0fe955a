/*
 * Static registry shared by all sessions. It holds two concurrent dictionaries used as sets of
 * blade and front-end callback channels, plus a single EFR peer reference. Adds and removes use
 * Try operations, so registering twice or removing an unknown channel does nothing. Blades and
 * FrontEnds copy the keys into a new array on each read, so callers can remove entries while
 * looping.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace CipollaServiceLibrary
{
	internal static class DataStorage
	{
		#region DATA
		/// <summary>
		/// Only the keys matter here; the bool values are placeholders.
		/// </summary>
		private static ConcurrentDictionary<ICipollaCallback, bool> _Blades;
		private static ConcurrentDictionary<ICipollaRootCallback, bool> _FrontEnds;
		/// <summary>
		/// Set by Cipolla.RegisterBlade for the EFR blade and cleared when delivering an incident
		/// to it fails.
		/// </summary>
		public static ICipollaCallback EfrPeer;
		#endregion DATA

		#region CONSTRUCTOR
		static DataStorage()
		{
			EfrPeer = null;
			Count = 0;
			// The comparer passed here decides when two callback channels count as the same key.
			_Blades = new ConcurrentDictionary<ICipollaCallback, bool>(SameInstanceComparer<ICipollaCallback>.Instance);
			_FrontEnds = new ConcurrentDictionary<ICipollaRootCallback, bool>(SameInstanceComparer<ICipollaRootCallback>.Instance);
		}
		#endregion CONSTRUCTOR


		#region METHODS
		public static void SaveBladeCallback(ICipollaCallback blade)
		{
			_Blades.TryAdd(blade, true);
		}

		public static void SaveDeadBladeCallback(ICipollaCallback blade)
		{
			bool removed;
			// The outcome is ignored, so a second removal of the same channel is harmless.
			_Blades.TryRemove(blade, out removed);
		}

		public static void SaveFrontEndCallback(ICipollaRootCallback fe)
		{
			_FrontEnds.TryAdd(fe, true);
		}

		public static void SaveDeadFrontEndCallback(ICipollaRootCallback fe)
		{
			bool removed;
			_FrontEnds.TryRemove(fe, out removed);
		}
		#endregion METHODS


		#region PROPERTIES
		public static ICipollaCallback[] Blades
		{
			get
			{
				List<ICipollaCallback> lst = new List<ICipollaCallback>(_Blades.Keys);
				return lst.ToArray();
			}
		}

		public static ICipollaRootCallback[] FrontEnds
		{
			get
			{
				List<ICipollaRootCallback> lst = new List<ICipollaRootCallback>(_FrontEnds.Keys);
				return lst.ToArray();
			}
		}

		public static int Count { get; set; }
		#endregion PROPERTIES
	}
}
