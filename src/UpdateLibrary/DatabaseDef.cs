/*
 * Reads a database's tables and views into definition objects, saves them as a binary update file
 * behind a tag/version header, and reloads such files. On reload it picks serialization surrogates
 * whenever the header reports an older format. The sorted lookup lists are not serialized, so
 * Build and PostDeserialize rebuild them from the arrays. Templates for JSON update descriptions
 * are first read by Read_Template_strukky, which fills unset options from a defaults entry;
 * Builder_strukky then queries a reference database and emits the descriptions as delimited JSON
 * text. Prepper merges one multilingual value into the urlaubsarten table, tracking row state in
 * two extra columns.
 */
using System;
using System.Runtime.Serialization;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using Microsoft.Win32;
using DatabaseLibrary;
using DatabaseLibrary.JSON;
using static DatabaseLibrary.JSON.ZJson;
using WindowsControlLibrary.Mandanten;
using WindowsControlLibrary.Globalization;

namespace UpdateLibrary
{
    /// <summary>
    /// Diese Hauptklasse speichert/lädt die einzelnen Attribute, die im Updater definiert
    /// werden, in das bzw. aus dem Datenbank-Archiv.
    /// </summary>
    /// <remarks>Betroffen sind hier die Datenbank-Klasse und die Tabellen-Definitions-Klasse.</remarks>
    [Serializable]
    public class DatabaseDef
    {
        /// <summary>Function-Pool</summary>
        public FunctionDef[] funcDef;

        /// <summary>Stored Procedure-Pool</summary>
        public ProcedureDef[] procDef;

        /// <summary>Tabellendefinitionspool</summary>
        public TableDef[] tblDef;

        /// <summary>View-Pool</summary>
        public ViewDef[] viewDef;

        /// <summary>Sortierte Funktionsliste</summary>
        [NonSerialized]
        public SortedList<string, FunctionDef> sl_funcDef;

        /// <summary>Sortierte Prozedurliste</summary>
        [NonSerialized]
        public SortedList<string, ProcedureDef> sl_procDef;

        /// <summary>Sortierte Tabellendefinitionsliste</summary>
        [NonSerialized]
        public SortedList<string, TableDef> sl_tblDef;

        /// <summary>Sortierten View-Pool</summary>
        [NonSerialized]
        public SortedList<string, ViewDef> sl_viewDef;

        /// <summary>Versions-Hashtable</summary>
        [NonSerialized]
        private Dictionary<char, byte> vers_ht = null;

        /// <summary>
        /// Set only by the sample builder further down; it holds the structure that method
        /// assembles but does not return.
        /// </summary>
        public static WindowsControlLibrary.Mandanten.strukkyL1 master = null;

        /// <summary>
        /// Opened lazily on the first Prepper call and reused by every later call.
        /// </summary>
        private static DatabaseLibrary.DbConnection dbConnB;

        /// <summary>
        /// Rebuilt on every Prepper call, so its rows and status column reflect only the latest
        /// call.
        /// </summary>
        private static FenvitoDataTable zdtB;

        /// <summary>
        /// Tag bytes and format versions; SaveStream writes some of them as tag/version byte pairs
        /// into the file header, and LoadStream looks the versions up by tag, cast to char, in
        /// vers_ht.
        /// </summary>
        public const byte Aggregate_Tag = 65;
        public const byte Constraint_Tag = 67;
        public const byte ConstraintDef_Vers = 1;
        public const byte Conversion_Tag = 78;
        public const byte Database_Tag = 68;
        public const byte DatabaseDef_Vers = 1;
        public const byte Domain_Tag = 77;
        public const byte Field_Tag = 70;
        public const byte FieldDef_Vers = 1;
        public const byte FieldMap_Tag = 102;
        public const byte FieldMap_Vers = 2;
        public const byte FRM_Tag = 111;
        public const byte FRM_Vers = 2;
        public const byte FRM_Vers2 = 2;
        public const byte Function_Tag = 85;
        public const byte Header_Size = 4;
        public const byte Header_Vers = 1;
        public const byte Index_Tag = 73;
        public const byte Key_Tag = 75;
        public const byte KeyDef_Vers = 1;
        public const byte Magic1 = 0xc5;
        public const byte Magic2 = 0xde;
        public const byte MSSQL_Tag = 109;
        public const byte MySQL_Tag = 121;
        public const byte Operator_Tag = 79;
        public const byte OperatorClass_Tag = 82;
        public const byte Oracle_Tag = 114;
        public const byte Postgres_Tag = 112;
        public const byte SCR_Tag = 115;
        public const byte SCR_Vers = 1;
        public const byte Sequence_Tag = 81;
        public const byte SequenceDef_Vers = 1;
        public const byte StoredProcedure_Tag = 80;
        public const byte Table_Tag = 84;
        public const byte TableDef_Vers = 1;
        public const byte TableMap_Tag = 116;
        public const byte TableMap_Vers = 2;
        public const byte Trigger_Tag = 71;
        public const byte View_Tag = 86;
        public const byte XBR_Tag = 98;
        public const byte XBR_Vers = 1;

        /// <summary>
        /// Liest die Tabellen und Views der Datenbank ein und analysiert sie.
        /// </summary>
        public void Build(
            Daten.IProgressDialog ProgressLevel,
            DatabaseLibrary.DbConnection DBC,
            string _SQL
        )
        {
            // nun alle Aggregats finden
            IList ObjectPool = null;
            // Build sorts the query's rows into tables and views, then constructs a TableDef or
            // ViewDef for each name and indexes it by Name. A duplicate Name makes SortedList.Add
            // throw.
            IList ViewPool = null;
            int lstlen = 0;
            List<string> _ObjectPool = new List<string>();
            List<string> _ViewPool = new List<string>();

            // With two result columns the second column names the object type; with any other
            // column count only the first column is used and views are recognised by name prefix
            // further down.
            using (DataReaderEx dre = DBC.getResultReaderEx(_SQL))
            {
                lstlen = dre.FieldCount;
                while (dre.Read())
                {
                    // In the two-column case, rows whose type is neither "BASE TABLE" nor "VIEW"
                    // are dropped.
                    if (lstlen == 2)
                    {
                        string s = dre.GetString(1);
                        if (s == "BASE TABLE")
                        {
                            _ObjectPool.Add(dre.GetString(0));
                        }
                        else if (s == "VIEW")
                        {
                            _ViewPool.Add(dre.GetString(0));
                        }
                    }
                    else
                    {
                        _ObjectPool.Add(dre.GetString(0));
                    }
                }
            }

            // Both lists are viewed as IList so that ArrayList and List<string> can be treated
            // alike below.
            ObjectPool = _ObjectPool;
            ViewPool = _ViewPool;

            // Arrays dimensionieren
            this.sl_tblDef = new SortedList<string, TableDef>(ObjectPool.Count, new StringIComparer<string>());
            // Sized for every collected name; in single-column mode the trailing slots left by
            // prefix-detected views are trimmed afterwards.
            this.tblDef = new TableDef[ObjectPool.Count];
            int len = 0;

            if (DBC.DbType == DatabaseLibrary.DB_TYPE.DBT_PGSQL)
            {
                int vers = DBC.ServerVers;
            }

            if (ViewPool == null)
            {
                this.sl_viewDef = new SortedList<string, ViewDef>(0, new StringIComparer<string>());
                this.viewDef = new ViewDef[0];
            }
            else
            {
                this.sl_viewDef = new SortedList<string, ViewDef>(ViewPool.Count, new StringIComparer<string>());
                this.viewDef = new ViewDef[ViewPool.Count];
            }

            len = tblDef.Length;
            if (viewDef != null)
            {
                len += viewDef.Length;
            }

            // The progress total counts objects plus views known at this point; in single-column
            // mode views are still inside ObjectPool.
            using (Daten.IProgressIncrement pdli = ProgressLevel.UseIncrement(ObjectPool.Count + (ViewPool != null ? ViewPool.Count : 0)
                , "Objekte", "werden analysiert", 0))
            {

                len = 0;
                // nun die einzelnen Aggregats besuchen und analysieren
                int cvp = 0;
                foreach (string itms in ObjectPool)
                {
                    pdli.BeginIncrement(itms);
                    // ist der Tabellenname ein View? (nur wenn die Abfrage den Typ nicht nennt)
                    if (lstlen != 2 && (itms.StartsWith("v_") || itms.StartsWith("view_")))
                    {
                        // Counts names moved to the view list, which is exactly how many trailing
                        // tblDef slots stay unused.
                        cvp++;
                        if (ViewPool == null)
                        {
                            ViewPool = new ArrayList();
                        }

                        ViewPool.Add(itms);
                    }
                    else
                    {
                        // Tables fill tblDef from index 0 with no gaps, so all unused slots sit at
                        // the end.
                        this.tblDef[len] = new TableDef(DBC, itms);
                        this.sl_tblDef.Add(this.tblDef[len].Name, this.tblDef[len]);
                        len++;
                    }
                }

                // die Views sind jetzt alle am Ende vom Array -> davon die Anzahl
                // abschneiden
                if (cvp > 0)
                {
                    // Example: rows "a", "v_x" and "b" with one column give a three-slot array
                    // holding a and b at 0 and 1; cvp is 1, so two slots are kept.
                    int vlen = this.tblDef.Length - cvp;
                    TableDef[] _tblDef = new TableDef[vlen];
                    Array.Copy(this.tblDef, _tblDef, vlen);
                    this.tblDef = _tblDef;
                }

                // Jetzt evtl. noch Views anlegen
                if (this.viewDef.Length == 0)
                {
                    // Reached in single-column mode, where viewDef was created empty because no
                    // view was known before the name scan.
                    if (ViewPool != null && ViewPool.Count > 0)
                    {
                        this.viewDef = new ViewDef[ViewPool.Count];
                        this.sl_viewDef = new SortedList<string, ViewDef>(ViewPool.Count, new StringIComparer<string>());
                    }
                }

                if (this.viewDef.Length > 0)
                {
                    len = 0;
                    // Views are built in the order they were collected, so viewDef and ViewPool
                    // share indices.
                    foreach (string s in ViewPool)
                    {
                        pdli.BeginIncrement(s);
                        this.viewDef[len] = new ViewDef(DBC, s);
                        this.sl_viewDef.Add(this.viewDef[len].Name, this.viewDef[len]);
                        len++;
                    }
                }

            } // using (Daten.IProgressIncrement pdli = ProgressLevel.UseIncrement(ObjectPool.Count + (ViewPool != null ? ViewPool.Count : 0)

        } // public void Build(Daten.IProgressDialog ProgressLevel, DatabaseLibrary.DbConnection DBC)

        /// <summary>
        /// Läd den DatabaseDef-Stream aus der Update-Datei
        /// </summary>
        /// <param name="Version">Version der Update-Datei</param>
        /// <param name="Appendix">Namenszusatz der Update-Datei</param>
        /// <returns>
        /// 0 there is data in the filestream and the load operation succeeded
        /// 1 the filestream is empty
        /// </returns>

        // ------------------------ DatabaseDef.LoadStream ------------------------| 2014-06-23 |
        public int LoadStream(Version Version, string Appendix)
        {
            // Returns 0 after a successful load, 1 when the update file yields no data, and
            // rethrows any exception after tracing it.
            try
            {
                // PrepareStream also fills vers_ht with the tag-to-version pairs read from the
                // file header.
                MemoryStream ms = Toolz.PrepareStream(Toolz.GetUpdateFile(Version, Appendix, false), out vers_ht);

                // A null or empty stream leaves all fields unchanged.
                if (null != ms && ms.Length > 0)
                {
                    // Surrogates are collected in one selector, which is attached only if at least
                    // one was added (cnt > 0).
                    var Formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                    System.Runtime.Serialization.SurrogateSelector selector = new SurrogateSelector();
                    int cnt = 0;
                    // vers_ht is keyed by char, so each tag byte is cast before lookup.
                    char c = (char)DatabaseDef.Table_Tag;

                    // When the tag is absent, TryGetValue leaves b at 0, so the surrogate below is
                    // created for version 0.
                    vers_ht.TryGetValue(c, out byte b);
                    if (vers_ht.ContainsKey(c) && DatabaseDef.TableDef_Vers == b)
                    { 
                        // Serialisierungs-Format ist aktuell
                    }
                    else
                    {
                        // Covers both a missing table tag and a table version that differs from
                        // TableDef_Vers.
                        var oSurrogate = new TableDef_Surrogate(b);

                        // The formatter's default context state is All, so registering with that
                        // state makes the surrogate match during Deserialize.
                        selector.AddSurrogate(
                            typeof(TableDef)
                            , new StreamingContext(StreamingContextStates.All)
                            , oSurrogate
                        );
                        cnt++;
                    }

                    // Field definitions get their surrogate under the same rule: missing tag or
                    // different version.
                    c = (char)DatabaseDef.Field_Tag;
                    if (!vers_ht.ContainsKey(c) || DatabaseDef.FieldDef_Vers != vers_ht[c])
                    {
                        var oSurrogate = new FieldDef_Surrogate();
                        selector.AddSurrogate(
                            typeof(FieldDef)
                            , new StreamingContext(StreamingContextStates.All)
                            , oSurrogate
                        );
                        cnt++;
                    }

                    c = (char)DatabaseDef.Database_Tag;
                    // With the database tag present the stream holds a whole DatabaseDef; without
                    // it the stream holds only a TableDef array.
                    if (vers_ht.ContainsKey(c))
                    {
                        // SerialisierBar. Alter Aufbau? Gemäß Version den Aufbau verändern. Grundsätzlich so,
                        // dass der Rückgabetyp immer vom gleichen Grundtyp ist.
                        b = vers_ht[c];
                        // Only the current version and the one before it can be read; any other
                        // version raises ArgumentOutOfRangeException, which the catch below traces
                        // and rethrows.
                        if (DatabaseDef.DatabaseDef_Vers == b) // haben wir schon und sind aktuell
                        {
                        }
                        else if ((DatabaseDef.DatabaseDef_Vers - 1) == b)
                        {
                            var oSurrogate = new DatabaseDef_Surrogate_V0();
                            selector.AddSurrogate(
                                typeof(DatabaseDef)
                                , new StreamingContext(StreamingContextStates.All)
                                , oSurrogate
                            );
                            cnt++;
                        }
                        else
                        {
                            // unbekannte Version der Klasse 'DatabaseDef'
                            throw new ArgumentOutOfRangeException();
                        }

                        if (cnt > 0)
                            Formatter.SurrogateSelector = selector;

                        // The deserialized object is a temporary; only its four arrays are copied
                        // into this instance.
                        DatabaseDef o = (DatabaseDef)Formatter.Deserialize(ms);
                        this.tblDef = o.tblDef;
                        this.viewDef = o.viewDef;
                        this.funcDef = o.funcDef;
                        this.procDef = o.procDef;
                    }
                    else
                    {
                        if (cnt > 0)
                            Formatter.SurrogateSelector = selector;

                        // In this format views, functions and procedures are not touched here, so
                        // they keep whatever values this instance already had.
                        this.tblDef = (TableDef[])Formatter.Deserialize(ms);
                    }

                    // Rebuilds the sorted lists, which are marked NonSerialized and therefore
                    // absent after deserialization.
                    PostDeserialize();
                    return 0;
                }
                return 1; // nothing happened
            }
            catch (Exception _xc)
            {
                Trace.WriteLine(_xc.Message, "LoadStream");
                throw;
            }
        }
        // ------------------------ DatabaseDef.LoadStream ------------------------|

        private void PostDeserialize()
        {
            // Called after every load; a null array yields an empty list rather than a null one.
            if (null == this.tblDef)
            {
                this.sl_tblDef = new SortedList<string, TableDef>(new StringIComparer<string>());
            }
            else
            {
                this.sl_tblDef = new SortedList<string, TableDef>(this.tblDef.Length, new StringIComparer<string>());
                foreach (TableDef i in this.tblDef)
                {
                    // Each TableDef gets its own post-load step before it is indexed, so lookups
                    // through sl_tblDef see the finished object.
                    i.PostDeserialize();
                    this.sl_tblDef.Add(i.Name, i);
                }
            }

            if (null == this.viewDef)
            {
                this.sl_viewDef = new SortedList<string, ViewDef>();
            }
            else
            {
                this.sl_viewDef = new SortedList<string, ViewDef>(this.viewDef.Length, new StringIComparer<string>());
                foreach (ViewDef v in this.viewDef)
                {
                    this.sl_viewDef.Add(v.Name, v);
                }
            }
        }

        // ------------------------ DatabaseDef.SaveStream ------------------
        // | 2014-06-23 |
        /// <summary>
        /// Speichert den DatabaseDef-Stream als Update-Datei
        /// </summary>
        /// <param name="Version">Version der Update-Datei</param>
        /// <param name="Appendix">Namenszusatz der Update-Datei</param>
        /// <returns></returns>
        public bool SaveStream(Version Version, string Appendix)
        {
            // Writes the header preamble and the serialized object to the update file and returns
            // true; any failure is traced and rethrown, so false is never returned.
            try
            {
                // Preamble layout: magic header, then tag/version byte pairs, then whatever
                // WriteHeaderSize appends.
                byte[] preamble = null;

                // create Memory- and FileStreams
                MemoryStream ms = new MemoryStream();

                // Magic Header
                Toolz.WriteMagicHeader(ref ms);

                // Tags
                //	single Byte Tag bringt Konvertierung durch die Engine
                ms.WriteByte(DatabaseDef.Database_Tag);
                // Database, table and field versions are the ones LoadStream checks when it reads
                // the file back; key and constraint pairs are written but not checked there.
                ms.WriteByte(DatabaseDef.DatabaseDef_Vers);

                ms.WriteByte(DatabaseDef.Table_Tag);
                ms.WriteByte(DatabaseDef.TableDef_Vers);

                ms.WriteByte(DatabaseDef.Field_Tag);
                ms.WriteByte(DatabaseDef.FieldDef_Vers);

                ms.WriteByte(DatabaseDef.Key_Tag);
                ms.WriteByte(DatabaseDef.KeyDef_Vers);

                ms.WriteByte(DatabaseDef.Constraint_Tag);
                ms.WriteByte(DatabaseDef.ConstraintDef_Vers);

                Toolz.WriteHeaderSize(ref ms);


                // The header bytes are taken out before the stream is replaced, so the serialized
                // object starts in a fresh stream.
                preamble = ms.ToArray();
                ms = new MemoryStream();
                var Formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                // The whole instance is serialized; the NonSerialized sorted lists and vers_ht are
                // left out.
                Formatter.Serialize(ms, this);

                // Compress receives the serialized stream, the preamble and the target path of the
                // update file.
                Toolz.Compress(ms, preamble, Toolz.GetUpdateFile(Version, Appendix, true));

                ms.Close();

                return true;
            }
            catch (Exception _xc)
            {
                Trace.WriteLine(_xc.Message, "SaveStream");
                throw;
            }
        }
        // ------------------------ DatabaseDef.SaveStream------------------| 2014-06-23 |

        #region Lesen und Schreiben der Templates-Datei für den Dienst
        /// <summary>
        /// Erzeugt aus der Referenzdatenbank anhand der Templates die Beschreibung der zu
        /// aktualisierenden Inhalte als JSON-Text.
        /// </summary>
        /// <param name="DBRef"></param>
        /// <param name="dbClient"></param>
        /// <param name="Tmpls"></param>
        /// <returns></returns>
        public static string Builder_strukky(DbConnection DBRef, DbConnection dbClient, strukkyL1_Tmpl[] Tmpls)
        {
            // Needs templates whose autoInc, newRows, strCmp and strL2.overwrite were filled by
            // Read_Template_strukky; a null option throws on .Value, and every exception makes the
            // method return null.
            List<strukkyL1> A = new List<strukkyL1>();
            try
            {
                int cnt;

                // One strukkyL1 is produced per template and update field, so a template with
                // three updFields yields three entries.
                foreach (strukkyL1_Tmpl tmpl in Tmpls)
                {
                    // hier wird jede Tabellen behandelt die mit der Tmpl-Datei identifiziert wurde.
                    foreach (string updField in tmpl.updFields)
                    {
                        // zunächst die Felder versammeln also: updField + uniKeys + auxField + refFields
                        SortedList<string, object> SL = new SortedList<string, object>();
                        // SortedList keys give a duplicate-free, sorted column set: the update
                        // field plus unique keys, reference fields and auxiliary fields.
                        SL.Add(updField, null);
                        foreach (string uk in tmpl.uniKeys)
                        {
                            if (!SL.ContainsKey(uk))
                            {
                                SL.Add(uk, null);
                            }
                        }
                        foreach (string rk in tmpl.refFields)
                        {
                            if (!SL.ContainsKey(rk))
                            {
                                SL.Add(rk, null);
                            }
                        }
                        foreach (string ax in tmpl.auxFields)
                        {
                            if (!SL.ContainsKey(ax))
                            {
                                SL.Add(ax, null);
                            }
                        }
                        // und zu einem String zusammenfügen und diesen so zuschneiden
                        string a_flds = DatabaseLibrary.DbTools.Tuple2String(SL.Keys);
                        // Falls back to selecting all columns when the joined field string is too
                        // short to hold a column name.
                        string sel_flds = "*";  // normalerweise, wird von unten überschrieben wenn okay
                        if (a_flds.Length > 4)
                        {
                            // Drops the first and last character and swaps single quotes for
                            // backticks; for an input such as ('a','b') this gives `a`,`b`.
                            a_flds = a_flds.Substring(1, a_flds.Length - 2).Replace('\'', '`');
                            sel_flds = a_flds;
                        }

                        // jetzt die Daten sammeln
                        FenvitoDataTable zdt = new FenvitoDataTable(DBRef, "SELECT " + sel_flds + " FROM " + tmpl.tablename);
                        // Added to the result before it is filled, so the entry is present even if
                        // the table has no rows.
                        strukkyL1 bstr = new strukkyL1();
                        A.Add(bstr);
                        // Abgleichsfeldern hinzu
                        foreach (string refField in tmpl.refFields)
                        {
                            bstr.refFields.Add(refField);
                        }
                        // The query above reads from DBRef only; dbClient is not used anywhere in
                        // this method.
                        bstr.updField = updField;
                        bstr.tablename = tmpl.tablename;
                        bstr.uniKeys.AddRange(tmpl.uniKeys);

                        // die auxFields (Zusatzinformationen) in bstr übernehmen
                        bstr.auxFields.AddRange(tmpl.auxFields);
                        // The update field is removed from auxFields, so auxiliary indices below
                        // refer to the shortened list.
                        bstr.auxFields.Remove(bstr.updField);

                        // die Optionen
                        bstr.autoInc = tmpl.autoInc.Value;
                        bstr.newRows = tmpl.newRows.Value;
                        bstr.strCmp = tmpl.strCmp.Value;

                        // jetzt die Datenrecords
                        zdt.First();
                        // Walks every row of the reference query and turns the qualifying ones
                        // into strukkyL2 entries.
                        while (!zdt.EOF)
                        {
                            // jetzt ein neues strukkyL2-Objekt anlegen.

                            strukkyL2 x = new strukkyL2();
                            // Every row shares the template's single strL2 for its overwrite flag
                            // and default aux values.
                            strukkyL2_Tmpl xx = tmpl.strL2;

                            x.overwrite = xx.overwrite.Value;

                            // Concatenation of all reference values; it stays empty only when
                            // every reference value is empty or null.
                            string rftrav = "";
                            // Each reference column is read as German text from its JSON content,
                            // with null turned into an empty string.
                            foreach (string rf in tmpl.refFields)
                            {
                                // hole den Ausgangswert
                                string o = new ZJson(IsoCode.GER, zdt.GetString(rf)).GetString() ?? "";

                                // ihn sofort der strukkyL2-Liste zuführen
                                x.refValues.Add(o);
                                // und als Prüfsumme ansammeln
                                rftrav += o;
                            }

                            // Rows whose reference values are all empty are skipped entirely.
                            if (rftrav != "")
                            {
                                // Template aux values win by position; example: two template
                                // values and four aux fields take indices 0 and 1 from the
                                // template and 2 and 3 from the row's columns.
                                for (int z = 0; z < bstr.auxFields.Count; z++)
                                {
                                    // wenn es einen gleichgestellten Templatewert gibt, dann übernehmen
                                    // andernfalls einen aus der Quelle
                                    x.auxValues.Add(z < xx.auxValues.Count ? xx.auxValues[z] : zdt.GetString(bstr.auxFields[z]));
                                }
                                // The raw column text is stored, not its German extraction.
                                x.updValue = zdt.GetString(updField);

                                bstr.strL2.Add(x);
                            }

                            zdt.Next();
                        }
                    } // jeder Zielupdatefeld
                } // for each tmpl

                ZJson.SerializeObject(A, true);

                // Ausgabe als formatierter String
                cnt = A.Count;
                // Output format: a begin marker line, then each object's JSON separated by next
                // markers and closed by an end marker; with no objects only the begin marker is
                // returned.
                StringBuilder s = new StringBuilder("$JSON_BEGIN$\r\n");
                foreach (strukkyL1 a in A)
                {
                    string ss = ZJson.SerializeObject(a, false);
                    // cnt counts down per object, so only the last one gets the end marker;
                    // example with two objects: BEGIN, obj1, NEXT, obj2, END.
                    s.Append(ss).Append((cnt = cnt - 1) > 0 ? "\r\n$JSON_NEXT$\r\n" : "\r\n$JSON_END$");
                }

                return s.ToString();
            }
            catch (Exception _xc)
            {
                // Any failure yields null instead of partial text.
                Trace.WriteLine(_xc.Message, "DatabaseDef::Read_Template_strukky");
                return null;
            }
        }
        #endregion

        /// <summary>
        /// Two extra columns Prepper adds to the table: an integer row status and the row's parsed
        /// JSON value.
        /// </summary>
        private static DatabaseLibrary.ColumnDescriptor[] a_cd =
        {
            new DatabaseLibrary.ColumnDescriptor("-Status-"),
            new DatabaseLibrary.ColumnDescriptor("-JSON-")
        };

        // Aufbau der Templates-Datei
        //
        // Ein JSON-Array; ein Eintrag mit dem Tabellennamen "@defaultvalues@" enthält die
        // Default-Werte für alle folgenden Einträge. Fehlt innerhalb eines Tmpl eine Einstellung,
        // dann gilt der Default-Wert.
        //
        // Dann kommt die Aufstellung der Tabellen und Felder, welcher Inhalt wie zu aktualisieren ist,
        // und evtl. vorhandene Zusatzfelder (dort wird z.B. @NextAvailID@ oder @AI@ angegeben,
        // also durch die Zeichen @ umschlossen).
        public class strukkyL1_Tmpl
        {
            /// <summary>
            /// Per-template second-level settings: default aux values and the overwrite flag, whose
            /// unset value Read_Template_strukky fills.
            /// </summary>
            public strukkyL2_Tmpl strL2;

            /// <summary>
            /// Art des String-Vergleichs; Standard ist OrdinalIgnoreCase
            /// </summary>
            public StringComparison? strCmp;
            /// <summary>
            /// Template values in strL2.auxValues line up by index with this list.
            /// </summary>
            public List<string> auxFields;      // Hilfsfelder zum Schreiben in die Tabelle bzw. Detailfelder
            public List<string> refFields;      // Vergleichsfelder, die als Referenz dienen
            public List<string> uniKeys;        // Schlüsselfelder
            /// <summary>
            /// Builder_strukky emits one strukkyL1 per entry of this list.
            /// </summary>
            public List<string> updFields;      // Daten, Zielfelder die upgedated (geschrieben) werden sollen

            public bool? autoInc;       // wenn autoInc unten ist, dann müssen auxFields gefüllt sein
            public bool? newRows;       // neue Zeile einfügen, wenn es noch nicht existiert

            /// <summary>
            /// Name der Zieltabelle
            /// </summary>
            public string tablename;
        }

        /// <summary>
        /// The second level of a template; auxValues override column values position by position in
        /// Builder_strukky.
        /// </summary>
        public class strukkyL2_Tmpl
        {
            public List<string> auxValues;
            /// <summary>
            /// Unset values become the default entry's value, or true when that is unset too.
            /// </summary>
            public bool? overwrite;
        }

        /// <summary>
        /// Filled by Read_Template_strukky from the defaults entry; an empty string means no value
        /// was found. Being static, the values outlive a single call.
        /// </summary>
        public static class strukky_Version
        {
            // die Version der Input-Datenbank
            public static string DocVersion = "";

            // und die Version des erstellenden Programms
            public static string ZpAvVersion = "";
        }

        // der Inhalt für Django()
        private static string s_json =
@"
[
    {    
        ""tablename"": ""urlaubsarten"",
        ""keys"": { ""aArt"": ""Sonderurlaub"" },
        ""fieldname"": ""aArt"",
        ""value"": ""{\""ger\"":\""Jahresurlaub\"",\""eng\"":\""Annual holiday\"",\""esp\"":\""Vacaciones anuales\"",\""fre\"":\""Congés annuels\""}"",
        ""fields"": { ""@UArtID@"":""@NextAvailID@"", ""@bAbgezogen@"": 0, ""@bBezahlt@"": 0, ""@aBeschreibung@"": ""{}"" },
        ""overwrite"": true
    },
    {
        ""tablename"": ""urlaubsarten"",
        ""fieldname"": ""aArt"", 
        ""keys"": { ""aArt"": ""Sonderurlaub"" },
        ""value"": ""{\""ger\"":\""Sonderurlaub\"",\""eng\"":\""Special leave\"",\""esp\"":\""Licencia especial\"",\""fre\"":\""Un congé spécial\""}"",
        ""overwrite"": false
    }
]";

        /// <summary>
        /// Deserializes the embedded sample JSON into strukky entries and returns them; it also
        /// builds a strukkyL1 with two value rows and stores it in master. Any exception gives
        /// null.
        /// </summary>
        public static strukky[] Django()
        {
            try
            {
                strukky[] strukkys = DeserializeObject<strukky[]>(s_json);

                // die Struktur für die Urlaubsarten
                strukkyL1 L1 = new strukkyL1() { tablename = "urlaubsarten", updField = "aArt" };
                // The reference value list lines up by index with refValues in each strukkyL2
                // added below.
                L1.refFields = new List<string>() { "aArt" };
                L1.strL2 = new List<strukkyL2>();
                L1.auxFields = new List<string>() { "UArtID", "bAbgezogen", "bBezahlt", "aBeschreibung" };
                L1.autoInc = true;
                L1.uniKeys = new List<string>() { "UArtID" };

                strukkyL2 L2 = new strukkyL2();
                L2.updValue = "{\"ger\":\"Jahresurlaub\",\"eng\":\"Annual holiday\",\"esp\":\"Vacaciones anuales\",\"fre\":\"Congés annuels\"}";
                L2.refValues = new List<string>() { "Jahresurlaub" };
                // The four aux values line up by index with the four auxFields above.
                L2.auxValues = new List<string>() { "@AI@", "1", "1", "{}" };
                L2.overwrite = true;
                L1.strL2.Add(L2);

                L2 = new strukkyL2();
                L2.updValue = "{\"ger\":\"Sonderurlaub\",\"eng\":\"Special leave\",\"esp\":\"Licencia especial\",\"fre\":\"Un congé spécial\"}";
                L2.refValues = new List<string>() { "Sonderurlaub" };
                L2.auxValues = new List<string>() { "@AI@", "0", "1", "{}" };
                L2.overwrite = true;
                L1.strL2.Add(L2);

                // Only reachable when deserialization of the sample succeeded, since an exception
                // skips it.
                master = L1;

                string json_L1 = ZJson.SerializeObject(L1, true);
                ZJson.SerializeObject(L1, false);
                ZJson.Reformat_NoIndented(json_L1);
                ZJson.Reformat_Indented(json_L1);

                return strukkys;
            }
            catch { }

            return null;
        }

        public struct strukky
        {
            public string tablename;
            public Dictionary<string, string> keys;
            public Dictionary<string, string> fields;

            public string fieldname;
            public string value;
            public bool overwrite;
        }

        public static void JSON_Mixer(strukky A, strukky B, bool CreateNew)
        {
        }

        /// <summary>
        /// Loads urlaubsarten, matches A's German text against each row's parsed aArt JSON, copies
        /// missing or, with overwrite, differing translations, and inserts a row when no match
        /// exists; Update writes the changes back.
        /// </summary>
        public static void Prepper(strukky A, strukky B)
        {
            // The connection is created once and then kept in a static field.
            if (null == dbConnB)
            {
                // Anmeldung aus HKCU\SOFTWARE\Valnefen\FENVITO: Server, Port, User und Password (verschlüsselt)
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Valnefen\FENVITO"))
                {
                    // The stored password is decrypted from base64 text; without one an empty
                    // password is used.
                    string passwort = key?.GetValue("Password") as string;
                    // Defaults apply only when the key exists but lacks a value; with no key at
                    // all, server is null while port and user fall back to 3306 and "root".
                    DatabaseLibrary.DbConnectionRaw dcrB = new DatabaseLibrary.DbConnectionRaw("mand1", key?.GetValue("Server", "localhost") as string,
                        Convert.ToUInt32(key?.GetValue("Port", 3306) ?? 3306), key?.GetValue("User", "root") as string ?? "root",
                        passwort == null ? "" : Fenvito.Security.Basis.PublicCryptoClass.DecryptStringBase64(passwort));
                    dbConnB = new DatabaseLibrary.DbConnection(dcrB);
                }
            }

            // Opens the table with the two extra status and JSON columns; "UArtID" is passed as
            // the key column.
            zdtB = new FenvitoDataTable(dbConnB, "urlaubsarten", "SELECT * FROM urlaubsarten", a_cd, "UArtID");
            // Ordinals are looked up once so the loops can use index access for the extra columns.
            int sto = zdtB.GetOrdinal("-Status-");
            int jso = zdtB.GetOrdinal("-JSON-");
            IsoCode masterCode = IsoCode.GER;

            zdtB.First();
            while (!zdtB.EOF)
            {
                // Parses each row's aArt text once so the matching passes compare JSON objects
                // rather than raw text.
                zdtB[jso] = new ZJson(masterCode, zdtB.GetString("aArt"));
                zdtB.Next();
            }

            // The incoming value is parsed with the same master language, so both sides are
            // compared on their German text.
            ZJson Anew = new ZJson(masterCode, A.value);
            string Aref = Anew.GetString(masterCode);
            int next;
            // Repeats the scan while a pass changed some status; each pass also decides afresh
            // whether A's value exists.
            do
            {
                bool found = false;
                next = 0;
                zdtB.First();
                while (!zdtB.EOF)
                {
                    int status = zdtB.GetInt32(sto);
                    ZJson Ajson = zdtB[jso] as ZJson;

                    if (Ajson.IsEmpty)
                    {
                        // Rows with an empty value are marked OK; a status change schedules one
                        // more pass.
                        zdtB[sto] = (int)RecStats.REC_OKEY;
                        if (status != (int)RecStats.REC_OKEY)
                            next++;    // diesen Schubs nochmal von oben machen
                        zdtB.Next();
                        continue;
                    }

                    // ist die JSON in "master" gefunden worden?
                    if (Ajson.GetString(masterCode) == Aref)
                    {
                        // A match on the German text counts as found, even when translations are
                        // then copied.
                        found = true;
                        // ja ist vorhanden
                        int counter = 0;
                        int counter2 = 0;

                        // jedes Element des neuen Wertes überprüfen
                        foreach (string lang in Anew.Keys)
                        {
                            counter++;
                            if (lang == "ger")
                            {
                                counter2++; // wurde schon überprüft
                                continue;
                            }

                            string Bvalue = Anew.GetString(lang);
                            string Avalue = Ajson.GetString(lang);

                            if (Bvalue == Avalue)
                            {
                                counter2++;
                                continue;
                            }

                            // A translation is filled when the row lacks it, and replaced only
                            // when overwrite is set.
                            if (string.IsNullOrEmpty(Avalue) || A.overwrite)
                            {
                                // The row's JSON is updated and the whole new value is written to
                                // the target column.
                                Ajson.SetString(lang, Bvalue);

                                // dann überschreibe diesen
                                zdtB[A.fieldname] = A.value;

                                zdtB[sto] = (int)RecStats.REC_DIRT;
                                counter2++;
                            }
                        } // foreach
                        zdtB[sto] = (int)RecStats.REC_OKEY;
                    }
                    zdtB.Next();
                }

                // Inserted after the scan, so at most one row per pass is added for a value not
                // found.
                if (!found)
                {
                    // lege eine neue Zeile an
                    zdtB.AddRow();
                    zdtB[sto] = (int)RecStats.REC_NEW;
                    zdtB[jso] = new ZJson(masterCode, A.value);
                    zdtB[A.fieldname] = A.value;
                    // lege noch die aux Felder an
                    foreach (string keys in A.fields.Keys)
                    {
                        // Only keys wrapped in @ are used, and the @ signs are stripped to get the
                        // column name; example: "@UArtID@" with "@NextAvailID@" sets column UArtID
                        // to DBNull.
                        if (keys.StartsWith("@") && keys.EndsWith("@"))
                        {
                            string value = A.fields[keys];
                            // wenn es einen automatisch generierten Schlüssel geben sollte,
                            // bleibt dieser leer (NULL) und die DB muss sich darum kümmern
                            zdtB[keys.Replace("@", "")] = value == "@NextAvailID@" ? (object)DBNull.Value : value;
                        }
                    }
                }

            } while (next > 0);

            // Sends all rows changed or added in the passes to the database in one step.
            zdtB.Update();
        }

        public static void Prepper2(strukkyL1 A)
        {
            
        }

        public static strukkyL1_Tmpl[] Read_Template_strukky(string Path)
        {
            try
            {
                // The file is read with the system's default encoding before deserializing.
                List<strukkyL1_Tmpl> strL1tmpl = new List<strukkyL1_Tmpl>(
                    DeserializeObject<strukkyL1_Tmpl[]>(File.ReadAllText(Path, Encoding.Default))
                );

                // Ends as the index of the defaults entry, or as the list length when there is
                // none.
                int p_default = 0;
                strukkyL1_Tmpl defTmpl = null;

                foreach (var Tmpl in strL1tmpl)
                {
                    if (Tmpl.tablename == "@defaultvalues@")
                    {
                        // Versions are read only when the defaults entry has aux values; each
                        // marker's index in auxFields selects the matching aux value.
                        if (Tmpl.strL2.auxValues.Count > 0)
                        {
                            int i = Tmpl.auxFields.IndexOf("@DocVersion@");
                            if (i > -1)
                            {
                                strukky_Version.DocVersion = Tmpl.strL2.auxValues[i];
                            }

                            // The second marker supplies the program version stored in
                            // ZpAvVersion.
                            i = Tmpl.auxFields.IndexOf("@FENVITO_Version@");
                            if (i > -1)
                            {
                                strukky_Version.ZpAvVersion = Tmpl.strL2.auxValues[i];
                            }
                        }
                        defTmpl = Tmpl;
                        // Only the first defaults entry counts; later ones stay in the list as
                        // ordinary templates.
                        break;
                    }

                    p_default++;
                }

                // These checks only send messages; processing goes on with the missing values.
                if ("" == strukky_Version.DocVersion)
                    Daten.VerweisManager.SendMessage("@defaultvalues@.DocVersion fehlt.");

                if ("" == strukky_Version.ZpAvVersion)
                    Daten.VerweisManager.SendMessage("@defaultvalues@.ZpAvVersion fehlt.");

                if (null == defTmpl)
                {
                    Daten.VerweisManager.SendMessage("Die Default-Werte fehlen.");
                }

                // okay, jetzt wird es ernst: die Elemente auffüllen
                // überall wo es keinen eigenen Wert gibt, wird der DefaultWert gesetzt;
                // der Default-Eintrag wird aus der Liste entfernt, sonst haben wir ihn zweimal.
                if (null != defTmpl)
                    strL1tmpl.RemoveAt(p_default);

                // jetzt die Übrigen überprüfen

                foreach (var Tmpl in strL1tmpl)
                {
                    if (!Tmpl.autoInc.HasValue)
                    {
                        // Unset in both the template and the defaults means true; example:
                        // template unset and default false give false.
                        Tmpl.autoInc = null == defTmpl?.autoInc || !defTmpl.autoInc.HasValue || defTmpl.autoInc.Value;
                    }

                    if (!Tmpl.newRows.HasValue)
                    {
                        // Same rule as autoInc: the default's value if it has one, otherwise true.
                        Tmpl.newRows = null == defTmpl?.newRows || !defTmpl.newRows.HasValue || defTmpl.newRows.Value;
                    }

                    if (!Tmpl.strCmp.HasValue)
                    {
                        // Without a default the comparison is OrdinalIgnoreCase.
                        Tmpl.strCmp = null == defTmpl?.strCmp || !defTmpl.strCmp.HasValue 
                            ? StringComparison.OrdinalIgnoreCase : defTmpl.strCmp.Value;
                    } 

                    // Every template needs a non-null strL2; a missing one throws and the method
                    // returns null.
                    if (!Tmpl.strL2.overwrite.HasValue)
                    {
                        Tmpl.strL2.overwrite = null == defTmpl?.strL2.overwrite || !defTmpl.strL2.overwrite.HasValue 
                            || defTmpl.strL2.overwrite.Value;
                    }

                    // The check looks in the aux values, not the aux fields, and only reports the
                    // problem; the template is still returned.
                    if (Tmpl.autoInc.Value)
                    {
                        if (!Tmpl.strL2.auxValues.Contains("@AI@"))
                        {
                            Daten.VerweisManager.SendMessage("tablename: " + Tmpl.tablename + " mit AutoInc und ohne @AI@.");
                        }
                    }
                    else
                    {
                        if (!Tmpl.strL2.auxValues.Contains("@NextAvailID@"))
                        {
                            Daten.VerweisManager.SendMessage("tablename: " + Tmpl.tablename + " ohne AutoInc und ohne @NextAvailID@.");
                        }
                    }
                }

                // The defaults entry is no longer in the list, so only real templates are
                // returned.
                return strL1tmpl.ToArray();

            }
            catch (Exception _xc)
            {
                System.Diagnostics.Trace.WriteLine(_xc.Message, "DatabaseDef::Read_Template_strukky");
                return null;
            }
        }
    } // class DatabaseDef

    /// <summary>
    /// Diese Klasse übernimmt den Vollzug der Deserialisierung
    /// für die Klasse <c>DatabaseDef</c> in der Version V0.
    /// </summary>
    public class DatabaseDef_Surrogate_V0 : ISerializationSurrogate
    {
        /// <summary>
        /// Cached across calls: all instance fields of DatabaseDef, public and non-public, looked
        /// up once.
        /// </summary>
        private System.Reflection.FieldInfo[] a_fi = null;
        /// <summary>
        /// Maps serialized member names to their fields so later objects skip the linear search.
        /// </summary>
        private Hashtable ht = null;
        /// <summary>
        /// The object being filled; kept in a field, so one surrogate instance handles one object
        /// at a time.
        /// </summary>
        private DatabaseDef dbd;
        /// <summary>
        /// Left at 0, which turns on the single-member check and the empty view array below.
        /// </summary>
        internal int Version = 0;
        /// <summary>
        /// Wird nur zum Lesen der alten Version verwendet und schreibt daher nichts.
        /// </summary>
        /// <param name="Obj"></param>
        /// <param name="Info"></param>
        /// <param name="Context"></param>
        public void GetObjectData(
            Object Obj,
            SerializationInfo Info,
            StreamingContext Context
        )
        {
        }

        /// <summary>
        /// Die Methode belegt die Feldwert der Klasse:
        /// <c>DatabaseDef</c> mit dem Infoübergabewert.
        /// </summary>
        /// <param name="Obj"><c>DatabaseDef</c>-Objekt, der ist aber noch uninitialisiert!</param>
        /// <param name="Info">der Wert aus der InfoKammer</param>
        /// <param name="Context">der wird nicht verwendet aber muss übergeben werden</param>
        /// <param name="Selector">der ruft den Surrogate</param>
        /// <returns><c>null</c>; das übergebene Objekt wird per Referenz verändert.</returns>
        /// <remarks>
        /// Da die registrierte Klasse per Überladung eine abgeleitete Klasse der ursprünglichen
        /// DatabaseDef-Klasse war, kann diese Methode auch deren Belegschaft initialisieren.
        /// Die abgelöste Klasse kann die Parameterlisten von 
        /// <list type="bullet">
        /// <item>GetObjectData</item>
        /// <item>SetObjectData</item>
        /// </list>
        /// nicht überladen oder erweitern. Das Ergebnis bei Überladung ist zwar kompilierbar, wird
        /// aber nie aufgerufen zur Laufzeit oder kann im aufgerufenen System kein bekanntes Objekt zurückmelden,
        /// und dann springt die neue Klasse ein, die diesen Surrogat verwendet.
        /// </remarks>
        public Object SetObjectData(
            Object Obj,
            SerializationInfo Info,
            StreamingContext Context,
            ISurrogateSelector Selector
        )
        {
            // The formatter passes an object whose constructor has not run, so its fields start at
            // their defaults.
            dbd = Obj as DatabaseDef;
            if (null == this.a_fi)
            {
                this.a_fi = typeof(DatabaseDef).GetFields(
                    System.Reflection.BindingFlags.NonPublic |
                    System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.Public
                );
            }

            if (null == this.ht)
            {
                this.ht = new Hashtable(this.a_fi.Length);
            }

            // A version 0 stream must carry exactly one member; any other count aborts the load.
            if (0 == this.Version && 1 != Info.MemberCount)
            {
                throw new SerializationException(
                    "DatabaseDef V0: 1 Member erwartet und " + Info.MemberCount + " Member übergeben."
                );
            }

            System.Reflection.FieldInfo fi;

            // Each serialized member is written into the field of the same name, using a cached
            // lookup when there is one.
            SerializationInfoEnumerator en = Info.GetEnumerator();
            while (en.MoveNext())
            {
                SerializationEntry sen = en.Current;
                if (this.ht.ContainsKey(sen.Name))
                {
                    // der Wert ist schon vorhandenen und muss nur abgegriffen werden.
                    fi = (System.Reflection.FieldInfo)this.ht[sen.Name];
                }
                else
                {
                    fi = null;
                    // die Benennung muss gleich sein
                    for (int i = 0; i < this.a_fi.Length; i++)
                    {
                        // Names must match exactly, by ordinal comparison; a member with no
                        // matching field aborts the load.
                        if (String.CompareOrdinal(sen.Name, this.a_fi[i].Name) == 0)
                        {
                            this.ht.Add(sen.Name, this.a_fi[i]);
                            fi = this.a_fi[i];
                            break;
                        }
                    }
                    if (null == fi)
                    {
                        throw new SerializationException(
                            "TableDef V0: der Member '" + sen.Name + "' ist nicht vorhanden."
                        );
                    }
                }

                // The value is assigned as deserialized, with no conversion, so its type must fit
                // the field.
                fi.SetValue(this.dbd, sen.Value);
            }

            if (0 == Version)
            {
                // The version 0 layout had no views, so an empty array keeps viewDef non-null for
                // later code.
                dbd.viewDef = new ViewDef[0];
            }
            return null;
        }
    }

}
