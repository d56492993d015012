/*
 * Runs SQL script files against a database connection and applies JSON blocks embedded in them as
 * merges into table rows. Start_Create or Start_Update store the variable list, then Parser hands
 * each file to Parser2. Parser2 reads each line, drops comments, tracks quoted literals and
 * collapses spaces into a phrase buffer, which Add_Phrase scans for $...$ switches and appends to
 * the statement until a semicolon ends it. Each finished statement runs at once; on failure an
 * Abort/Retry/Ignore dialog decides whether to stop, repeat or go on. JSON blocks are deserialized
 * into strukkyL1 and applied by JSON_DbUpdate. Buffers, error code and line count live in instance
 * fields, so runs on one instance must not overlap.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;

using Tools;
using Daten;
using DatabaseLibrary;
using DatabaseLibrary.JSON;
using WindowsControlLibrary.Benutzerverwaltung;
using WindowsControlLibrary.Globalization;

namespace WindowsControlLibrary.Mandanten
{
	public class Generator
	{
		public event ParserEventHandler Parsing;
		public event EventHandler Progress;

		/// <summary>
		/// Extra columns added to the loaded table in JSON_DbUpdate: a per-row state, and the
		/// parsed JSON of the reference and update columns.
		/// </summary>
		private static ColumnDescriptor[] a_cd = new ColumnDescriptor[]
				{
					new ColumnDescriptor("-Status-"),
					new ColumnDescriptor("-JSON_Ref-"),
					new ColumnDescriptor("-JSON_Upd-")
				};
		private DbConnection dbConn;
		/// <summary>
		/// Holds the current phrase, the text gathered since the last flush, before Add_Phrase
		/// moves it into sbSQL.
		/// </summary>
		StringBuilder sb = new StringBuilder(100);
		private StringBuilder sbJSON = new StringBuilder(1000);
		private StringBuilder sbSQL = new StringBuilder(100);
		/// <summary>
		/// While true, scanned text goes to sbJSON instead of sbSQL; Parser2 resets it at the start
		/// of each file.
		/// </summary>
		private bool bJSONScan;
		private bool bText;
		/// <summary>
		/// Turns on variable substitution from prv_sl; it is set by $VAR_ON$ and is not reset
		/// between files.
		/// </summary>
		private bool bVarScan;
		/// <summary>
		/// Quote character that opened the current literal, so a different quote inside it is kept
		/// as plain text.
		/// </summary>
		private char txtChr;
		private int last_percent;
		/// <summary>
		/// Counts every line read by this instance across all files and runs, as it is never reset;
		/// it drives the progress percentage and the line shown in error dialogs.
		/// </summary>
		public int line_count;
		public int max_lines = 61000;
		/// <summary>
		/// Value sent with the Parsing event before each file; a $DLL_n$ switch in a script sets it
		/// to the digit n.
		/// </summary>
		private int parser_cnt;
		private SortedList<string, string> prv_sl;
		/// <summary>
		/// Affected-row count of the last non-SELECT statement.
		/// </summary>
		public int res;
		/// <summary>
		/// Result code: 0 on success, 1 after $EXIT_SCRIPT$, -1 for parse errors or Abort, -2 for a
		/// missing $DATABASE1$, -3 if that database exists, -4 for an unsupported database type, -6
		/// for a missing file.
		/// </summary>
		public int sql_err;

		/// <summary>
		/// Set to true whenever the user picks Abort in an error dialog; this class never sets it
		/// back to false.
		/// </summary>
		public static bool Abort = false;

		public Generator(DbConnection DBConnection)
		{
			// Without a logged-in user no permission call is made.
			if (User.Current != null)
			{
				User.Current.RollePermissionEx(Rolle.System_Mandant_Admin, RolleAccess.All);
			}
			this.sql_err = 0;
			this.dbConn = DBConnection;
		}

		/// <summary>
		/// Flushes sb into sbSQL or drops it; with BScan true and more than two characters it first
		/// handles $...$ switches. Returns true only for $EXIT_SCRIPT$, which tells the caller to
		/// stop the file.
		/// </summary>
		private bool Add_Phrase(bool BScan)
		{
			string sStr;
			int i, j;
			int iJsonStart = -1;
			if (this.sb.Length > 0)
			{
				if (BScan && this.sb.Length > 2)
				{
					sStr = this.sb.ToString();
					int s;
					string cmd = null;
					bool bCmd = false;

					// *** Sonderaktionen bearbeiten ***
					while (true)
					{
						// Example: for "$VAR_ON$ x", s is 0 and the next '$' is at 7, so i is 7, j
						// is 8 and cmd is "$VAR_ON$"; known switches are removed and the loop
						// looks for the next one.
						s = sStr.IndexOf('$');
						if (s <= -1 || s >= sStr.Length - 1)
						{
							break;
						}
						i = sStr.IndexOf('$', s + 1) - s;
						if (i <= 1)
						{
							break;
						}

						j = i + 1;

						cmd = sStr.Substring(s, j);
						// VAR scanning
						if (cmd == "$VAR_ON$")
						{
							sStr = sStr.Replace("$VAR_ON$", "");
							this.bVarScan = true;
						}
						else if (cmd == "$VAR_OFF$")
						{
							sStr = sStr.Replace("$VAR_OFF$", "");
							this.bVarScan = false;
						}
						// JSON scanning
						else if (cmd == "$JSON_BEGIN$" || cmd == "$JSON_BGN$" || cmd == "$JSON_ON$")
						{
							// do all JSON lines in one execution
							this.bJSONScan = true;
							// Remembers where JSON text begins in this phrase so $JSON_OFF$ can
							// cut the text between the two switches.
							sStr = sStr.Remove(s, j);
							iJsonStart = s;
						}
						else if (cmd == "$JSON_OFF$")
						{
							this.bJSONScan = false;
							sStr = sStr.Remove(s, j);
							i = s - iJsonStart;
							sStr = sStr.Remove(iJsonStart, i);
						}
						else
						{
							// Any other $...$ token ends the switch loop; it may be a command or a
							// variable name.
							bCmd = true;
							break;
						}
					}

					if (bCmd)
					{
						if (cmd == "$EXIT_SCRIPT$")
						{
							this.sql_err = 1;
							return true;
						}
						else if (cmd.StartsWith("$DLL_"))
						{
							// Only the one-digit form "$DLL_n$" is taken: for "$DLL_3$" the
							// character at offset 6 is '$' and the digit at offset 5 sets
							// parser_cnt to 3; the phrase is discarded, not added to the
							// statement.
							i = sStr.IndexOf("$DLL_");
							if (sStr[i + 6] == '$')
							{
								this.parser_cnt = int.Parse(sStr[i + 5].ToString());
								this.sb.Length = 0;
								return false;
							}
						}

						// Substitution runs only in this branch, so only a phrase that holds an
						// unrecognized $...$ token has its variables replaced, each key from
						// prv_sl by its value.
						if (this.bVarScan)
						{
							foreach (string sVar in prv_sl.Keys)
							{
								if (sStr.IndexOf(sVar) > -1)
								{
									sStr = sStr.Replace(sVar, prv_sl[sVar]);
								}
							}
						}
					}

					if (this.bJSONScan)
					{
						this.sbJSON.Append(sStr);
					}
					else
					{
						this.sbSQL.Append(sStr);
					}
					this.sb.Length = 0;
				}
				else
				{
					// Short or unscanned phrases, such as closed string literals, go into the
					// statement as they are unless JSON is being collected.
					if (!this.bJSONScan)
					{
						this.sbSQL.Append(this.sb);
					}
					this.sb.Length = 0;
				}
			}
			return false;
		}

		/// <summary>
		/// Sets sql_err to a negative code and shows a message when $DATABASE1$ is missing or
		/// empty, when a MySQL database of that lowercased name already exists, or when the
		/// connection is not MySQL; Start_Create parses only if sql_err stays 0.
		/// </summary>
		private void CheckDB()
		{
			string sDB = "";

			if (prv_sl.Count > 0 && prv_sl.ContainsKey("$DATABASE1$"))
			{
				sDB = prv_sl["$DATABASE1$"];
			}

			if (sDB == "")
			{
				sql_err = -2;
				this.ShowMessageBox("Die Variable $DATABASE1$ wurde nicht deklariert.", null);
				return;
			}

			if (this.dbConn.DbType == DB_TYPE.MySQL)
			{
				if (this.dbConn.gettext("SHOW DATABASES LIKE " + DbTools.ValueToDBValue(sDB.ToLower())) != null)
				{
					sql_err = -3;
					this.ShowMessageBox("Es existiert bereits eine Datenbank unter diesem Namen.", null);
					return;
				}
			}
			else
			{
				sql_err = -4;
				this.ShowMessageBox("Dieser Datenbanktyp wird noch nicht unterstützt.", null);
				return;
			}
		}

		/// <summary>
		/// Merges the update values of each strukkyL2 entry into the JSON column A.updField of the
		/// row whose reference JSON matches, or adds a new row when none matches and A.newRows is
		/// set; all changes are written by a single Update call at the end.
		/// </summary>
		public void JSON_DbUpdate(strukkyL1 A)
		{
			// Without a connection of its own, a new connection is built from fixed settings.
			DbConnection dp_DbConn = this.dbConn ?? new DbConnection(new DbConnectionRaw("mand1", "localhost", 3306u, "root", ""));
			dp_DbConn.EnableCmdQueue(true);

			// A sorted list gives one entry per column name, so a column named in several lists is
			// selected only once.
			SortedList<string, Object> aList = new SortedList<string, object>();
			aList.Add(A.updField, null);
			foreach (string str in A.uniKeys)
			{
				if (!aList.ContainsKey(str))
				{
					aList.Add(str, null);
				}
			}
			foreach (string str in A.refFields)
			{
				if (!aList.ContainsKey(str))
				{
					aList.Add(str, null);
				}
			}
			foreach (string str in A.auxFields)
			{
				if (!aList.ContainsKey(str))
				{
					aList.Add(str, null);
				}
			}

			// The first and last character of the joined list are dropped and single quotes become
			// backticks; a result of four characters or fewer selects all columns with "*".
			string fList = DbTools.Tuple2String<string>(aList.Keys);
			string fString = "*";
			if (fList.Length > 4)
			{
				fList = fList.Substring(1, fList.Length - 2).Replace('\'', '`');
				fString = fList;
			}

			FenvitoDataTable aZDT = new FenvitoDataTable(dp_DbConn, A.tablename, "SELECT " + fString + " FROM " + A.tablename, a_cd, A.uniKeys.ToArray());
			aZDT.AutoInc = A.autoInc;

			int iState = aZDT.GetOrdinal("-Status-");
			int iRef = aZDT.GetOrdinal("-JSON_Ref-");
			int iUpd = aZDT.GetOrdinal("-JSON_Upd-");

			IsoCode code = IsoCode.GER;

			// Parses the reference column refFields[0] and the update column of every row once, so
			// the matching loop below compares parsed values.
			aZDT.First();
			while (!aZDT.EOF)
			{
				aZDT[iRef] = new ZJson(code, aZDT.GetString(A.refFields[0]));
				aZDT[iUpd] = new ZJson(code, aZDT.GetString(A.updField));
				aZDT.Next();
			}

			int? iAuxID = null;

			// 1. Update-Fases

			foreach (strukkyL2 sL2 in A.strL2)
			{
				// Only the first reference value of each entry is used for matching.
				ZJson zJRef = new ZJson(code, sL2.refValues[0]);
				string sJRef = zJRef.GetString(code);
				int iBlind = 0;

				do
				{
					bool bL2exists = false;
					iBlind = 0;

					for (aZDT.First(); !aZDT.EOF && !bL2exists; )
					{
						aZDT.GetInt32(iState);

						ZJson zLRef = aZDT[iRef] as ZJson;

						// Rows without a reference value cannot match; they are marked okay and
						// skipped.
						if (zLRef == null || zLRef.IsEmpty)
						{
							aZDT[iState] = (int)RecStats.REC_OKEY;
							iBlind++;
							aZDT.Next();
							continue;
						}

						// Compares the reference texts in the A.strCmp mode, which is
						// case-insensitive unless the JSON sets it otherwise.
						if (string.Compare(zLRef.GetString(code), sJRef, A.strCmp) == 0)
						{
							zJRef = new ZJson(code, sL2.updValue);

							ZJson zLUpd = aZDT[iUpd] as ZJson;

							bL2exists = true;
							int iSet = 0;
							int iOk = 0;

							foreach (string name in zJRef.Keys)
							{
								iSet++;
								// When the update column is also a reference column, its "ger"
								// entry is the match key and is left as is.
								if (name == "ger" && A.refFields.Contains(A.updField))
								{
									iOk++;
								}
								else
								{
									string sNew = zJRef.GetString(name);
									string sOld = zLUpd.GetString(name);

									if (sNew == sOld)
									{
										iOk++;
									}
									else if (string.IsNullOrEmpty(sOld) || sL2.overwrite)
									{
										zLUpd.SetString(name, sNew);
										aZDT[A.updField] = zLUpd.JSON;
										aZDT[iState] = (int)RecStats.REC_DIRT;
										iOk++;
									}
								}
							}
							aZDT[iState] = (int)RecStats.REC_OKEY;
						}

						if (bL2exists)
						{
							break;
						}
						aZDT.Next();
					}

					// With no matching row, a new row gets the update JSON and its aux columns,
					// taken by position from auxValues, so auxValues needs at least as many
					// entries as auxFields.
					if (!bL2exists && A.newRows)
					{
						// Neuen Eintrag in L2 anlegen
						aZDT.AddRow();

						aZDT[iState] = (int)RecStats.REC_NEW;
						aZDT[iUpd] = sL2.updValue;
						aZDT[A.updField] = sL2.updValue;

						for (int jj = 0; jj < A.auxFields.Count; jj++)
						{
							string sAuxValue = sL2.auxValues[jj];
							// "@NextAvailID@" asks the database for the next free ID once, then
							// counts up locally: if the first query returns 40, later new rows get
							// 41, 42 and so on; "@AI@" writes DBNull and any other text is stored
							// as is.
							if (sAuxValue == "@NextAvailID@")
							{
								if (iAuxID == null)
								{
									iAuxID = dp_DbConn.NextAvailableID(A.tablename, A.auxFields[jj]);
								}
								else
								{
									iAuxID = iAuxID.Value + 1;
								}
								aZDT[A.auxFields[jj]] = iAuxID.Value;
							}
							else if (sAuxValue == "@AI@")
							{
								aZDT[A.auxFields[jj]] = DBNull.Value;
							}
							else
							{
								aZDT[A.auxFields[jj]] = sAuxValue;
							}
						}
					}
				} while (iBlind < 0);
			}
			aZDT.Update();
		}

		/// <summary>
		/// Applies the collected JSON block and returns 0 on success; on failure it shows the error
		/// with the SQL log and returns sql_err, which becomes -1 only if the user picks Abort.
		/// </summary>
		private int JSON_Processor()
		{
			try
			{
				strukkyL1 strL1 = ZJson.DeserializeObject<strukkyL1>(sbJSON.ToString().Trim());
				JSON_DbUpdate(strL1);
				return 0;
			}
			catch (Exception ex)
			{
				VerweisManager.SendException(ex, null, null, null, null, null, false, MessageOutput.Protocol);
				// The InnoDB status adds the text of the latest foreign-key error, if any, to the
				// message.
				string str = "Aktueller Zeitstempel: " + DateTime.Now.ToString() + "\r\r" + ex.Message + "\r\r**********************************\r\r" + InnoDB_Status(this.dbConn) + "\r\rHinweis: Der vollständige InnoDB-Status wurde im TEMP-Ordner gespeichert.";
				List<String> aList = this.dbConn.Datenbankverbindung.GetCommandStrings();
				if (aList != null)
				{
					str += "\r\n\r\nSQL-Log:\r\n";
					foreach (string sLog in aList)
					{
						str = str + "\r\n" + sLog + ";";
					}
				}
				if (ShowMessageBox(str, "$JSON$") == DialogResult.Abort)
				{
					Abort = true;
					this.sql_err = -1;
				}
			}
			return this.sql_err;
		}

		/// <summary>
		/// Runs the files in order and stops at the first missing file or negative result; a
		/// positive result such as 1 from $EXIT_SCRIPT$ ends only that file. After a failure the
		/// cleanup files run and the first error code is restored, so a cleanup result never hides
		/// it.
		/// </summary>
		private void Parser(string[] Cleanup_files, string[] Files)
		{
			// Sends 0 before the first file and 6 after a run without errors.
			this.OnParsing(new ParserEventArgs(0));
			foreach (string sFile in Files)
			{
				if (!File.Exists(sFile))
				{
					this.sql_err = -6;
					this.ShowMessageBox("Die Datei '" + sFile + "' konnte nicht gefunden werden.", null);
					break;
				}
				this.OnParsing(new ParserEventArgs(this.parser_cnt));
				this.sql_err = this.Parser2(sFile);
				if (this.sql_err < 0)
				{
					break;
				}
			}
			if (this.sql_err >= 0)
			{
				this.OnParsing(new ParserEventArgs(6));
			}
			else
			{
				int first_err = this.sql_err;
				foreach (string sCleanupFile in Cleanup_files)
				{
					if (!File.Exists(sCleanupFile))
					{
						this.sql_err = -6;
						this.ShowMessageBox("Die Datei '" + sCleanupFile + "' konnte nicht gefunden werden.", null);
						break;
					}
					if (this.Parser2(sCleanupFile) != 0)
					{
						break;
					}
				}
				this.sql_err = first_err;
			}
		}

		/// <summary>
		/// Splits one file into statements and runs each at once; it returns 0 on success, 1 after
		/// $EXIT_SCRIPT$ or -1 on a parse error or Abort.
		/// </summary>
		private int Parser2(string Filename)
		{
			bool bMultiRemark = false;
			bool bSqlEnde = false;
			bool bIgnore = false;
			bool bEof;
			char cName = '\0';
			char cChPrv = '\0';
			string sChr0 = "";
			string sChr1 = "";
			string sExec = "";
			string sLine;

			int iLen;

			StreamReader txtReader = null;

			this.sql_err = 0;
			this.sb.Length = 0;
			this.sbSQL.Length = 0;
			this.sbJSON.Length = 0;
			this.bJSONScan = false;
			this.bText = false;

			try
			{
				// Script files are read as Windows-1252.
				txtReader = new StreamReader(Filename, Encoding.GetEncoding(1252));
				bEof = (sLine = txtReader.ReadLine()) == null;
				if (!bEof)
				{
					this.line_count++;
					this.OnProgress(null);
				}

				while (!bEof && this.sql_err == 0)
				{
					// iLen is the number of characters left from index i, the current one
					// included: for "ab;" it is 3 at i = 0, so "iLen > 1" means a next character
					// exists.
					iLen = sLine.Length + 1;
					for (int i = 0; i < sLine.Length; i++)
					{
						iLen--;

						// *** Zeichenauswertung ***
						cName = sLine[i];

						// *** Backslash/Escape-Auswertung ***
						if (cName == '\\')
						{
							if (iLen > 1)
							{
								// Sonderfall: MULTILINE-Comment, soll nur übernommen werden bei !bMultiRemark
								if (!bMultiRemark)
								{
									sb.Append(cName);
									sb.Append(sLine[i + 1]);
								}
								cChPrv = '\0'; // Auch der Wiedereinstieg in Multicomment soll hier verhindert werden.
								iLen--;
								i++;
								continue;
							}
							else
							{
								sChr0 = "Fehlerhafte Escape-Sequenz: ";
								sChr0 += sbSQL.ToString() + sb.ToString() + cName.ToString();
								this.ShowMessageBox(sChr0, Filename);
								this.sql_err = -1;
								break;
							}
						}

						// *** Kommentareinstieg prüfen ***
						if (!this.bText)
						{
							if (cName == '/')
							{
								// *** Multicomment aktiv? Prüfe auf Auflösung ***
								// *** Beispiel: "%0B % \\*/" !!! Auflösung vorher abgebrochen !!!
								// *** Kommentarauflösung also in den Backslash-Block aufnehmen!
								if (bMultiRemark)
								{
									if (i > 0 && sLine[i - 1] == '*')
									{
										// *** Kommentar ist abgeschlossen ***
										bMultiRemark = false;
										cChPrv = '\0';
										continue;
									}
								}
								else if (iLen > 1 && sLine[i + 1] == '*')
								{
									// *** Spezialkommentare erkennen!
									if (iLen > 2 && sLine[i + 2] == '!')
									{
										sb.Append("/*!"); // Spezialkommentar voranstellen
										bMultiRemark = false;
										iLen -= 2;
										i += 2;
									}
									else
									{
										// *** Kommentar öffnet ***
										bMultiRemark = true;
										iLen--;
										i++;
									}
									continue;
								}
							}
						}

						// *** Kommentar-Prüfung ***
						// *** JSON zwischenspeichern ***
						if (bJSONScan)
						{
							sbJSON.Append(cName);
						}
						// *** Multicomment: Hinweisen überspringen ***
						else if (bMultiRemark)
						{
							if (bJSONScan)
							{
								sbJSON.Append(cName);
							}
						}
						// *** String-/Text-Prüfung ***
						else if ("'\"".IndexOf(cName) > -1)
						{
							if (bText)
							{
								// Inside a literal, a doubled quote is copied as a pair and the
								// literal stays open.
								if (iLen > 1 && sLine[i + 1] == cName)
								{
									// ***
									// *** Escape-Sequenz ***
									// ***
									// Hier nur! die 2x Variaten, siehe der Backslashfall!
									sb.Append(cName);
									sb.Append(cName);
									iLen--;
									i++;
								}
								else if (cName != txtChr)
								{
									sb.Append(cName);
								}
								else
								{
									if (this.txtChr == cName)
									{
										bText = false;
										this.txtChr = '\0';
									}
									sb.Append(cName);
									// The closed literal is flushed without scanning, so '$'
									// inside quoted text is never taken as a switch or variable.
									if (!bText) Add_Phrase(false);
								}
							}
							else
							{
								// An opening quote first flushes the text before it with scanning,
								// which may turn on JSON mode or hit $EXIT_SCRIPT$.
								txtChr = cName;
								if (this.Add_Phrase(true)) break;
								// We want to process JSON seperately since sizes may exceed 16k, but we have to wait for instructions.
								if (bJSONScan)
								{
									this.sbJSON.Append(cName);
									this.sbJSON.Append(sLine.Substring(i + 1));
									// Reads whole lines from here on: $JSON_NEXT$ or $JSON_NXT$
									// applies the block collected so far and starts a new one,
									// $JSON_END$ or $JSON_OFF$ applies it and leaves JSON mode;
									// lines are joined without line breaks.
									while (true)
									{
										bEof = (sLine = txtReader.ReadLine()) == null;
										if (bEof)
										{
											break;
										}
										this.line_count++;
										this.OnProgress(null);

										string test = sLine.Trim();
										if (test == "$JSON_NEXT$" || test == "$JSON_NXT$")
										{
											this.JSON_Processor();
											this.sbJSON.Length = 0;
											this.sbSQL.Length = 0;
											this.sb.Length = 0;
											sLine = "";
											// Abort in the error dialog ends the file before the next block.
											if (this.sql_err != 0)
											{
												break;
											}
										}
										else if (test == "$JSON_END$" || test == "$JSON_OFF$")
										{
											this.bJSONScan = false;
											this.JSON_Processor();
											this.sbJSON.Length = 0;
											this.sbSQL.Length = 0;
											this.sb.Length = 0;
											sLine = "";
											break;
										}
										else
										{
											this.sbJSON.Append(sLine);
										}
									}
									break;
								}
								this.sb.Append(cName);
								bText = true;
							}
							cChPrv = '\0';
						}
						// *** alles außer bei Strings überspringen ***
						else if (bText)
						{
							sb.Append(cName);
							cChPrv = '\0';
						}
						// ***
						// *** Ab hier DB- oder SQL-Text ***
						// ***
						else
						{
							// '#', "--" at line end, "---" and "-- " start a comment that drops
							// the rest of the line.
							if (
								(cName == '#') ||
								(cName == '-' && iLen == 2 && sLine[i + 1] == '-') ||
								(cName == '-' && iLen >= 3 && (sLine.Substring(i, 3) == "---" || sLine.Substring(i, 3) == "-- "))
								)
							{
								// *** SQL-Kommentar: Rest der Zeile auslassen ***
								sExec = "";
								break;
							}

							// The text after ';' is kept in sExec and parsed as the next line once
							// the statement has run.
							if (cName == ';' && !bText)
							{
								// *** In den jetzigen Zeilenrest ist das ; geplant
								// *** Deshalb Ende nach Suche nach '/*' verlassen, nicht direkt beenden
								sExec = (i + 1 < sLine.Length) ? sLine.Substring(i + 1) : "";
								bSqlEnde = true;
								cChPrv = cName;
								break;
							}

							// A space is skipped when the previous kept character was a space, so
							// "a  b" becomes "a b".
							if (cName != ' ' || cChPrv != ' ')
							{
								// *** Leere überspringen, beim zweiten Leerzeichen -> also "  "
								sb.Append(cName);
								cChPrv = cName;
							}
						}
					}

					if (sql_err != 0)
					{
						return this.sql_err;
					}

					if (!bSqlEnde && !bJSONScan)
					{
						// Without an open literal the next line is joined with a space so words
						// from both lines stay apart.
						if (sExec == "" && (bText == false || bMultiRemark == true))
						{
							bEof = (sLine = txtReader.ReadLine()) == null;
							if (!bEof)
							{
								if (cChPrv != ';') sLine = " " + sLine;
								line_count++;
								this.OnProgress(null);
							}
						}
						else if (this.sb.ToString().StartsWith(@"'{\\rtf"))
						{
							bEof = (sLine = txtReader.ReadLine()) == null;
							if (!bEof)
							{
								if (cChPrv != ';') sLine = "\r\n" + sLine;
								line_count++;
								this.OnProgress(null);
							}
						}
						else
						{
							txtReader.Close();
							sChr0 = "Zeilenumbruch in einem String: " + sbSQL.ToString() + sb.ToString();
							this.ShowMessageBox(sChr0, Filename);
							this.sql_err = -1;
							return this.sql_err;
						}
					}
					else
					{
						if (!bJSONScan && (bText || bMultiRemark))
						{
							txtReader.Close();
							sChr0 = bMultiRemark ? "Kommentar (/*..*/) unvollständig: " : "Zeilenumbruch in einem String";
							sChr0 += sbSQL.ToString() + sbJSON.ToString() + sb.ToString();
							this.ShowMessageBox(sChr0, Filename);
							this.sql_err = -1;
							return this.sql_err;
						}
						// *** Planung im Ablauf ***
						if (Add_Phrase(true)) return this.sql_err;

						sChr1 = sbSQL.ToString().Trim();
						bSqlEnde = false;
						sbSQL.Length = 0;
						sb.Length = 0;

						// *** Text prüfen ***
						if (sChr1 != "")
						{
							// *** Schlüsselwort für Exception-Ignorieren ***
							if (sChr1.Contains("$IGNORE_1_EXCEPTION$"))
							{
								bIgnore = true;
								// The keyword's length is cut from the front, so the keyword has
								// to open the statement; it makes the next statement's error be
								// ignored without a dialog.
								sChr1 = sChr1.Substring("$IGNORE_1_EXCEPTION$".Length).TrimStart(' ');

								// The keyword alone applies to the next statement; the rest of the line is
								// read on.
								if (sChr1.Trim() == "")
								{
									sLine = sExec;
									sExec = "";
									continue;
								}
							}

							DialogResult result;
							do
							{
								result = System.Windows.Forms.DialogResult.Ignore;
								try
								{
									this.dbConn.EnableExceptions();
									// Statements starting with SELECT, in any case, are run as a
									// reader and their rows are not used.
									if (sChr1.Length > 5 && sChr1.Substring(0, 6).ToUpper() == "SELECT")
									{
										this.dbConn.getResultReader(sChr1, new Parameter[] { });
									}
									else
									{
										this.res = this.dbConn.nonquery(sChr1);
									}
								}
								catch (Exception ex)
								{
									// An ignored error shows no dialog and keeps result at Ignore,
									// so the loop ends and the next statement runs; Retry runs the
									// same statement again.
									if (!bIgnore)
									{
										string str = "Aktueller Zeitstempel: " + DateTime.Now.ToString() + "\r\r" + ex.Message + "\r\r" + sChr1 +
											"\r\r**********************************\r\r" + InnoDB_Status(dbConn) + "\r\rHinweis: Der vollständige InnoDB-Status wurde im TEMP-Ordner gespeichert.";
										result = this.ShowMessageBox(str, Filename);
										if (result == DialogResult.Abort)
										{
											Abort = true;
											sql_err = -1;
											return sql_err;
										}
									}
								}
								finally
								{
									bIgnore = false;
								}
							} while (result == DialogResult.Retry);
							sb.Length = 0;

							// *** SQL ist ausgeführt ***
							if (sExec != "")
							{
								sLine = sExec;
								sExec = "";
								continue;
							}
						}
						// An empty statement (";;" or only a switch) goes on with the rest of the line.
						else if (sExec != "" && !bJSONScan)
						{
							sLine = sExec;
							sExec = "";
							continue;
						}

						// *** Wenn nur Multizeiler wegen eines Strings, dann neue Zeile human-like lesen... ***
						if (sExec == "" && (bText == false || bMultiRemark == true))
						{
							// After an executed statement the next line is joined with a space
							// unless the last kept character was a space.
							sLine = txtReader.ReadLine();
							bEof = sLine == null;
							if (!bEof)
							{
								if (cChPrv != ' ') sLine = " " + sLine;
								line_count++;
								this.OnProgress(null);
							}
						}
						else if (!bJSONScan)
						{
							sChr0 = bMultiRemark ? "Kommentar (/*..*/) unvollständig: " : "Zeilenumbruch in einem String";
							sChr0 += sExec;
							this.ShowMessageBox(sChr0, Filename);
							this.sql_err = -1;
							return this.sql_err;
						}
						// Noch ausstehenden Rest für das nächste Durchlaufen beachten
						sLine = sExec + sLine;
					}
				}
			}
			finally
			{
				System.Diagnostics.Trace.WriteLine("The end of the stream has been reached.");
				// *** Abbruch der Datei ***
				if (txtReader != null)
				{
					txtReader.Close();
				}
			}

			return this.sql_err;
		}

		/// <summary>
		/// Shows at most the first 1000 characters with the file name and line_count, or a JSON
		/// source note for "$JSON$", and returns the button the user picked.
		/// </summary>
		private DialogResult ShowMessageBox(string MSG, string Filename)
		{
			string sMsg;
			// A non-null argument makes OnProgress raise Progress without the percent check.
			this.OnProgress(new EventArgs());
			sMsg = MSG.Length > 1000 ? MSG.Remove(1000, MSG.Length - 1000) : MSG;
			if (Filename != null)
			{
				if (Filename == "$JSON$")
				{
					sMsg += "\r\n\r\nQuelle: JSON-Datei";
				}
				else
				{
					sMsg = sMsg + "\r\n\r\nDatei: " + Filename + "\r\nZeile: " + this.line_count;
				}
			}
			return VerweisManager.SendMessage_OBSOLETE(sMsg, Sprachtools.S_Fehler, MessageBoxButtons.AbortRetryIgnore);
		}

		/// <summary>
		/// Checks the target database first and parses only if that check leaves sql_err at 0;
		/// returns the final sql_err.
		/// </summary>
		public int Start_Create(SortedList<string, string> SL, string[] Cleanup_files, string[] Files)
		{
			this.sql_err = 0;
			this.prv_sl = SL;
			this.last_percent = 2;
			this.parser_cnt = 0;
			this.CheckDB();
			if (this.sql_err == 0)
			{
				this.Parser(Cleanup_files, Files);
				if (User.Current != null)
				{
					// The scripts run on this same connection, so the current database is selected
					// again in case they changed it.
					this.dbConn.nonquery("USE `" + DbConnection.Current.Database + "`");
				}
			}
			return this.sql_err;
		}

		/// <summary>
		/// Unlike Start_Create it runs no database check before parsing.
		/// </summary>
		public int Start_Update(SortedList<string, string> SL, string[] Cleanup_files, string[] Files)
		{
			this.sql_err = 0;
			this.prv_sl = SL;
			this.last_percent = 2;
			this.parser_cnt = 0;
			this.Parser(Cleanup_files, Files);
			// The database is selected again only for a current database whose name contains
			// "update_db" on one of a fixed set of servers; any error from that is swallowed.
			if (User.Current != null && DbConnection.Current.Database.Contains("update_db"))
			{
				if (this.dbConn.Server == @"127.0.0.1" || this.dbConn.Server == @"localhost" ||
					this.dbConn.Server == @"172.16.2.57" || this.dbConn.Server == @"172.16.2.73")
				{
					try
					{
						this.dbConn.EnableExceptions();
						this.dbConn.nonquery("USE `" + DbConnection.Current.Database + "`");
					}
					catch
					{
					}
				}
			}
			return this.sql_err;
		}

		private void OnParsing(ParserEventArgs e)
		{
			if (this.Parsing != null)
			{
				this.Parsing(this, e);
			}
		}

		/// <summary>
		/// A non-null argument always raises Progress; a null one, sent per line read, raises it at
		/// most once per call, when the percent of max_lines exceeds last_percent.
		/// </summary>
		public virtual void OnProgress(EventArgs e)
		{
			if (this.Progress != null)
			{
				if (e != null)
				{
					this.Progress(null, e);
				}
				else if (this.max_lines != 0)
				{
					int percent = (this.line_count * 100) / this.max_lines;
					if ((percent > this.last_percent) && (percent <= 100))
					{
						this.last_percent += 2;
						this.Progress(null, e);
					}
					System.Diagnostics.Trace.WriteLine(string.Format("{0} / {1} / {2} / {3}", this.line_count.ToString(), this.max_lines.ToString(), percent, this.last_percent), "Progress B");
				}
			}
		}

		/// <summary>
		/// Returns the "LATEST FOREIGN KEY ERROR" section of the InnoDB status, or an empty string
		/// if there is none, and saves the full status as Innodb_Status.txt in the temp folder;
		/// errors are shown in a message box.
		/// </summary>
		private static string InnoDB_Status(DbConnection DBC)
		{
			StringBuilder sb = new StringBuilder(5000);
			try
			{
				string status = "";
				using (DataReaderEx oReader = DBC.getResultReaderEx("SHOW ENGINE INNODB STATUS"))
				{
					while (oReader.Read())
					{
						status = oReader.GetString("Status");
						break;
					}
				}

				using (StringReader reader = new StringReader(status))
				{
					string line;
					bool err = false;
					while ((line = reader.ReadLine()) != null)
					{
						if (line == "LATEST FOREIGN KEY ERROR")
						{
							err = true;
						}
						else if (line == "TRANSACTIONS")
						{
							// The section ends at the "TRANSACTIONS" heading, and the last 14
							// characters gathered are cut off.
							if (!err || sb.Length <= 14) break;
							sb.Length -= 14; break; // cut off N underlines
						}
						if (err) { sb.Append(line); sb.Append("\r\n"); }
					}
				}

				using (StreamWriter writer = new StreamWriter(Path.GetTempPath() + @"Innodb_Status.txt"))
				{ writer.Write(status); writer.Close(); }
			}
			catch (Exception ex)
			{
				VerweisManager.SendMessage(Sprachtools.Translate("Fehler bei 'InnoDB_Status'\r{0}", ex.Message), null, null, null, null, MessageOutput.MessageBox);
			}
			return sb.ToString().TrimEnd(' ','\r','\n');
		}
	}

	/// <summary>
	/// Shape of one JSON block: the target table, the JSON column to update, the column lists and
	/// the entries to merge, with defaults for comparison mode, auto increment and row creation.
	/// </summary>
	public class strukkyL1
	{
		public string tablename;
		public string updField;
		public List<string> auxFields = new List<string>();
		public List<string> refFields = new List<string>();
		public List<string> uniKeys = new List<string>();
		public List<strukkyL2> strL2 = new List<strukkyL2>();
		public StringComparison strCmp = StringComparison.OrdinalIgnoreCase;
		public bool autoInc = true;
		public bool newRows = true;
	}

	/// <summary>
	/// One entry to merge: the update JSON, values matched by position to auxFields on new rows,
	/// the reference value whose first item finds the row, and whether existing values may be
	/// overwritten.
	/// </summary>
	public class strukkyL2
	{
		public string updValue;
		public List<string> auxValues = new List<string>();
		public List<string> refValues = new List<string>();
		public bool overwrite = true;
	}
}
