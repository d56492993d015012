/*
 * Holds one client's connection data and settings. Entries built from an open connection read the
 * mandant table at once. Entries built with host, port and credentials read nothing until
 * VerifyDatabase opens their database. Laden fills the settings from the first row of mandant, and
 * Speichern writes the two Avenue versions back and clears Modified.
 */
using System;
using System.Collections.Generic;
using DatabaseLibrary;
using Daten;
using Daten.Services;
using Tools;

namespace SyneLin
{
	/// <summary>
	/// Ein Mandant: die Verbindungsdaten aus der zentralen Datenbank und seine Einstellungen aus der
	/// Tabelle mandant seiner eigenen Datenbank.
	/// </summary>
	public class MandantEntry
	{
		/// <summary>
		/// Set only by the internal constructor; entries made from a connection keep null here, and
		/// VerifyDatabase and Speichern pass these values unchanged to DbConnectionRaw.
		/// </summary>
		private readonly string benutzer;
		private readonly string passwort;

		/// <summary>
		/// Liest den Mandanten der Verbindung; mit MitDiensten auch seine Dienste.
		/// </summary>
		public MandantEntry(DbConnection Connection, bool MitDiensten)
		{
			// Port keeps its default 3306 and Interface is fixed to MySQL; only database name and
			// server come from the connection.
			Datenbank = Connection.Database;
			Host = Connection.Server;
			Interface = DB_INTERFACE.MySQL;
			Laden(Connection, MitDiensten);
		}

		internal MandantEntry(string Bezeichnung, string Datenbank, string Host, uint Port, DB_INTERFACE Interface, bool AdminSperre, string Benutzer, string Passwort)
		{
			this.Bezeichnung = Bezeichnung;
			this.Datenbank = Datenbank;
			this.Host = Host;
			this.Port = Port;
			this.Interface = Interface;
			this.AdminSperre = AdminSperre;
			benutzer = Benutzer;
			passwort = Passwort;
		}

		public string Bezeichnung { get; private set; }

		public string Datenbank { get; }

		public string Host { get; }

		public uint Port { get; } = 3306;

		public DB_INTERFACE Interface { get; }

		/// <summary>
		/// Der Mandant ist für Aktualisierungen gesperrt.
		/// </summary>
		public bool AdminSperre { get; }

		public bool DatabaseVerified { get; private set; }

		public Version DatenbankVersion { get; internal set; }

		public Version AvenueZielVersion { get; set; }

		public Version AvenueMinVersion { get; set; }

		public PatchKanal PatchKanal { get; private set; }

		public string AvenueUpdatePfad { get; private set; }

		public DateTime? SpracheStand { get; set; }

		public DateTime? FormularStand { get; set; }

		public Dictionary<string, FenvitoService> FenvitoServices { get; set; } = new Dictionary<string, FenvitoService>();

		/// <summary>
		/// Geänderte Avenue-Versionen, die MandantenListe.Save schreibt.
		/// </summary>
		public bool Modified { get; set; }

		public string ToStringConnection(bool MitBenutzer)
		{
			// With MitBenutzer this gives e.g. Nord (admin@db1:3306/fenvito); without it the user
			// part is left out, and the password never appears.
			return Bezeichnung + " (" + (MitBenutzer ? benutzer + "@" : "") + Host + ":" + Port + "/" + Datenbank + ")";
		}

		private void Laden(DbConnection Connection, bool MitDiensten)
		{
			Connection.EnableExceptions();
			using (DataReaderEx reader = Connection.getResultReaderEx("SELECT aBezeichnung, aFenvitoVersion, aAvenueZielVersion, aAvenueMinVersion, ePatchKanal, aAvenueUpdatePfad FROM mandant"))
			{
				if (!reader.Read())
				{
					throw new InvalidOperationException("Die Datenbank '" + Datenbank + "' enthält keinen Mandanten.");
				}
				// A name set by the internal constructor wins over aBezeichnung; only entries made
				// from a connection take their name from the mandant row.
				Bezeichnung = Bezeichnung ?? reader.GetString(0);
				DatenbankVersion = VersionHelper.TryParse(reader.GetString(1));
				AvenueZielVersion = VersionHelper.TryParse(reader.GetString(2));
				AvenueMinVersion = VersionHelper.TryParse(reader.GetString(3));
				// An ePatchKanal ID that GetByID doesn't resolve falls back to Stabil.
				PatchKanal = EnumWrapper.GetByID<PatchKanal>(reader.GetInt32(4)) ?? PatchKanal.Stabil;
				AvenueUpdatePfad = reader.GetString(5);
			}
			if (MitDiensten)
			{
				FenvitoServices = FenvitoService.Load(Connection);
			}
		}

		/// <summary>
		/// Öffnet die Datenbank des Mandanten und liest seine Einstellungen und Dienste. Mit cancel
		/// wird die Verbindung danach wieder geschlossen.
		/// </summary>
		public bool VerifyDatabase(out DbConnectionRaw Connection, bool cancel, bool showSuccessMessage)
		{
			Connection = null;
			try
			{
				Connection = new DbConnectionRaw(Interface, Datenbank, Host, Port, benutzer, passwort);
				// Laden runs with MitDiensten true here, so the services are reloaded on every
				// verification.
				Laden(new DbConnection(Connection), true);
				DatabaseVerified = true;
			}
			catch (Exception ex)
			{
				// On failure the connection opened so far is closed and false is returned, so
				// callers must test the result before using Connection.
				Connection?.Close();
				VerweisManager.SendException(ex, "Die Datenbank des Mandanten '" + Bezeichnung + "' konnte nicht verifiziert werden.");
				return false;
			}
			if (cancel)
			{
				// With cancel the caller gets a closed connection; without it the caller owns the
				// open connection and has to close it.
				Connection.Close();
			}
			if (showSuccessMessage)
			{
				VerweisManager.SendMessage("Datenbank des Mandanten '" + Bezeichnung + "' verifiziert.");
			}
			return true;
		}

		internal void Speichern()
		{
			DbConnectionRaw verbindung = new DbConnectionRaw(Interface, Datenbank, Host, Port, benutzer, passwort);
			try
			{
				verbindung.getScalar("UPDATE mandant SET aAvenueZielVersion=@Ziel, aAvenueMinVersion=@Min",
					new Parameter("Ziel", AvenueZielVersion?.Format(true) ?? ""), new Parameter("Min", AvenueMinVersion?.Format(true) ?? ""));
				Modified = false;
			}
			finally
			{
				verbindung.Close();
			}
		}
	}
}
