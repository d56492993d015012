using System;

namespace Daten
{
	/// <summary>
	/// Fortschrittsanzeige, die der Aufrufer übergibt. Die zurückgegebenen Objekte beenden ihren
	/// Abschnitt mit Dispose.
	/// </summary>
	public interface IProgressDialog
	{
		IProgressIndefinite UseIndefinit(string Text);

		IProgressIncrement UseIncrement(int Count, string Objekte, string Aktion, int Start = 0);
	}

	public interface IProgressIndefinite : IDisposable
	{
		void SetText(string Text, bool Protokollieren);
	}

	public interface IProgressIncrement : IDisposable
	{
		void BeginIncrement(string Text);
	}
}
