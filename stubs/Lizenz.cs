// Stand-in für die Lizenzprüfung von FENVITO (Lizenzserver), der auf diesen Rechnern fehlt.
// Er lehnt jede Lizenz ab; die Prüfung bleibt damit in Kraft.
using System;
using WindowsControlLibrary.Benutzerverwaltung;

namespace Fenvito.Security
{
	public class MainLizenz : IDisposable
	{
		private readonly User user;

		public static void OpenInitLizenz()
		{
		}

		public MainLizenz(User User)
		{
			user = User;
		}

		public void Init(bool Anzeigen, out string Meldung)
		{
			Meldung = "Für den Benutzer '" + user.Benutzername + "' ist keine Lizenz verfügbar.";
			throw new UnauthorizedAccessException(Meldung + " Der Lizenzserver hat die Anfrage abgelehnt.");
		}

		public void Dispose()
		{
		}
	}

	public static class Lizenzen
	{
		public static void Free(bool CloseConnection)
		{
		}
	}
}
