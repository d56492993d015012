/*
 * Moves a user report definition between the database and an .xbr XML file. ExportReport reads the
 * benutzerreport row with its table joins, filter conditions, tables and fields into the DataSet
 * built by CreateDataTables, and writes it with an inline schema. ImportReport reads such a file
 * or an XML string and maps the file's table and field IDs to IDs in the target database by name.
 * It then inserts a new report with its joins and conditions inside one transaction. The DataSet,
 * the file dialogs and the table descriptors are instance state reused across calls, and ErrorMsg
 * holds the message of the last caught failure.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using System.Windows.Forms;
using DatabaseLibrary;
using DatabaseLibrary.Dal;

using Daten;
using WindowsControlLibrary.Dal;
using Fenvito.Dal.Schema;

namespace Fenvito.Berichtsgenerator
{
	public class XMLExport
	{
		/// <summary>
		/// Set when a failure is caught or the header is missing; ImportReport resets it at its
		/// start, ExportReport does not.
		/// </summary>
		private System.String errorMsg = "";
		/// <summary>
		/// Built by CreateDataTables. Export reuses and clears it on later calls, while import
		/// replaces it on every call.
		/// </summary>
		private DataSet ds;
		/// <summary>
		/// Holds only the Header table, which import reads first to get FormatVersion.
		/// </summary>
		private DataSet dsHeader;
		private DataTable dtConditions;
		private DataTable dtHeader;
		private DataTable dtFields;
		private DataTable dtJoinTables;
		private DataTable dtTables;
		/// <summary>
		/// Scratch reference reused while columns are configured.
		/// </summary>
		private DataColumn dc;
		/// <summary>
		/// These columns are kept so that primary keys and relations can be declared and import can
		/// read rows by column object; CreateDataTables replaces them together with ds.
		/// </summary>
		private DataColumn dcCnd_FldID;
		private DataColumn dcCnd_TblJnID;
		private DataColumn dcFld_FldID;
		private DataColumn dcFld_TblID;
		private DataColumn dcJnTbl_JnClmID;
		private DataColumn dcJnTbl_JnTblID;
		private DataColumn dcJnTbl_TblID;
		private DataColumn dcJnTbl_TblJnID;
		private DataColumn dcTbl_TblID;
		private OpenFileDialog openFileDlg;

		/// <summary>
		/// Written as the FormatVersion attribute of every exported header.
		/// </summary>
		public const int FormatVersion = 1;

		private SaveFileDialog saveFileDlg;

		/// <summary>
		/// Table descriptors with short aliases, used to name columns and build the export query.
		/// </summary>
		private TabelleTable tbt = new TabelleTable("t");
		private TablejoinTable tjt = new TablejoinTable("tj");
		private BenutzerreportTable brt = new BenutzerreportTable("br");
		private DatenbankfelderTable dft = new DatenbankfelderTable("df");
		private FilterconditionTable fct = new FilterconditionTable("fc");

		public string ErrorMsg => errorMsg;

		public XMLExport()
		{
		}

		/// <summary>
		/// Doubles backslashes and single quotes so a value can sit inside a single-quoted SQL
		/// literal, e.g. O'Neil becomes O''Neil and a\b becomes a\\b; null stays null.
		/// </summary>
		private static string EscapeSqlText(string value)
		{
			if (value == null)
				return null;
			return value.Replace("\\", "\\\\").Replace("'", "''");
		}

		/// <summary>
		/// Builds five tables whose attribute-mapped columns become XML attributes. Primary keys
		/// are TableID, FieldID and TableJoinID. The relations add foreign keys, and with
		/// EnforceConstraints on, a child row whose non-null key has no parent row throws, so
		/// parents must be added first.
		/// </summary>
		private void CreateDataTables(int Version)
		{

			ds = new DataSet("CustomReport");
			dtHeader = ds.Tables.Add("Header");
			dc = dtHeader.Columns.Add("FormatVersion", typeof(int));
			dc.ColumnMapping = MappingType.Attribute;
			dc.AllowDBNull = false;
			dc = dtHeader.Columns.Add("Name");
			dc.ColumnMapping = MappingType.Attribute;
			dc.AllowDBNull = false;
			dc = dtHeader.Columns.Add("Comment");
			dc = dtHeader.Columns.Add("ModulID", typeof(int));
			dc.AllowDBNull = false;
			dc = dtHeader.Columns.Add("FormName");
			dc = dtHeader.Columns.Add("FormID", typeof(int));
			dc = dtHeader.Columns.Add("FENVITO_Version");
			dc.ColumnMapping = MappingType.Attribute;
			dc.AllowDBNull = false;
			dc = dtHeader.Columns.Add("Optimize", typeof(bool));
			dc.AllowDBNull = false;
			dtTables = ds.Tables.Add("Tables");
			dc = dtTables.Columns.Add("Name");
			dc.AllowDBNull = false;
			dcTbl_TblID = dtTables.Columns.Add("TableID", typeof(int));
			dcTbl_TblID.ColumnMapping = MappingType.Attribute;
			dcTbl_TblID.AllowDBNull = false;
			dtTables.PrimaryKey = new DataColumn[1] { dcTbl_TblID };
			dtFields = ds.Tables.Add("Fields");
			dc = dtFields.Columns.Add("Name");
			dc.AllowDBNull = false;
			dcFld_FldID = dtFields.Columns.Add("FieldID", typeof(int));
			dcFld_FldID.ColumnMapping = MappingType.Attribute;
			dcFld_FldID.AllowDBNull = false;
			dcFld_TblID = dtFields.Columns.Add("TableID", typeof(int));
			dcFld_TblID.ColumnMapping = MappingType.Attribute;
			dcFld_TblID.AllowDBNull = false;
			dc = dtFields.Columns.Add("Descr");
			dc.AllowDBNull = false;
			dc = dtFields.Columns.Add("Type", typeof(int));
			dc.AllowDBNull = false;
			dtFields.PrimaryKey = new DataColumn[1] { dcFld_FldID };
			dtJoinTables = ds.Tables.Add("JoinTables");
			dcJnTbl_TblJnID = dtJoinTables.Columns.Add("TableJoinID", typeof(int));
			dcJnTbl_TblJnID.ColumnMapping = MappingType.Attribute;
			dcJnTbl_TblJnID.AllowDBNull = false;
			dcJnTbl_TblID = dtJoinTables.Columns.Add("TableID", typeof(int));
			dcJnTbl_TblID.ColumnMapping = MappingType.Attribute;
			dcJnTbl_TblID.AllowDBNull = false;
			dc = dtJoinTables.Columns.Add("Alias");
			dc.ColumnMapping = MappingType.Attribute;
			dc.AllowDBNull = false;
			dc = dtJoinTables.Columns.Add("JoinType", typeof(byte));
			dc.AllowDBNull = false;
			dcJnTbl_JnTblID = dtJoinTables.Columns.Add("JoinTableID", typeof(int));
			dcJnTbl_JnClmID = dtJoinTables.Columns.Add("JoinColumnID", typeof(int));
			dtJoinTables.PrimaryKey = new DataColumn[1] { dcJnTbl_TblJnID };
			dtConditions = ds.Tables.Add("Conditions");
			dcCnd_TblJnID = dtConditions.Columns.Add("TableJoinID", typeof(int));
			dcCnd_TblJnID.ColumnMapping = MappingType.Attribute;
			dcCnd_TblJnID.AllowDBNull = false;
			dcCnd_FldID = dtConditions.Columns.Add("FieldID", typeof(int));
			dcCnd_FldID.ColumnMapping = MappingType.Attribute;
			dcCnd_FldID.AllowDBNull = false;
			dc = dtConditions.Columns.Add("Condition", typeof(sbyte));
			dc.AllowDBNull = false;
			dc = dtConditions.Columns.Add("Value1");
			dc.AllowDBNull = false;
			dc = dtConditions.Columns.Add("DisplayValue1");
			dc.AllowDBNull = false;
			dc = dtConditions.Columns.Add("Value2");
			dc = dtConditions.Columns.Add("DisplayValue2");
			ds.Relations.Add("Tables_Fields", dcTbl_TblID, dcFld_TblID).ParentKeyConstraint.ConstraintName = "PK_Tables_TableID";
			ds.Relations.Add("Tables_JoinTable", dcTbl_TblID, dcJnTbl_TblID);
			// Self-relation: a non-null JoinTableID must name a TableJoinID already in JoinTables,
			// which is why export reorders the joins before adding them.
			ds.Relations.Add("JoinTables_JoinTables", dcJnTbl_TblJnID, dcJnTbl_JnTblID).ParentKeyConstraint.ConstraintName = "PK_JoinTables_TableJoinID";
			ds.Relations.Add("JoinTables_Condition", dcJnTbl_TblJnID, dcCnd_TblJnID);
			// A non-null JoinColumnID must be a FieldID already in Fields, so fields are added
			// before joins.
			ds.Relations.Add("Fields_JoinColumnID", dcFld_FldID, dcJnTbl_JnClmID).ParentKeyConstraint.ConstraintName = "PK_Fields_FieldID";
			ds.Relations.Add("Fields_CondFieldID", dcFld_FldID, dcCnd_FldID);
			ds.EnforceConstraints = true;
		}

		/// <summary>
		/// Returns -1 when the report row is missing or writing fails, 0 when the save dialog is
		/// cancelled, and 1 on success; exceptions raised before the final try block are not caught
		/// here.
		/// </summary>
		public int ExportReport(DbConnection Dbc, int ReportTableID)
		{
			var dtReport = new FenvitoDataTable(Dbc, $"SELECT b.*, f.aName AS aFormularName FROM benutzerreport b LEFT JOIN formulare f ON f.FormularID=b.FormularID WHERE BenutzerReportID={ReportTableID}");
			if (dtReport.RowCount == 0)
			{
				return -1;
			}

			// The dialog is created once, so its suggested name comes from the first exported
			// report, and later calls keep the last chosen file.
			if (saveFileDlg == null)
			{
				saveFileDlg = new SaveFileDialog();
				var name = dtReport.GetString("aBezeichnung");
				var chars = Path.GetInvalidFileNameChars();
				foreach (var c in chars)
				{
					// Invalid file name characters become spaces, e.g. "Umsatz/Monat" gives
					// "Umsatz Monat".
					name = name.Replace(c, ' ');
				}
				saveFileDlg.FileName = name;
				saveFileDlg.Filter = "FENVITO Report (*.xbr)|*.xbr";

			}
			if (saveFileDlg.ShowDialog() != System.Windows.Forms.DialogResult.OK)
				return 0;
			// First call builds the schema; later calls only empty the rows and keep the schema.
			if (ds == null)
			{
				CreateDataTables(FormatVersion);
			}
			else
			{
				ds.Clear();
			};
			// Selects each distinct table used by one of the report's joins or by a condition
			// pointing to such a join.
			var query = new SelectQuery();
			query.Distinct();

			query.Select(tbt.aTabellenName, tbt.TabelleID);
			query.From(tbt);
			query.LeftJoin(tjt, tjt.TabelleID == tbt.TabelleID);
			// Also joins the filter conditions, whose TableID holds the ID of the table join they
			// belong to.
			query.LeftJoin(fct, fct.TableID == tjt.TableJoinID);
			query.Where(tjt.BenutzerReportID == ReportTableID | fct.BenutzerReportID == ReportTableID);
			query.OrderBy(tbt.TabelleID, DatabaseLibrary.Dal.SortOrder.Ascending);

			var zdtTables = new FenvitoDataTable(Dbc, query.QueryString);

			// Fields used by the report's conditions or as join columns; UNION DISTINCT drops a
			// field that appears in both.
			var zdtFields = new FenvitoDataTable(Dbc, "(SELECT d.* FROM datenbankfelder d JOIN filtercondition f ON f.FieldID=d.DatenbankfeldID WHERE f.BenutzerReportID=" + ReportTableID.ToString() +
								") UNION DISTINCT (SELECT d.* FROM datenbankfelder d JOIN tablejoin j ON d.DatenbankfeldID=j.JoinColumnID WHERE j.BenutzerReportID=" + ReportTableID.ToString() +
								") ORDER BY DatenbankfeldID");

			var zdtJoinTables = new FenvitoDataTable(Dbc, "SELECT j.* FROM tablejoin j WHERE BenutzerReportID=" + ReportTableID.ToString() + " ORDER BY eJoinType,TableJoinID,JoinTableID");

			var zdtConditions = new FenvitoDataTable(Dbc, "SELECT f.* FROM filtercondition f WHERE BenutzerReportID=" + ReportTableID.ToString());

			var ver = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
			var fenvitoVersion = String.Format("{0}.{1}.{2:D2}.{3:D2}", ver.Major, ver.Minor, ver.Build, ver.Revision);


			dtReport.First();

			// Values follow the column order of Header: FormatVersion, Name, Comment, ModulID,
			// FormName, FormID, FENVITO_Version, Optimize.
			dtHeader.Rows.Add(new Object[]
			{
				FormatVersion, 
				dtReport[brt.aBezeichnung.ColumnName],
				dtReport[brt.aBemerkungen.ColumnName],
				dtReport[brt.ModulID.ColumnName],
				dtReport["aFormularName"],
				dtReport[brt.FormularID.ColumnName],
				fenvitoVersion,
				true // Optimierung einschalten
			});
			// Tables go in first, because Fields and JoinTables refer to them through relations.
			zdtTables.First();
			while (!zdtTables.EOF)
			{
				dtTables.Rows.Add(new Object[]
				{
					zdtTables[tbt.aTabellenName.ColumnName],
					zdtTables[tbt.TabelleID.ColumnName]
				});
				zdtTables.Next();
			}
			zdtFields.First();
			while (!zdtFields.EOF)
			{
				dtFields.Rows.Add(new Object[]
				{
					zdtFields[dft.aFeld.ColumnName],
					zdtFields[dft.DatenbankfeldID.ColumnName],
					zdtFields[dft.TabelleID.ColumnName],
					zdtFields[dft.aBezeichnung.ColumnName],
					zdtFields[dft.eTyp.ColumnName]
				});
				zdtFields.Next();
			}

			var ColJoinTableID = zdtJoinTables.GetOrdinal(tjt.JoinTableID.ColumnName);
			// Tabellen-Joins, deren Verweis auf einen anderen Tabellen-Join rückwärts steht,
			// umsortieren

			for (int i = 0; i < 20; i++)
			{
				// Each pass looks for the first join whose JoinTableID points to a row placed
				// after it. ok stays true only when a whole pass finds none, and at most 20 passes
				// run.
				var ok = true;
				zdtJoinTables.First();
				while (!zdtJoinTables.EOF)
				{
					var idx = zdtJoinTables.Cursor;
					// A null JoinTableID reads as 0 and is treated as no reference.
					var id = zdtJoinTables.GetNullsafeInt(ColJoinTableID, 0);
					if (id != 0)
					{
						// Locate moves the cursor to the referenced join, so its position is
						// compared with idx.
						if (zdtJoinTables.Locate("TableJoinID", id.ToString()) && zdtJoinTables.Cursor>idx)
						{
							// Appends a copy of the offending row and deletes the original, then
							// restarts the pass because positions have shifted. For example, A
							// pointing to B in order A, B becomes B, A.
							zdtJoinTables.MoveTo(idx);
							var row = zdtJoinTables.CurrentDataRow;
							zdtJoinTables.AddDataRow(row);
							zdtJoinTables.DeleteRow(idx);
							ok = false;
							break;
						}
						// Restores the cursor after Locate moved it, so Next continues after the
						// current row.
						zdtJoinTables.MoveTo(idx);
					}
					zdtJoinTables.Next();
				}
				if (ok)
					break;
			}

			// Rows still out of order after 20 passes are added as they stand.
			zdtJoinTables.First();
			while (!zdtJoinTables.EOF)
			{
				dtJoinTables.Rows.Add(new Object[]
				{
					zdtJoinTables[tjt.TableJoinID.ColumnName],
					zdtJoinTables[tjt.TabelleID.ColumnName],
					zdtJoinTables[tjt.aAlias.ColumnName],
					zdtJoinTables.GetByte(tjt.eJoinType.ColumnName),
					zdtJoinTables[tjt.JoinTableID.ColumnName],
					zdtJoinTables[tjt.JoinColumnID.ColumnName]
				});
				zdtJoinTables.Next();
			}
			zdtConditions.First();
			while (!zdtConditions.EOF)
			{
				// An empty aWert2 stores null in both Value2 and DisplayValue2, the two nullable
				// condition columns.
				var wert2 = zdtConditions.GetString(fct.aWert2.ColumnName);
				dtConditions.Rows.Add(new Object[]
				{
					zdtConditions[fct.TableID.ColumnName],
					zdtConditions[fct.FieldID.ColumnName],
					zdtConditions[fct.eConditionType.ColumnName],
					zdtConditions[fct.aWert1.ColumnName],
					zdtConditions[fct.aAnzeigeWert1.ColumnName],
					wert2 == ""		? Convert.DBNull : zdtConditions[fct.aWert2.ColumnName],
					wert2 == ""		? Convert.DBNull : zdtConditions[fct.aAnzeigeWert2.ColumnName]
				});
				zdtConditions.Next();
			}
			try
			{
				var fileName = saveFileDlg.FileName;
				// The suffix check is case-sensitive, so "x.XBR" is saved as "x.XBR.xbr".
				if (!fileName.EndsWith(".xbr"))
					fileName += ".xbr";
				// WriteSchema embeds the XSD, so the file carries its own column types.
				ds.WriteXml(fileName, XmlWriteMode.WriteSchema);
				return 1;
			}
			catch (Exception ex)
			{
				errorMsg = ex.Message;
				System.Diagnostics.Trace.WriteLine(errorMsg);
				return -1;
			}
		}

		/// <summary>
		/// Reads from XMLString when it is given, otherwise from a file chosen in a dialog. Returns
		/// 0 on cancel, -1 on any read or database error, and 1 after commit.
		/// </summary>
		public int ImportReport(DbConnection Dbc, System.String XMLString)
		{
			errorMsg = "";
			if (XMLString == null)
			{
				if (openFileDlg == null)
				{
					openFileDlg = new OpenFileDialog();
					openFileDlg.Filter = "FENVITO Report (*.xbr)|*.xbr";

				}
				if (openFileDlg.ShowDialog() != DialogResult.OK)
					return 0;
			}

			if (dsHeader == null)
			{
				dsHeader = new DataSet();
			}
			else
			{
				// Drops the Header table of a previous import before adding a fresh one.
				dsHeader.Tables.Clear();
			};
			var tbl = dsHeader.Tables.Add("Header");
			try
			{
				if (XMLString != null)
				{
					tbl.ReadXml(new StringReader(XMLString));
				}
				else
				{
					tbl.ReadXml(openFileDlg.FileName);
				}
			}
			catch (System.Exception ex)
			{
				errorMsg = ex.Message;
				System.Diagnostics.Trace.WriteLine(errorMsg);
				return -1;
			}

			// Reads only the Header table first so FormatVersion is known before the full schema
			// is built; a file without a header row is a read error.
			if (tbl.Rows.Count == 0)
			{
				errorMsg = "Die Datei enthält keinen Header.";
				System.Diagnostics.Trace.WriteLine(errorMsg);
				return -1;
			}
			var formatVersion = Convert.ToInt32(tbl.Rows[0]["FormatVersion"]);
			// Replaces ds and all the dc column fields with new objects, so the columns used below
			// belong to this import's tables.
			CreateDataTables(formatVersion);

			try
			{
				if (XMLString != null)
				{
					// IgnoreSchema skips the inline XSD and loads data into the schema just built,
					// dropping elements it does not define; constraint violations throw here.
					ds.ReadXml(new StringReader(XMLString), XmlReadMode.IgnoreSchema);
				}
				else
				{
					ds.ReadXml(openFileDlg.FileName, XmlReadMode.IgnoreSchema);
				}
			}
			catch (Exception ex)
			{
				// This failure goes to VerweisManager, and errorMsg stays empty.
				VerweisManager.SendException(ex);
				return -1;
			}

			var dtHeader = ds.Tables["Header"];

			var dtTables = ds.Tables["Tables"];
			// TID and FID hold IDs in the target database, filled by the name lookups below; TID
			// -1 marks a table not found.
			dtTables.Columns.Add("TID", typeof(int));	// TID = target id

			var dtFields = ds.Tables["Fields"];
			dtFields.Columns.Add("FID", typeof(int));	// FID = target id
			dtFields.Columns.Add("TID", typeof(int));	// TID = target id

			var dtJoinTables = ds.Tables["JoinTables"];

			var dtConditions = ds.Tables["Conditions"];

			var sb = new StringBuilder("(NULL,");
			// ZIEL-Tabellen ermitteln
			foreach (DataRow row in dtTables.Rows)
			{
				// Names Kunde and Auftrag give "(NULL,'Kunde','Auftrag'," before the last comma is
				// replaced.
				sb.AppendFormat("'{0}',", EscapeSqlText(row["Name"].ToString()));
			}
			// Replaces the trailing comma with the closing bracket; the NULL keeps the list valid
			// when the file has no Tables rows.
			sb[sb.Length-1] = ')';
			var dtTabellen = new FenvitoDataTable(Dbc, "SELECT TabelleID, aTabellenName FROM tabelle WHERE aTabellenName IN " + sb.ToString());

			// Tabellen angleichen
			var TableMap = new System.Collections.Generic.Dictionary<int, int> (dtTables.Rows.Count);

			foreach (DataRow row in dtTables.Rows)
			{
				// Tables missing from the database get TID -1 and no TableMap entry, so their
				// fields cannot be mapped.
				if (dtTabellen.Locate("aTabellenName", row["Name"].ToString()))
				{
					var dbid = dtTabellen.GetInt32("TabelleID");
					row["TID"] = dbid;
					TableMap.Add((int) row["TableID"], dbid);
				}
				else
				{
					row["TID"] = -1;
				}
			}

			// Felder angleichen
			var unknownFields = 0;
			// Maps each file FieldID to a DatenbankfeldID, only for fields whose table was mapped
			// and whose name exists in that table.
			var FieldMap = new System.Collections.Generic.Dictionary<int, int> (dtFields.Rows.Count);

			foreach (DataRow row in dtFields.Rows)
			{
				int dbid;
				if (TableMap.TryGetValue((int) row[dcFld_TblID], out dbid))
				{
					// Compared with the escaped name. Only the first row read is used.
					using (var reader = Dbc.getResultReaderEx("SELECT DatenbankfeldID,TabelleID FROM datenbankfelder WHERE aFeld = '" + EscapeSqlText(row["Name"]?.ToString()) + "' AND TabelleID=" + dbid.ToString()))
					{
						if (reader.Read())
						{
							FieldMap.Add((int) row[dcFld_FldID], reader.GetInt32(0));
							row["FID"] = reader.GetInt32(0);
							row["TID"] = reader.GetInt32(1);
							continue;
						}
					}
				}
				unknownFields++;
			}
			if (unknownFields > 0)
			{
				foreach (DataRow row in dtFields.Rows)
				{
					if (row["FID"].Equals(System.DBNull.Value) || row["TID"].Equals(System.DBNull.Value))
						unknownFields++;
				}
			}

			// FENVITO-Datanbank reorganisieren
			try
			{
				// Every insert below runs in this transaction, and any exception rolls it back and
				// returns -1.
				Dbc.BeginTransaction_OBSOLETE();
				// The new report copies name, comment, form and module from the header, and
				// Versionhash takes the database default; reportID is the new row's ID.
				var drHdr = dtHeader.Rows[0];
				// Report neu einfügen
				int reportID = Dbc.InsertValues_ID("benutzerreport", new Parameter[] {
					new Parameter(brt.aBezeichnung.ColumnName, drHdr["Name"]),
					new Parameter(brt.aBemerkungen.ColumnName, drHdr["Comment"].ToString()),
					new Parameter(brt.FormularID.ColumnName, drHdr["FormID"]),
					new Parameter(brt.ModulID.ColumnName, drHdr["ModulID"]),
					new Parameter(brt.Versionhash.ColumnName, DBDefaultValue.Value)
					});
				
				var found = false;
				// joins neu einfügen und deren IDs vermerken/übersetzen
				var dtjoin = new FenvitoDataTable(Dbc, "tablejoin", "SELECT * FROM tablejoin WHERE FALSE", null, new string[] {"TableJoinID"});
				foreach (DataRow row in dtJoinTables.Rows)
				{
					// Adds one row per file join, with TabelleID taken from the TID of the
					// matching Tables row; that TID is -1 when the table was not found by name.
					dtjoin.AddRow();
					dtjoin["BenutzerReportID"] = reportID;
					found = false;
					foreach (DataRow row2 in dtTables.Rows)
					{
						if(row["TableID"].Equals(row2["TableID"]))
						{
							dtjoin["TabelleID"] = row2["TID"];
							found = true;
							break;
						}
					}
					if (!found)
					{
						dtjoin["TabelleID"] = null;
					}
					dtjoin["aAlias"] = row["Alias"];
					dtjoin["eJoinType"] = row["JoinType"];
				}
				// The first Update writes the joins without JoinTableID and JoinColumnID, because
				// those need the new IDs of other joins, which the second pass fills in.
				dtjoin.Update(TransMode.AutoCommit);
				{

					// Maps each file TableJoinID to the new database ID by matching aliases. If
					// two file joins share an alias, both database rows match the first one, and
					// Add throws on the duplicate key.
					var TableJoinMap = new System.Collections.Generic.Dictionary<int, int> (dtjoin.RowCount);
					dtjoin.First();
					while (!dtjoin.EOF)
					{
						var alias = dtjoin.GetString("aAlias");
						found = false;
						foreach (DataRow row in dtJoinTables.Rows)
						{
							if (row["Alias"].ToString() == alias)
							{
								var dbid = dtjoin.GetInt32("TableJoinID");
								TableJoinMap.Add((int) row["TableJoinID"], dbid);
								found = true;
								break;
							}
						}
						if (!found)
						{
							dtjoin["TabelleID"] = null;
						}
						dtjoin.Next();
					}

					// Second pass: translates JoinTableID and JoinColumnID through the maps, and a
					// reference whose target was not mapped is left unset.
					dtjoin.First();
					while (!dtjoin.EOF)
					{
						var alias = dtjoin.GetString("aAlias");
						found = false;
						foreach (DataRow row in dtJoinTables.Rows)
						{
							if (row["Alias"].ToString() == alias)
							{
								// join-Tabelle ersetzen 
								var val = row["JoinTableID"];
								if (!(val is DBNull))
								{
									int dbid;
									if (TableJoinMap.TryGetValue((int)val, out dbid))
									{
										dtjoin["JoinTableID"] = dbid;
									}
									else
									{
										dbid = -1;
									}
								}
								// join-Field ersetzen
								val = row["JoinColumnID"];
								if (!(val is DBNull))
								{
									int dbid;
									if (FieldMap.TryGetValue((int)val, out dbid))
									{
										dtjoin["JoinColumnID"] = dbid;
									}
									else
									{
										dbid = -1;
									}
								}
								found = true;
								break;
							}
						}
						if (!found)
						{
							dtjoin["TabelleID"] = null;
						}
						dtjoin.Next();
					}
					dtjoin.Update(TransMode.AutoCommit);

					// filter einfügen
					found = false;
					// A condition is inserted only when both its join and its field were mapped;
					// any other condition increases unknownFields.
					foreach (DataRow row in dtConditions.Rows)
					{
						found = false;
						if (TableJoinMap.TryGetValue((int) row[dcCnd_TblJnID], out int tableID) && FieldMap.TryGetValue((int) row[dcCnd_FldID], out int fieldID))
						{
							Dbc.InsertValues("filtercondition", new Parameter[]
								{
									new Parameter(fct.BenutzerReportID.ColumnName, reportID),
									new Parameter(fct.TableID.ColumnName, tableID),
									new Parameter(fct.FieldID.ColumnName, fieldID),
									new Parameter(fct.eConditionType.ColumnName, row["Condition"]),
									new Parameter(fct.aWert1.ColumnName, row["Value1"]),
									new Parameter(fct.aAnzeigeWert1.ColumnName, row["DisplayValue1"]),
									new Parameter(fct.aWert2.ColumnName, (row["Value2"].Equals(System.DBNull.Value) ? "" : row["Value2"])),
									new Parameter(fct.aAnzeigeWert2.ColumnName, (row["DisplayValue2"].Equals(System.DBNull.Value) ? "" : row["DisplayValue2"]))
								});
						}
						else
						{
							unknownFields++;
						}
					}
				}
				Dbc.Commit_OBSOLETE();
			}
			catch (Exception ex)
			{
				Dbc.Rollback_OBSOLETE();
				errorMsg = ex.Message;
				System.Diagnostics.Trace.WriteLine(errorMsg);
				return -1;
			}
			return 1;
		}
	}
}
