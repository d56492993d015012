/*
 * Describes the tables tabelle, tablejoin, benutzerreport, datenbankfelder and filtercondition as
 * Table subclasses whose Column fields name the stored columns, so that conditions can be written
 * in code. Each instance takes an alias, which lets one table appear twice in a query.
 */
using DatabaseLibrary.Dal;

namespace Fenvito.Dal.Schema
{
	/// <summary>
	/// Example: new TablejoinTable("j").TabelleID == new TabelleTable("t").TabelleID yields the
	/// condition text "j.TabelleID = t.TabelleID".
	/// </summary>
	public class TabelleTable : Table
	{
		public readonly Column TabelleID;
		public readonly Column aTabellenName;

		public TabelleTable(string Alias) : base("tabelle", Alias)
		{
			// These strings go into the SQL unchanged, so each one must equal the stored column
			// name.
			TabelleID = Spalte("TabelleID");
			aTabellenName = Spalte("aTabellenName");
		}
	}

	/// <summary>
	/// BenutzerReportID, TabelleID, JoinTableID and JoinColumnID hold IDs that can be compared with
	/// the ID columns of the other descriptions here.
	/// </summary>
	public class TablejoinTable : Table
	{
		public readonly Column TableJoinID;
		public readonly Column BenutzerReportID;
		public readonly Column TabelleID;
		public readonly Column aAlias;
		public readonly Column eJoinType;
		public readonly Column JoinTableID;
		public readonly Column JoinColumnID;

		public TablejoinTable(string Alias) : base("tablejoin", Alias)
		{
			TableJoinID = Spalte("TableJoinID");
			BenutzerReportID = Spalte("BenutzerReportID");
			TabelleID = Spalte("TabelleID");
			aAlias = Spalte("aAlias");
			eJoinType = Spalte("eJoinType");
			JoinTableID = Spalte("JoinTableID");
			JoinColumnID = Spalte("JoinColumnID");
		}
	}

	public class BenutzerreportTable : Table
	{
		public readonly Column aBezeichnung;
		public readonly Column aBemerkungen;
		public readonly Column ModulID;
		public readonly Column FormularID;
		public readonly Column Versionhash;

		public BenutzerreportTable(string Alias) : base("benutzerreport", Alias)
		{
			aBezeichnung = Spalte("aBezeichnung");
			aBemerkungen = Spalte("aBemerkungen");
			ModulID = Spalte("ModulID");
			FormularID = Spalte("FormularID");
			Versionhash = Spalte("Versionhash");
		}
	}

	/// <summary>
	/// DatenbankfeldID and TabelleID let a field row be matched to its table, e.g. f.TabelleID ==
	/// t.TabelleID.
	/// </summary>
	public class DatenbankfelderTable : Table
	{
		public readonly Column DatenbankfeldID;
		public readonly Column TabelleID;
		public readonly Column aFeld;
		public readonly Column aBezeichnung;
		public readonly Column eTyp;

		public DatenbankfelderTable(string Alias) : base("datenbankfelder", Alias)
		{
			DatenbankfeldID = Spalte("DatenbankfeldID");
			TabelleID = Spalte("TabelleID");
			aFeld = Spalte("aFeld");
			aBezeichnung = Spalte("aBezeichnung");
			eTyp = Spalte("eTyp");
		}
	}

	/// <summary>
	/// Here the table and field IDs are named TableID and FieldID, so conditions must use these
	/// spellings, e.g. c.TableID == t.TabelleID.
	/// </summary>
	public class FilterconditionTable : Table
	{
		public readonly Column BenutzerReportID;
		public readonly Column TableID;
		public readonly Column FieldID;
		public readonly Column eConditionType;
		public readonly Column aWert1;
		public readonly Column aAnzeigeWert1;
		public readonly Column aWert2;
		public readonly Column aAnzeigeWert2;

		public FilterconditionTable(string Alias) : base("filtercondition", Alias)
		{
			BenutzerReportID = Spalte("BenutzerReportID");
			TableID = Spalte("TableID");
			FieldID = Spalte("FieldID");
			eConditionType = Spalte("eConditionType");
			aWert1 = Spalte("aWert1");
			aAnzeigeWert1 = Spalte("aAnzeigeWert1");
			aWert2 = Spalte("aWert2");
			aAnzeigeWert2 = Spalte("aAnzeigeWert2");
		}
	}
}
