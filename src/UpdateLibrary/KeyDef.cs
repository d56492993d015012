/*
 * Parses one key line of a CREATE TABLE into its kind, name and column list. It keeps the line
 * itself for Create_Script and can check the columns against the owning TableDef's fields.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace UpdateLibrary
{
    /// <summary>
    /// Schlüssel aus einer KEY-Zeile von SHOW CREATE TABLE (PRIMARY, UNIQUE, FULLTEXT, KEY) oder, für
    /// ConstraintDef, aus "(spalten)" bzw. "`tabelle`(spalten)"; Name ist dann der Tabellenname.
    /// </summary>
    [Serializable]
    public class KeyDef
    {
        /// <summary>
        /// Tag and tabdef aren't serialized, so after deserialization tabdef is null until it is
        /// set again, and Update_FieldRef needs it.
        /// </summary>
        [NonSerialized]
        public StatusTag Tag;
        [NonSerialized]
        internal TableDef tabdef;

        private KeyType keyType;
        private string name = "";
        private string[] columns;
        private string definition = "";

        public KeyDef(TableDef Table_def, string Def)
            {
            tabdef = Table_def;
            definition = Def.Trim();
            int klammer = definition.IndexOf('(');
            // The words before the first ( decide the kind: PRIMARY KEY (`id`) gives Primary,
            // UNIQUE KEY `u` (`a`,`b`) gives Unique named from the third word, and KEY `ix` (`c`)
            // gives Index named from the second.
            string kopf = klammer < 0 ? definition : definition.Substring(0, klammer);
            string[] worte = kopf.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string art = worte.Length > 0 ? worte[0].ToUpper() : "";

            if (art == "PRIMARY")
                {
                keyType = KeyType.Primary;
                name = "PRIMARY";
                }
            else if ((art == "UNIQUE" || art == "FULLTEXT") && worte.Length > 2)
                {
                keyType = art == "UNIQUE" ? KeyType.Unique : KeyType.Fulltext;
                name = Toolz.Cleaner(worte[2]);
                }
            else if (art == "KEY" && worte.Length > 1)
                {
                keyType = KeyType.Index;
                name = Toolz.Cleaner(worte[1]);
                }
            else
                {
                // Everything else, including UNIQUE KEY without a name and the constraint form
                // `tabelle`(spalten), is Unknown and takes the whole text before ( as its name.
                keyType = KeyType.Unknown;
                name = Toolz.Cleaner(kopf.Trim());
                }

            columns = Spalten(klammer);
            }

        /// <summary>
        /// Die Spaltennamen in der Klammer ab Start, ohne Anführungszeichen und Präfixlänge.
        /// </summary>
        private string[] Spalten(int Start)
            {
            List<string> liste = new List<string>();
            // A line without ( has no columns.
            if (Start < 0)
                return liste.ToArray();
            int tiefe = 0, anfang = Start + 1;
            for (int i = Start; i < definition.Length; i++)
                {
                char c = definition[i];
                if (c == '(')
                    tiefe++;
                else if (c == ')' && --tiefe == 0 || c == ',' && tiefe == 1)
                    {
                    string spalte = definition.Substring(anfang, i - anfang).Trim();
                    // Cuts a prefix length such as (10) from b(10); a ( at position 0 keeps the
                    // text whole.
                    int laenge = spalte.LastIndexOf('(');
                    liste.Add(Toolz.Cleaner(laenge > 0 ? spalte.Substring(0, laenge) : spalte));
                    anfang = i + 1;
                    if (tiefe == 0)
                        break;
                    }
                }
            return liste.ToArray();
            }

        public KeyType KeyType
            {
            get
                {
                return keyType;
                }
            set
                {
                keyType = value;
                }
            }

        public string Name
            {
            get
                {
                return name;
                }
            }

        public string[] Columns
            {
            get
                {
                return columns;
                }
            }

        public string Columns_Str
            {
            get
                {
                return string.Join(",", columns);
                }
            }

        public string Create_Script()
            {
            // Indented and followed by a comma and CRLF, as one line inside a CREATE TABLE body.
            return "  " + definition + ",\r\n";
            }

        /// <summary>
        /// Prüft die Spalten gegen die Felder der Tabelle und meldet fehlende im Trace.
        /// </summary>
        public void Update_FieldRef()
            {
            foreach (string spalte in columns)
                {
                // A missing field is only written to the trace; nothing is thrown or changed.
                if (!tabdef.sl_fielddef.ContainsKey(spalte))
                    Trace.WriteLine(tabdef.Name + "." + name + ": Feld " + spalte + " fehlt.", "KeyDef");
                }
            }
    } // class KeyDef
}
