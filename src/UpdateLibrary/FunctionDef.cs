/*
 * Parses the text of SHOW CREATE FUNCTION or PROCEDURE into the parts a Base_FP_Def keeps:
 * definer, parameter list, return type, characteristics, comment, language, security type,
 * optional label and body. FunctionDef and ProcedureDef hand their text to Routine.Build and keep
 * the parameter list. Create_Script later puts that list back between the parentheses of a new
 * CREATE header.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using DatabaseLibrary;

namespace UpdateLibrary
{
    /// <summary>
    /// Gespeicherte Funktion aus SHOW CREATE FUNCTION.
    /// </summary>
    [Serializable]
    public class FunctionDef : Base_FP_Def
    {
        /// <summary>
        /// Empty until Build has run; Create_Script then emits empty parentheses.
        /// </summary>
        private string parameter = "";

        public FunctionDef(DbConnection DBC, string Name) : base(DBC, "FUNCTION", Name)
        {
        }

        protected override string Build(string SQL)
        {
            return Routine.Build(this, SQL, "FUNCTION", out parameter);
        }

        public string Create_Script()
        {
            return Gen_Script("CREATE", " FUNCTION `" + name + "`(" + parameter + ") RETURNS " + result + "\r\n");
        }
    }

    /// <summary>
    /// Gespeicherte Prozedur aus SHOW CREATE PROCEDURE.
    /// </summary>
    [Serializable]
    public class ProcedureDef : Base_FP_Def
    {
        private string parameter = "";

        public ProcedureDef(DbConnection DBC, string Name) : base(DBC, "PROCEDURE", Name)
        {
        }

        protected override string Build(string SQL)
        {
            return Routine.Build(this, SQL, "PROCEDURE", out parameter);
        }

        public string Create_Script()
        {
            return Gen_Script("CREATE", " PROCEDURE `" + name + "`(" + parameter + ")\r\n");
        }
    }

    internal static class Routine
    {
        /// <summary>
        /// Lines are compared whole after upper-casing, so NOT DETERMINISTIC is collected but does
        /// not set deterministic.
        /// </summary>
        private static readonly string[] merkmale = { "DETERMINISTIC", "NOT DETERMINISTIC", "CONTAINS SQL", "NO SQL", "READS SQL DATA", "MODIFIES SQL DATA" };

        /// <summary>
        /// Zerlegt "CREATE [DEFINER=..] FUNCTION|PROCEDURE `name`(parameter) [RETURNS typ]", die
        /// Merkmal-Zeilen und den Rumpf (mit optionaler Marke "label: BEGIN ... END label").
        /// </summary>
        internal static string Build(Base_FP_Def Def, string SQL, string ObjType, out string Parameter)
        {
            // Carriage returns are removed so the text splits into lines on \n alone.
            string text = SQL.Replace("\r", "");
            // The name may be backquoted with doubled backquotes inside, or be any run of
            // characters up to whitespace or (; the match ends just after the opening parenthesis.
            Match m = Regex.Match(text, @"^CREATE\s+(?:DEFINER=(?<definer>\S+)\s+)?" + ObjType + @"\s+(?<name>`(?:[^`]|``)+`|[^\s(]+)\s*\(", RegexOptions.IgnoreCase);
            if (!m.Success)
                throw new Exception(ObjType + " error #1.");
            Def.definer = m.Groups["definer"].Value;

            // tiefe counts open parentheses, starting at 1 for the one already matched; for (a
            // INT, b DECIMAL(10,2)) the loop stops after the last ) and Parameter becomes a INT, b
            // DECIMAL(10,2). Text without a closing parenthesis runs past its end and throws
            // IndexOutOfRangeException.
            int pos = m.Index + m.Length, tiefe = 1;
            while (tiefe > 0)
            {
                char c = text[pos++];
                tiefe += c == '(' ? 1 : c == ')' ? -1 : 0;
            }
            Parameter = text.Substring(m.Index + m.Length, pos - 1 - m.Index - m.Length);

            string[] zeilen = text.Substring(pos).Split('\n');
            // Only a header rest starting with RETURNS sets result.
            string kopf = zeilen[0].Trim();
            if (kopf.StartsWith("RETURNS ", StringComparison.OrdinalIgnoreCase))
                Def.result = kopf.Substring(8).Trim();

            List<string> gefunden = new List<string>();
            int i = 1;
            // The loop stops at the first line that is not a characteristic; i then points at the
            // first body line.
            for (; i < zeilen.Length; i++)
            {
                string z = zeilen[i].Trim();
                string u = z.ToUpper();
                if (merkmale.Contains(u))
                {
                    gefunden.Add(z);
                    Def.deterministic |= u == "DETERMINISTIC";
                }
                else if (u.StartsWith("COMMENT "))
                    Def.comment = z.Substring(8);
                else if (u.StartsWith("LANGUAGE "))
                    Def.language = z.Substring(9);
                else if (u.StartsWith("SQL SECURITY "))
                    Def.security_type = z.Substring(13);
                else
                    break;
            }
            Def.characteristic = string.Join("\r\n  ", gefunden);

            List<string> rumpf = zeilen.Skip(i).ToList();
            // A body starting with lbl: BEGIN keeps BEGIN in its first line and loses the trailing
            // lbl from its last line, so END lbl becomes END.
            Match marke = Regex.Match(rumpf[0], @"^\s*(?<label>\w+):\s*(?<rest>.*)$");
            if (marke.Success)
            {
                Def.proc_label = marke.Groups["label"].Value;
                rumpf[0] = marke.Groups["rest"].Value;
                int letzte = rumpf.Count - 1;
                rumpf[letzte] = Regex.Replace(rumpf[letzte], @"\s+" + Def.proc_label + @"\s*$", "");
            }
            Def.definition = string.Join("\n", rumpf);

            // Doubled backquotes inside the name are reduced to one.
            return Toolz.Cleaner(m.Groups["name"].Value).Replace("``", "`");
        }
    }
}
