/*
 * Recreates the central database test_zentrale from the Zentrale.sql schema and adds one row per
 * tenant name. It then points the current user's registry settings at it and returns a new
 * MandantenListe. Konto creates a database login whose name and password come from
 * User.GetCryptedUser, with rights on one database.
 */
using System.IO;
using DatabaseLibrary;
using Microsoft.Win32;
using SyneLin;
using UpdateLibrary;
using WindowsControlLibrary.Benutzerverwaltung;
using Xunit;

namespace Tests
{
	/// <summary>
	/// Die zentrale Datenbank test_zentrale mit Mandanten, auf die die Registry von SyneLin zeigt.
	/// </summary>
	internal static class Zentrale
	{
		internal static MandantenListe Liste(params string[] Mandanten)
		{
			Mandantendatenbank.Sql(Mandantendatenbank.Verbinden(), "DROP DATABASE IF EXISTS test_zentrale");
			// Start_Create returns 0 on success; the empty array means no cleanup scripts, as in
			// GeneratorTests.
			Assert.Equal(0, new Generator2(Mandantendatenbank.Verbinden()).Start_Create(Mandantendatenbank.Variablen("test_zentrale"), new string[0],
				new[] { Path.Combine(Mandantendatenbank.Ordner, "Schema", "Zentrale.sql") }));
			DbConnection zentrale = Mandantendatenbank.Verbinden("test_zentrale");
			foreach (string mandant in Mandanten)
				Mandantendatenbank.Sql(zentrale, "INSERT INTO mandanten (aBezeichnung, aDatenbank) VALUES ('" + mandant + "', '" + mandant + "')");
			using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Valnefen\FENVITO"))
			{
				key.SetValue("Server", "localhost");
				key.SetValue("Database", "test_zentrale");
				key.SetValue("User", "root");
			}
			// Created last, after the registry points at the new database.
			return new MandantenListe();
		}

		/// <summary>
		/// Legt das Datenbank-Login des FENVITO-Benutzers an.
		/// </summary>
		internal static void Konto(string Datenbank, string Benutzer, string Passwort)
		{
			// Only the derived name and password are used; the first out value is discarded.
			User.GetCryptedUser(Datenbank, Benutzer, Passwort, out _, out string name, out string passwort);
			string konto = DbTools.ValueToDBValue(name) + "@'localhost'";
			// CREATE OR REPLACE lets repeated calls replace the login; the grant covers every
			// object in that one database.
			Mandantendatenbank.Sql(Mandantendatenbank.Verbinden(), "CREATE OR REPLACE USER " + konto + " IDENTIFIED BY " + DbTools.ValueToDBValue(passwort),
				"GRANT ALL ON `" + Datenbank + "`.* TO " + konto);
		}
	}
}
