using System;
using System.IO;
using Microsoft.Win32;

namespace SyneLin
{
	/// <summary>
	/// Einstellungen von SyneLin unter SOFTWARE\Valnefen\FENVITO (HKCU oder HKLM).
	/// </summary>
	public class AdminEinstellungen
	{
		/// <summary>
		/// Verzeichnis der heruntergeladenen SyneLin-Versionen.
		/// </summary>
		public string AppDirectory { get; private set; }

		/// <summary>
		/// Verzeichnis der Datenbank-Pakete; ohne Einstellung der Ordner "Database" im
		/// Arbeitsverzeichnis, in den DatabaseDef.SaveStream schreibt.
		/// </summary>
		public string DatabaseDirectory { get; private set; }

		/// <summary>
		/// So viele ältere Pakete bleiben lokal erhalten.
		/// </summary>
		public int AnzahlLokalerPakete { get; private set; }

		public static AdminEinstellungen Load(bool LocalMachine)
		{
			using (RegistryKey key = (LocalMachine ? Registry.LocalMachine : Registry.CurrentUser).OpenSubKey(@"SOFTWARE\Valnefen\FENVITO"))
			{
				return new AdminEinstellungen
				{
					AppDirectory = key?.GetValue("AppDirectory") as string
						?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Valnefen", "SyneLin"),
					DatabaseDirectory = key?.GetValue("DatabaseDirectory") as string ?? Path.GetFullPath("Database"),
					AnzahlLokalerPakete = Convert.ToInt32(key?.GetValue("AnzahlLokalerPakete", 2) ?? 2)
				};
			}
		}
	}
}
