using System;
using System.Collections.Generic;
using System.Linq;
using DatabaseLibrary;
using Microsoft.Win32;

namespace SyneLin
{
	/// <summary>
	/// Die Mandanten aus der zentralen Datenbank, auf die unter HKCU\SOFTWARE\Valnefen\FENVITO die
	/// Werte Server, Database ("mandanten"), Port, User und Interface zeigen; mit demselben Login
	/// werden die Datenbanken der Mandanten geöffnet und ihre Einstellungen gelesen.
	/// </summary>
	public class MandantenListe
	{
		public MandantenListe()
		{
			AdminEinstellungen = AdminEinstellungen.Load(false);
			string server, datenbank, benutzer;
			uint port;
			DB_INTERFACE schnittstelle;
			using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Valnefen\FENVITO"))
			{
				server = key?.GetValue("Server", "") as string;
				datenbank = key?.GetValue("Database", "mandanten") as string ?? "mandanten";
				port = Convert.ToUInt32(key?.GetValue("Port", 3306) ?? 3306);
				benutzer = key?.GetValue("User", "client") as string ?? "client";
				schnittstelle = Enum.TryParse(key?.GetValue("Interface", "MySQL") as string, true, out DB_INTERFACE i) ? i : DB_INTERFACE.MySQL;
			}
			DbConnection zentrale = new DbConnection(new DbConnectionRaw(schnittstelle, datenbank, server, port, benutzer, ""));
			try
			{
				zentrale.EnableExceptions();
				using (DataReaderEx reader = zentrale.getResultReaderEx("SELECT aBezeichnung, aDatenbank, aHost, nPort, eInterface, bAdminSperre FROM mandanten ORDER BY aBezeichnung"))
				{
					while (reader.Read())
					{
						MandantEntries.Add(new MandantEntry(reader.GetString(0), reader.GetString(1), reader.GetString(2), (uint)reader.GetInt32(3),
							(DB_INTERFACE)reader.GetInt32(4), reader.GetInt32(5) != 0, benutzer, ""));
					}
				}
			}
			finally
			{
				zentrale.Datenbankverbindung.Close();
			}
			foreach (MandantEntry mandant in MandantEntries)
			{
				mandant.VerifyDatabase(out _, true, false);
			}
		}

		public AdminEinstellungen AdminEinstellungen { get; }

		public List<MandantEntry> MandantEntries { get; } = new List<MandantEntry>();

		/// <summary>
		/// Schreibt die geänderten Mandanten (Modified) in ihre Datenbanken.
		/// </summary>
		public void Save()
		{
			foreach (MandantEntry mandant in MandantEntries.Where(m => m.Modified))
			{
				mandant.Speichern();
			}
		}
	}
}
