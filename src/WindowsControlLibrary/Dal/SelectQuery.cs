/*
 * Collects the parts of a SELECT through chained calls and joins them in QueryString. Select and
 * Where replace earlier values, while LeftJoin and OrderBy append in call order. From must have
 * been called before QueryString is read.
 */
using System.Collections.Generic;
using System.Linq;
using DatabaseLibrary.Dal;

namespace WindowsControlLibrary.Dal
{
	/// <summary>
	/// Baut eine SELECT-Abfrage; die Ergebnisspalten heißen wie die Spalten (ColumnName).
	/// </summary>
	public class SelectQuery
	{
		private bool distinct;
		private Column[] spalten = new Column[0];
		private Table von;
		private readonly List<string> joins = new List<string>();
		private Condition bedingung;
		private readonly List<string> sortierung = new List<string>();

		public SelectQuery Distinct()
		{
			distinct = true;
			return this;
		}

		public SelectQuery Select(params Column[] Columns)
		{
			spalten = Columns;
			return this;
		}

		public SelectQuery From(Table Table)
		{
			von = Table;
			return this;
		}

		public SelectQuery LeftJoin(Table Table, Condition On)
		{
			joins.Add(" LEFT JOIN " + Table.Name + " " + Table.Alias + " ON " + On.Sql);
			return this;
		}

		public SelectQuery Where(Condition Condition)
		{
			bedingung = Condition;
			return this;
		}

		public SelectQuery OrderBy(Column Column, SortOrder Order)
		{
			sortierung.Add(Column.Sql + " ASC");
			return this;
		}

		/// <summary>
		/// The result has the shape SELECT DISTINCT a, b FROM name alias LEFT JOIN ... WHERE ...
		/// ORDER BY ...; each join text starts with its own space, and WHERE and ORDER BY appear
		/// only when set.
		/// </summary>
		public string QueryString => "SELECT " + (distinct ? "DISTINCT " : "") + string.Join(", ", spalten.Select(s => s.Sql))
			+ " FROM " + von.Name + " " + von.Alias + string.Concat(joins)
			+ (bedingung == null ? "" : " WHERE " + bedingung.Sql)
			+ (sortierung.Count == 0 ? "" : " ORDER BY " + string.Join(", ", sortierung));
	}
}
