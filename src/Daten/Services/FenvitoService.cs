/*
 * Keeps services as rows of the dienst table, reached through DbConnection.Current. Load reads
 * every row into objects keyed by service name. Save inserts a new object or updates a changed
 * one, and Delete removes the row; each does so with exceptions enabled, so database errors reach
 * the caller. IsInstallerPc compares the stored PC name and identifier with this machine.
 */
using System;
using System.Collections.Generic;
using DatabaseLibrary;
using Tools;
using WindowsControlLibrary.Misc;

namespace Daten.Services
{
	public class FenvitoServiceTyp : EnumWrapper
	{
		/// <summary>
		/// Each service type carries an ID, stored in eTyp, plus the minimum database version it
		/// needs.
		/// </summary>
		public static readonly FenvitoServiceTyp Automatisierung = new FenvitoServiceTyp(1, "FENVITO Automatisierung", "FenvitoAutomatisierung", new Version(2, 0, 0, 0));
		public static readonly FenvitoServiceTyp Postbuch = new FenvitoServiceTyp(2, "FENVITO Postbuch", "FenvitoPostbuch", new Version(2, 1, 0, 0));

		private FenvitoServiceTyp(int ID, string Bezeichnung, string UniqueKey, Version SupportedMinVersion)
			: base(ID, Bezeichnung, UniqueKey)
		{
			this.SupportedMinVersion = SupportedMinVersion;
		}

		/// <summary>
		/// Die kleinste Datenbank-Version, mit der der Dienst läuft.
		/// </summary>
		public Version SupportedMinVersion { get; }
	}

	public class ServiceStatus : EnumWrapper
	{
		/// <summary>
		/// IDs 1 to 7 tell the states apart, and the text is the display label.
		/// </summary>
		public static readonly ServiceStatus NotInstalled = new ServiceStatus(1, "Nicht installiert");
		public static readonly ServiceStatus InstalledOtherPC = new ServiceStatus(2, "Auf anderem PC installiert");
		public static readonly ServiceStatus Running = new ServiceStatus(3, "Gestartet");
		public static readonly ServiceStatus Stopped = new ServiceStatus(4, "Beendet");
		public static readonly ServiceStatus Paused = new ServiceStatus(5, "Angehalten");
		public static readonly ServiceStatus Pending = new ServiceStatus(6, "Wartend");
		public static readonly ServiceStatus NotFound = new ServiceStatus(7, "Nicht gefunden");

		private ServiceStatus(int ID, string Bezeichnung)
			: base(ID, Bezeichnung)
		{
		}
	}

	/// <summary>
	/// Ein Windows-Dienst des Mandanten (Tabelle dienst in der Datenbank von DbConnection.Current).
	/// </summary>
	public class FenvitoService
	{
		/// <summary>
		/// neu makes Save use INSERT instead of UPDATE. modified must be set through SetModified,
		/// because the property setters do not set it.
		/// </summary>
		private bool neu;
		private bool modified;

		public FenvitoService(FenvitoServiceTyp FenvitoServiceTyp, bool Neu)
		{
			this.FenvitoServiceTyp = FenvitoServiceTyp;
			neu = Neu;
		}

		public FenvitoServiceTyp FenvitoServiceTyp { get; }

		public string ServiceName { get; set; }

		public string DisplayName { get; set; }

		public string ServicePath { get; set; }

		public string PcName { get; set; }

		public string PcIdentifier { get; set; }

		public Version Version { get; set; }

		/// <summary>
		/// Von diesem PC aus installiert.
		/// </summary>
		public bool IsInstallerPc => PcName == Environment.MachineName && PcIdentifier == UniqueComputerInfo.GetMacAddress();

		public void SetModified()
		{
			modified = true;
		}

		/// <summary>
		/// Legt einen neuen Dienst an oder schreibt einen geänderten.
		/// </summary>
		public void Save()
		{
			// Objects loaded from the table and not marked as modified are not written.
			if (!neu && !modified)
			{
				return;
			}
			DbConnection.Current.EnableExceptions();
			// getScalar only runs the statement, and its result is ignored. The service name is
			// the key of the UPDATE, so Save cannot change it.
			DbConnection.Current.getScalar(neu
				? "INSERT INTO dienst (aServiceName, eTyp, aDisplayName, aServicePath, aPcName, aPcIdentifier, aVersion) VALUES (@Name, @Typ, @Anzeige, @Pfad, @Pc, @PcId, @Version)"
				: "UPDATE dienst SET eTyp=@Typ, aDisplayName=@Anzeige, aServicePath=@Pfad, aPcName=@Pc, aPcIdentifier=@PcId, aVersion=@Version WHERE aServiceName=@Name",
				new Parameter("Name", ServiceName), new Parameter("Typ", FenvitoServiceTyp.ID), new Parameter("Anzeige", DisplayName), new Parameter("Pfad", ServicePath),
				new Parameter("Pc", PcName), new Parameter("PcId", PcIdentifier), new Parameter("Version", Version?.Format(true) ?? ""));
			// Reached only if the statement succeeded, so after an error the next Save runs the
			// same statement again.
			neu = false;
			modified = false;
		}

		public void Delete()
		{
			DbConnection.Current.EnableExceptions();
			DbConnection.Current.getScalar("DELETE FROM dienst WHERE aServiceName=@Name", new Parameter("Name", ServiceName));
		}

		public static Dictionary<string, FenvitoService> Load()
		{
			return Load(DbConnection.Current);
		}

		internal static Dictionary<string, FenvitoService> Load(DbConnection Verbindung)
		{
			Dictionary<string, FenvitoService> dienste = new Dictionary<string, FenvitoService>();
			// With exceptions enabled, a failed query throws its own error instead of returning a
			// null reader.
			Verbindung.EnableExceptions();
			using (DataReaderEx reader = Verbindung.getResultReaderEx("SELECT aServiceName, eTyp, aDisplayName, aServicePath, aPcName, aPcIdentifier, aVersion FROM dienst ORDER BY aServiceName"))
			{
				while (reader.Read())
				{
					// Dictionary.Add throws on a second row with the same service name, and NULL
					// text columns read as empty strings.
					dienste.Add(reader.GetString(0), new FenvitoService(EnumWrapper.GetByID<FenvitoServiceTyp>(reader.GetInt32(1)), false)
					{
						ServiceName = reader.GetString(0),
						DisplayName = reader.GetString(2),
						ServicePath = reader.GetString(3),
						PcName = reader.GetString(4),
						PcIdentifier = reader.GetString(5),
						Version = VersionHelper.TryParse(reader.GetString(6))
					});
				}
			}
			return dienste;
		}
	}
}
