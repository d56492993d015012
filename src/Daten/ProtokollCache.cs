/*
 * Collects protocol messages process-wide, under one lock, between BeginCache and EndCache. Add
 * ignores messages while no cache is active. EndCache joins the collected messages into one
 * message box unless the cache was begun silently.
 */
using System.Collections.Generic;

namespace Daten
{
	/// <summary>
	/// Sammelt die Protokoll-Meldungen eines Ablaufs; EndCache zeigt sie gemeinsam an, außer der
	/// Cache wurde still begonnen.
	/// </summary>
	public static class ProtokollCache
	{
		private static readonly object sperre = new object();
		private static List<string> meldungen;
		private static bool still;

		public static bool IsActive => meldungen != null;

		public static bool IsEmpty
		{
			get
			{
				lock (sperre)
				{
					return meldungen == null || meldungen.Count == 0;
				}
			}
		}

		public static void BeginCache(bool Still)
		{
			lock (sperre)
			{
				// A second BeginCache replaces the list and drops anything already collected.
				meldungen = new List<string>();
				still = Still;
			}
		}

		internal static void Add(string Meldung)
		{
			lock (sperre)
			{
				meldungen?.Add(Meldung);
			}
		}

		public static void EndCache()
		{
			List<string> gesammelt;
			lock (sperre)
			{
				// The list is taken out under the lock and shown only after the lock is released.
				gesammelt = meldungen;
				meldungen = null;
			}
			if (gesammelt != null && gesammelt.Count > 0 && !still)
			{
				VerweisManager.SendMessage(string.Join("\r\n", gesammelt), "Protokoll", null, null, null, MessageOutput.MessageBox);
			}
		}
	}
}
