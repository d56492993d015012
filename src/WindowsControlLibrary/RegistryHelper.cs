using System;
using System.Globalization;
using DatabaseLibrary;
using WindowsControlLibrary.Base;

namespace WindowsControlLibrary
{
	/// <summary>
	/// Einstellungen je Gruppe; die Einstellungen der Gruppe Mandant stehen in der Tabelle
	/// einstellung der Datenbank des Mandanten (DbConnection.Current).
	/// </summary>
	public class RegistryHelper
	{
		public static RegistryHelper GlobalRegistryHelper { get; } = new RegistryHelper();

		private RegistryHelper()
		{
		}

		public void SetValue(string Name, string SubKey, GlobalGroup Group, object Value)
		{
			string wert = Value is DateTime datum ? datum.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) : Convert.ToString(Value, CultureInfo.InvariantCulture);
			DbConnection.Current.EnableExceptions();
			DbConnection.Current.getScalar("REPLACE INTO einstellung (eGruppe, aSchluessel, aName, aWert) VALUES (@Gruppe, @Schluessel, @Name, @Wert)",
				new Parameter("Gruppe", (int)Group), new Parameter("Schluessel", SubKey ?? ""), new Parameter("Name", Name), new Parameter("Wert", wert));
		}
	}
}
