/*
 * Builds SQL condition text from typed table and column descriptions. A Table subclass creates its
 * Column objects through Spalte, and each Column renders as alias.column. Its == and != operators
 * return a Condition that holds the finished SQL fragment, and | combines two conditions into one.
 */
namespace DatabaseLibrary.Dal
{
	public enum SortOrder { Ascending }

	/// <summary>
	/// Eine Tabelle unter ihrem Alias in einer Abfrage.
	/// </summary>
	public abstract class Table
	{
		protected Table(string Name, string Alias)
		{
			this.Name = Name;
			this.Alias = Alias;
		}

		public string Name { get; }

		public string Alias { get; }

		/// <summary>
		/// Binds the column to this table instance, so its SQL uses this instance's alias.
		/// </summary>
		protected Column Spalte(string ColumnName)
		{
			return new Column(this, ColumnName);
		}
	}

	/// <summary>
	/// Eine Spalte; == und != mit einer Spalte oder einem Wert ergeben eine Bedingung.
	/// </summary>
	public class Column
	{
		internal Column(Table Table, string ColumnName)
		{
			this.Table = Table;
			this.ColumnName = ColumnName;
		}

		public Table Table { get; }

		public string ColumnName { get; }

		internal string Sql => Table.Alias + "." + ColumnName;

		public static Condition operator ==(Column A, Column B)
		{
			return new Condition(A.Sql + " = " + B.Sql);
		}

		public static Condition operator !=(Column A, Column B)
		{
			return new Condition(A.Sql + " <> " + B.Sql);
		}

		public static Condition operator ==(Column A, object B)
		{
			return new Condition(A.Sql + " = " + DbTools.ValueToDBValue(B));
		}

		public static Condition operator !=(Column A, object B)
		{
			return new Condition(A.Sql + " <> " + DbTools.ValueToDBValue(B));
		}
	}

	public class Condition
	{
		internal Condition(string Sql)
		{
			this.Sql = Sql;
		}

		internal string Sql { get; }

		public static Condition operator |(Condition A, Condition B)
		{
			// The parentheses keep the OR together when the result is joined with further
			// conditions, e.g. (t.A = 1 OR t.B = 2).
			return new Condition("(" + A.Sql + " OR " + B.Sql + ")");
		}
	}
}
