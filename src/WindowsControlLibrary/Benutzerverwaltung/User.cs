using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using DatabaseLibrary;
using Daten;
using Tools;
using WindowsControlLibrary.Globalization;

namespace WindowsControlLibrary.Benutzerverwaltung
{
	public enum Rolle { System_Mandant_Admin }

	public enum RolleAccess { All }

	public class Benutzertyp : EnumWrapper
	{
		public static readonly Benutzertyp Benutzer = new Benutzertyp(1, "Benutzer");
		public static readonly Benutzertyp Administrator = new Benutzertyp(2, "Administrator");
		public static readonly Benutzertyp Service = new Benutzertyp(3, "Service");

		private Benutzertyp(int ID, string Bezeichnung)
			: base(ID, Bezeichnung)
		{
		}
	}

	/// <summary>
	/// Ein FENVITO-Benutzer (Tabelle user des Mandanten). Er meldet sich mit dem Datenbank-Login an,
	/// das GetCryptedUser aus Benutzer und Passwort bildet.
	/// </summary>
	public class User
	{
		public const string KulturENGUS = "en-US";
		public const string KulturSPAKOL = "es-CO";
		public const string KulturFRFR = "fr-FR";

		private readonly DbConnection verbindung;

		public static User Current { get; private set; }

		public string Benutzername { get; }

		public Benutzertyp Benutzertyp { get; }

		public Sprache Sprache { get; }

		/// <summary>
		/// Meldet den Benutzer an; mit Aktivieren wird er User.Current und seine Verbindung
		/// DbConnection.Current. Mit FehlerAnzeigen wird ein Fehler vor dem Werfen angezeigt.
		/// </summary>
		public User(string Datenbank, string Host, uint Port, DB_INTERFACE Interface, string Benutzer, string Passwort, bool Aktivieren, bool FehlerAnzeigen)
		{
			try
			{
				GetCryptedUser(Datenbank, Benutzer, Passwort, out _, out string login, out string loginPasswort);
				verbindung = new DbConnection(new DbConnectionRaw(Interface, Datenbank, Host, Port, login, loginPasswort));
				verbindung.EnableExceptions();
				using (DataReaderEx reader = verbindung.getResultReader("SELECT u.eTyp, COALESCE(s.ISO639_2B, 'ger') FROM user u LEFT JOIN mandantensprache s ON s.SpracheID=u.SpracheID WHERE u.aUserName=@User",
					new Parameter[] { new Parameter("User", Benutzer) }))
				{
					if (!reader.Read())
					{
						verbindung.Datenbankverbindung.Close();
						throw new UnauthorizedAccessException("Der Benutzer '" + Benutzer + "' ist in der Datenbank '" + Datenbank + "' nicht angelegt.");
					}
					Benutzername = Benutzer;
					Benutzertyp = EnumWrapper.GetByID<Benutzertyp>(reader.GetInt32(0));
					string code = reader.GetString(1);
					Sprache = new Sprache(EnumWrapper.GetValues<IsoCode>().FirstOrDefault(c => c.Code == code) ?? IsoCode.GER);
				}
			}
			catch (Exception ex) when (FehlerAnzeigen)
			{
				VerweisManager.SendException(ex, "Anmeldung fehlgeschlagen.", null, null, null, null, false, MessageOutput.MessageBox);
				throw;
			}
			if (Aktivieren)
			{
				Current = this;
				DbConnection.Current = verbindung;
			}
		}

		/// <summary>
		/// Datenbank-Login eines FENVITO-Benutzers: der Benutzername und als Passwort der Anfang des
		/// SHA-256-Schlüssels aus Datenbank, Benutzer und Passwort.
		/// </summary>
		public static void GetCryptedUser(string Datenbank, string Benutzer, string Passwort, out string Schluessel, out string Benutzername, out string Passwortanhang)
		{
			using (SHA256 sha = SHA256.Create())
			{
				byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(Datenbank.ToLowerInvariant() + "\n" + Benutzer + "\n" + Passwort));
				Schluessel = string.Concat(hash.Select(b => b.ToString("x2")));
			}
			Benutzername = Benutzer;
			Passwortanhang = Schluessel.Substring(0, 32);
		}

		/// <summary>
		/// Wirft, wenn der Benutzer die Rolle nicht hat; die System-Rollen hat nur ein Administrator.
		/// </summary>
		public void RollePermissionEx(Rolle Rolle, RolleAccess Access)
		{
			if (Benutzertyp != Benutzertyp.Administrator)
			{
				throw new UnauthorizedAccessException("Der Benutzer '" + Benutzername + "' hat keine Berechtigung '" + Rolle + "'.");
			}
		}

		public void LogoutEx(bool VerbindungSchliessen)
		{
			if (Current == this)
			{
				Current = null;
			}
			if (VerbindungSchliessen)
			{
				verbindung.Datenbankverbindung.Close();
				if (DbConnection.Current == verbindung)
				{
					DbConnection.Current = null;
				}
			}
		}
	}
}
