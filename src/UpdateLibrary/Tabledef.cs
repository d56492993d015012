/*
 * Models one table's definition, parsed from a CREATE TABLE statement that is either passed in or
 * fetched with SHOW CREATE TABLE, and generates CREATE, ALTER, DROP and RENAME scripts from it.
 * Build splits the statement into lines, turns column, key and constraint lines into FieldDef,
 * KeyDef and ConstraintDef objects, and reads the table options from the closing line. It also
 * sets up the primary key, the auto-increment field and a by-name field lookup. Only the
 * definition arrays, engine, charset, collation and name are serialized; PostDeserialize rebuilds
 * the rest after loading, and Reset clears the comparison tags and old names on the table and its
 * parts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using System.Text;
using System.Xml.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Daten;
using DatabaseLibrary;

namespace UpdateLibrary
{
    [Serializable]
    public class TableDef
    {
        [NonSerialized]
        private static System.Text.StringBuilder sb=new StringBuilder(512);

        private FieldDef[] fields;
        private IndexDef[] indices;
        private KeyDef[] keys;
        private ConstraintDef[] constraints;
        public Engine   engine;              //Engine
        [NonSerialized]
        public SortedList<string, FieldDef> sl_fielddef;
        [NonSerialized]
        private FieldDef autoinc;
        [NonSerialized]
        private KeyDef primary;
        [NonSerialized]
        public  SortedList<string, string> Field_Mapping; //Key=Name des alten Feldes; Value=Name des neuen Feldes
        [NonSerialized]
        public List<string> constraintNames=new List<string>();
        [NonSerialized]
        public char stat='u';     //Gibt an, ob Nothing, inserted('i') oder upgedated('u') wurde. wgn .definition Veränderungen
        [NonSerialized]
        public StatusTag Tag;

        public string Charset = "";
        public string Collation = "";
        /// <summary>
        /// Readonly, so only the constructors (from Build's return value) and the deserialization
        /// surrogate set it.
        /// </summary>
        public readonly string Name = "";
        [NonSerialized]
        public string Old_Name = ""; // die vorherige Existenzform:

        /// <summary>
        /// Parses a CREATE TABLE text directly; the table name comes from its CREATE line.
        /// </summary>
        public TableDef(string CreateDef)
            {
            Field_Mapping = new SortedList<string, string>(new StringIComparer<string>());
            Name = Build(CreateDef);
            } //erste Daten-Quelle

        public TableDef(DbConnection DBC, string Name)
            {
            Field_Mapping = new SortedList<string, string>(new StringIComparer<string>());
            // The name is escaped by doubling backticks; column 1 of the returned row holds the
            // CREATE TABLE text.
            IList col=DBC.getSingleRow_Raw("SHOW CREATE TABLE `" + (Name ?? "").Replace("`", "``") + "`");
            byte[] PrimBytArr=col[1] as byte[];
            // When that column arrives as bytes, it is decoded with Encoding.Default before
            // parsing.
            if (PrimBytArr != null) //MariaDB-Test
                {
                using (StreamReader sr = new StreamReader(new MemoryStream(PrimBytArr), Encoding.Default))
                    this.Name = Build(sr.ReadToEnd());
                }
            else
                this.Name = Build(col[1].ToString());
            } //zweite Daten-Quelle

        //-------------------------------------------------------------------------
        // Property
        //-------------------------------------------------------------------------

        public KeyDef Primary
            {
            get 
                {
                return primary;
                }
            }

        public FieldDef AutoInc
            {
            get
                {
                return autoinc;
                }
            }

        //-------------------------------------------------------------------------

        //Die Prozedure sollte nur auf eine Tabelle angewendet werden, die von
        //SHOW CREATE TABLE erzeugt wurde.
        public KeyDef[]             Keys
            {
            get
                {
                return keys;
                }
            } // Public Property Keys

        public IndexDef[]           Indices
            {
            get
                {
                return indices;
                }
            } // Public Property Indices

        public ConstraintDef[]      Constraints
            {
            get
                {
                return constraints;
                }
            } // Public Property Constraints

        public FieldDef[]           Fields
            {
            get
                {
                return fields;
                }
            } // Public Property Fields

        /// <summary>
        /// ALTER TABLE carrying only the options tail, e.g. "ALTER TABLE `t` ENGINE=MyISAM;".
        /// </summary>
        public string        Alter_Script()
            {
            sb.Length=0;

            sb.Append("ALTER TABLE `"+Name+"`");

            sb.Append(Gen_Script());
            return sb.ToString();
            }// Public Function Alter_Script

        private string        Build(string SQL)
            {
            int kmax = 256; //maximale Schlüssel-Anzahl
            int cmax = 256; //maximale Constraints-Anzahl
            int fmax = 256; //maximale Feld-Anzahl

            // The work arrays hold at most 256 keys, fields and constraints each; a 257th raises
            // IndexOutOfRangeException.
            KeyDef     [] key =new KeyDef     [kmax];
            IndexDef   [] index=new IndexDef   [0   ];
            FieldDef   [] field=new FieldDef   [fmax];
            ConstraintDef[] cons=new ConstraintDef[cmax];

            int kc = 0;
            int fc = 0;
            int cc = 0;
            string[] sta = SQL.Split('\n'), words;
            char[] splitarray = new char[] { ',', '\r' };
            string s, e, f = "";
            for (int cti = 0; cti < sta.Length; cti++)
                {
                // Trims each line and strips trailing commas and carriage returns, so "  `id`
                // int(11) NOT NULL,\r" becomes "`id` int(11) NOT NULL".
                sta[cti] = sta[cti].Trim().TrimEnd(splitarray);
                if (sta[cti] == "")
                    continue;

                words = sta[cti].Split(' ');

                // The uppercased first word picks the kind of line; anything not matched below is
                // treated as a column.
                s = words[0].ToUpper();

                switch (s)
                    {
                    case "CHECK":
                        break;
                    case "":
                        break;
                    case "CREATE":
                        // In "CREATE TABLE `t` (" the third word is the quoted name, with an
                        // attached "(" removed.
                        f = Toolz.Cleaner(words[2].TrimEnd('('));
                        break;
                    // The closing line carries the table options, read left to right in the order
                    // ENGINE/TYPE, AUTO_INCREMENT, DEFAULT, CHARSET or CHARACTER SET, COLLATE. For
                    // example, ") ENGINE=InnoDB AUTO_INCREMENT=5 DEFAULT CHARSET=utf8
                    // COLLATE=utf8_bin" gives engine InnoDB, Charset "utf8" and Collation
                    // "utf8_bin". The values keep their case because they are cut from words, not
                    // from the uppercased t.
                    case ")":
                        int cctrl = 1;
                        string t = words[cctrl].ToUpper();
                        if (t.StartsWith("ENGINE") || t.StartsWith("TYPE"))
                            {
                            t = t.Remove(0, t.IndexOf('=') + 1).Trim();
                            try
                                {
                                // Case-insensitive parse; an engine name not in Engine becomes
                                // "TABLE error #2".
                                engine = (Engine)Enum.Parse(typeof(Engine), t, true);
                                }
                            catch
                                {
                                throw (new Exception("TABLE error #2.(" + t + ")"));
                                }
                            // Advances only while words remain, so an ENGINE-only line leaves t on
                            // the engine word and none of the later checks match.
                            if (words.Length - 1 > cctrl) cctrl++;
                            t = words[cctrl].ToUpper();
                            }
                        if (t.StartsWith("AUTO_INCREMENT"))
                            {
                            cctrl++;
                            t = words[cctrl].ToUpper();
                            }
                        if (t.StartsWith("DEFAULT"))
                            {
                            cctrl++;
                            t = words[cctrl].ToUpper();
                            }
                        if (t.StartsWith("CHARSET"))
                            {
                            Charset = words[cctrl].Remove(0, t.IndexOf('=') + 1).Trim();
                            if (words.Length - 1 > cctrl) cctrl++;
                            t = words[cctrl].ToUpper();
                            }
                        else if (t.StartsWith("CHARACTER"))
                            {
                            cctrl++;
                            Charset = words[cctrl].Remove(0, words[cctrl].IndexOf('=') + 1).Trim();
                            if (words.Length - 1 > cctrl) cctrl++;
                            t = words[cctrl].ToUpper();
                            }
                        if (t.StartsWith("COLLATE"))
                            {
                            Collation = words[cctrl].Remove(0, t.IndexOf('=') + 1).Trim();
                            if (words.Length - 1 > cctrl) cctrl++;
                            t = words[cctrl].ToUpper();
                            }
                        break;
                    case "INDEX":
                        // INDEX lines are rejected, so Build always leaves Indices empty.
                        throw new Exception("TABLE error #3.");
                    case "UNIQUE":
                    case "PRIMARY":
                    case "KEY":
                    case "FULLTEXT":
                        key[kc] = new KeyDef(this, sta[cti]);
                        // A second PRIMARY key line raises "TABLE error #1".
                        if (key[kc].KeyType == KeyType.Primary)
                          {
                          if (primary != null)
                              throw (new Exception("TABLE error #1."));
                          primary = key[kc];
                          }
                        kc++;
                        break;
                    case "FOREIGN":
                    case "CONSTRAINT":
                        // Constraints receive the line as words, whereas keys receive the whole
                        // line.
                        cons[cc] = new ConstraintDef(this, words);
                        cc++;
                        break;
                    default:
                        field[fc] = new FieldDef(words);
                        // If several fields are flagged, the last one wins.
                        if (field[fc].Auto_Inc)
                            autoinc = field[fc];
                        fc++;
                        break;
                    } // switch
                } //for(ramdom)
            fields = new FieldDef[fc];
            Array.Copy(field, fields, fc);
            // Duplicate field names under StringIComparer make SortedList.Add throw.
            sl_fielddef = new SortedList<string, FieldDef>(fields.Length, new StringIComparer<string>());
            foreach(FieldDef fd in fields)
                sl_fielddef.Add(fd.Name, fd);

            indices = index;
            keys = new KeyDef[kc];
            Array.Copy(key, keys, kc);
            // Update_FieldRef runs only after fields and sl_fielddef are complete.
            foreach (KeyDef kd in keys)
                kd.Update_FieldRef();

            constraints = new ConstraintDef[cc];
            Array.Copy(cons, constraints, cc);

            return f;
            } //Build()

        /// <summary>
        /// Writes the fields, then the keys, and tags each key Checked as it goes; constraints are
        /// not included.
        /// </summary>
        public string        Create_Script()
            {
            sb.Length=0;

            sb.Append("CREATE TABLE `"+Name+"` (\r\n");
            foreach (FieldDef fd in Fields)
              sb.Append(fd.Create_Script());

            foreach (KeyDef kd in Keys)
              {
              sb.Append(kd.Create_Script());
              kd.Tag=StatusTag.Checked;
              }

            // Drops the character three from the end. When the last piece ends in ",\r\n", that is
            // the trailing comma, leaving "\r\n)".
            sb.Remove(sb.Length - 3, 1);
            sb.Append(')');
            sb.Append(Gen_Script());

            return sb.ToString();
            } //Public Function Create_Script

        public void          DelStatus(StatusTag ST)
            {
            Tag &= ~ST;
            } //Public Sub DelStatus

        public string        Drop_Script()
            {
            return "DROP TABLE `"+Name+"`;";
            }//Public Function Drop_Script

        /// <summary>
        /// Produces the options tail shared by both scripts, e.g. " ENGINE=InnoDB DEFAULT CHARACTER
        /// SET=utf8 COLLATE=utf8_bin;". An empty charset or collation is left out.
        /// </summary>
        public string        Gen_Script()
            {
            string s = " ENGINE=" + engine.ToString();
      
            if (Charset != "")
              s += " DEFAULT CHARACTER SET=" + Charset;
      
            if (Collation != "")
              s += " COLLATE=" + Collation;

            s += ";";
            return s;
            }

        /// <summary>
        /// Restores the [NonSerialized] state after binary loading, where constructors and field
        /// initializers do not run. It resets stat and Old_Name, recreates the maps and lists,
        /// relinks keys and constraints to this table, and finds the primary key and auto-increment
        /// field again. It expects fields, keys and constraints to be non-null.
        /// </summary>
        internal void    PostDeserialize()
            {
            Old_Name = "";
            stat = 'u';
            Field_Mapping = new SortedList<string, string>(new StringIComparer<string>());
            sl_fielddef = new SortedList<string, FieldDef>(fields.Length, new StringIComparer<string>());

            foreach (FieldDef fd in fields)
                {
                fd.stat = 'u';
                sl_fielddef.Add(fd.Name, fd);
                if (fd.Auto_Inc)
                    autoinc = fd;
                }
            foreach (KeyDef kd in keys)
                {
                kd.tabdef = this;
                if (kd.KeyType == KeyType.Primary)
                    primary = kd;
                }
            // A separate pass, so every key has its tabdef set before any Update_FieldRef runs.
            foreach (KeyDef kd in keys)
                {
                kd.Update_FieldRef();
                }
            foreach (ConstraintDef cd in constraints)
                cd.tabdef = this;
            constraintNames = new List<string>();
            }

        public string   Rename_Script()
            {
            // Returns an empty script when the name is unchanged.
            if (Old_Name == Name)
                return "";
            return "RENAME TABLE `" + Old_Name + "` TO `" + Name + "`;";
            }

        /// <summary>
        /// The null checks let this run on a table whose arrays were never filled.
        /// </summary>
        public void     Reset()
            {
            //Tag und OldName resetten 
            Old_Name = "";
            Tag = StatusTag.None;

            if (primary != null)
                primary.Tag = StatusTag.None;
            if (autoinc != null)
                autoinc.Tag = StatusTag.None;

            if (fields != null)
                foreach (FieldDef fd in fields)
                    {
                    fd.Tag = StatusTag.None;
                    fd.Old_Name = "";
                    fd.stat = 'u';
                    }

            if (keys != null)
                foreach (KeyDef kd in keys)
                    kd.Tag = StatusTag.None;

            if (indices != null)
                foreach (IndexDef id in indices)
                    id.Tag = StatusTag.None;

            if (constraints != null)
                foreach (ConstraintDef cd in constraints)
                    cd.Tag = StatusTag.None;
            }
        } // class TableDef
}
