/*
 * A single shared progress object that implements all three progress interfaces and does nothing.
 * Each Use call returns the same instance, and Dispose is empty, so using blocks around it leave
 * it usable.
 */
using Daten;

namespace WindowsControlLibrary.Base
{
	/// <summary>
	/// Fortschritt ohne Anzeige, z. B. für Hintergrund-Threads.
	/// </summary>
	public class ProgressDialogNone : IProgressDialog, IProgressIndefinite, IProgressIncrement
	{
		public static ProgressDialogNone Instanz { get; } = new ProgressDialogNone();

		private ProgressDialogNone()
		{
		}

		public IProgressIndefinite UseIndefinit(string Text)
		{
			return this;
		}

		public IProgressIncrement UseIncrement(int Count, string Objekte, string Aktion, int Start = 0)
		{
			return this;
		}

		public void SetText(string Text, bool Protokollieren)
		{
		}

		public void BeginIncrement(string Text)
		{
		}

		public void Dispose()
		{
		}
	}
}
