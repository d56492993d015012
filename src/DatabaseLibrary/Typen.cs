namespace DatabaseLibrary
{
	public enum DB_TYPE { MySQL, DBT_PGSQL }

	public enum DB_INTERFACE { UNDEFINED, MySQL }

	public enum TransMode { AutoCommit }

	/// <summary>
	/// Zustand einer Zeile in der Spalte "-Status-" einer FenvitoDataTable.
	/// </summary>
	public enum RecStats { REC_OKEY = 1, REC_NEW = 2, REC_DIRT = 3 }

	/// <summary>
	/// Als Parameterwert: die Spalte erhält ihren Default-Wert.
	/// </summary>
	public sealed class DBDefaultValue
	{
		public static readonly DBDefaultValue Value = new DBDefaultValue();

		private DBDefaultValue()
		{
		}
	}

	public class Parameter
	{
		public string Name { get; }

		public object Value { get; }

		public Parameter(string Name, object Value)
		{
			this.Name = Name;
			this.Value = Value;
		}
	}

	/// <summary>
	/// Zusatzspalte einer FenvitoDataTable, die nicht in der Datenbank steht.
	/// </summary>
	public class ColumnDescriptor
	{
		public string Name { get; }

		public ColumnDescriptor(string Name)
		{
			this.Name = Name;
		}
	}

	/// <summary>
	/// Zeitpunkt, wie ihn der Datenbank-Server liefert.
	/// </summary>
	public class FenvitoDate
	{
		public System.DateTime Wert { get; }

		public FenvitoDate(System.DateTime Wert)
		{
			this.Wert = Wert;
		}
	}
}
