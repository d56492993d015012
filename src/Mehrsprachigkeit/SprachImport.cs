/*
 * Reads a bzip2-compressed XML DataSet from the file and upserts every row of each DataTable into
 * the database table of the same name on DbConnection.Current. It counts the rows in Zeilen and
 * advances the progress dialog once per table.
 */
using System.Data;
using System.IO;
using System.Linq;
using DatabaseLibrary;
using Daten;
using UpdateLibrary;

namespace Mehrsprachigkeit
{
	/// <summary>
	/// Spielt eine Sprachdatei ein: ein bzip2-komprimiertes XML-DataSet, dessen Zeilen in die
	/// gleichnamigen Tabellen des Mandanten (DbConnection.Current) geschrieben werden.
	/// </summary>
	public class SprachImport
	{
		public void Import(IProgressDialog ProgressDialog, string Datei, out int Zeilen)
		{
			Zeilen = 0;
			DataSet daten = new DataSet();
			daten.ReadXml(new MemoryStream(Toolz.Decompress(File.ReadAllBytes(Datei))));
			DbConnection db = DbConnection.Current;
			using (IProgressIncrement fortschritt = ProgressDialog.UseIncrement(daten.Tables.Count, "Tabellen", "werden eingespielt"))
			{
				foreach (DataTable tabelle in daten.Tables)
				{
					fortschritt.BeginIncrement(tabelle.TableName);
					string[] spalten = tabelle.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToArray();
					// Column i becomes parameter @pi, so columns Id, Text give INSERT INTO `t`
					// (`Id`,`Text`) VALUES (@p0,@p1) ON DUPLICATE KEY UPDATE
					// `Id`=VALUES(`Id`),`Text`=VALUES(`Text`); a row whose key already exists is
					// overwritten, not duplicated.
					string sql = "INSERT INTO `" + tabelle.TableName + "` (" + string.Join(",", spalten.Select(s => "`" + s + "`")) + ") VALUES ("
						+ string.Join(",", spalten.Select((s, i) => "@p" + i)) + ") ON DUPLICATE KEY UPDATE " + string.Join(",", spalten.Select(s => "`" + s + "`=VALUES(`" + s + "`)"));
					foreach (DataRow zeile in tabelle.Rows)
					{
						db.EnableExceptions();
						db.getScalar(sql, spalten.Select((s, i) => new Parameter("p" + i, zeile[s])).ToArray());
						// Inserted and overwritten rows are counted alike.
						Zeilen++;
					}
				}
			}
		}
	}
}
