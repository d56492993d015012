/*
 * Models one view, parsed from a CREATE VIEW statement that is either passed in or fetched with
 * SHOW CREATE VIEW, and writes CREATE, ALTER and DROP statements back out. Splitter turns the SQL
 * into tokens, keeping quoted text and whole parenthesized groups together. Build walks those
 * tokens to pick out the algorithm, definer, SQL security type, name, body and check option.
 * Gen_Script then reassembles them in a fixed layout with one clause per line.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using System.Text;
using System.Xml.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using DatabaseLibrary;

namespace UpdateLibrary
    {
    [Serializable]
    public class ViewDef
        {
        [NonSerialized]
        private static System.Text.StringBuilder sb = new StringBuilder(512);

        [NonSerialized]
        public StatusTag Tag = StatusTag.None;
        public string algorithm = "";
        public string check_option = "";
        public string definer = "";
        public string definition = "";
        public readonly string Name = "";
        public string security_type = "";

        public ViewDef(DbConnection DBC, string Name)
          {
          // Column 1 holds the CREATE VIEW text; a byte result is decoded with Encoding.Default.
          IList col=DBC.getSingleRow_Raw("SHOW CREATE VIEW `" + (Name ?? "").Replace("`", "``") + "`");
          byte[] PrimBytArr = col[1] as byte[];
          if (PrimBytArr != null) //MariaDB-Test
            {
            MemoryStream ms=new MemoryStream(PrimBytArr);
            StreamReader sr=new StreamReader(ms, Encoding.Default);
            this.Name=Build(sr.ReadToEnd());
            sr.Close();
            ms.Close();
            }
          else
            this.Name=Build(col[1].ToString());
        }

        public ViewDef(string CreateDef)
            {
            Name=Build(CreateDef);
            } //erste Daten-Quelle

        public string   Alter_Script()
            {
            return Gen_Script("ALTER");
            }

        /// <summary>
        /// Works on tokens from Splitter. Everything after AS, up to an optional WITH ... CHECK
        /// OPTION tail, becomes the definition. Returns the view name.
        /// </summary>
        private string   Build(string SQL)
            {
            int Pos = 0;
            // Klammern 0 keeps every top-level parenthesized group as one token.
            string[] sa = Splitter(SQL, 0), parts;
            char[] splitarray = new char[] { ',', '\r' };
            string s, q;
            string c = "";
            int i;
            for (i = 0; i < sa.Length; i++)
                {
                // Tokens such as "ALGORITHM=UNDEFINED" are split at '='; the part before it
                // chooses the case.
                parts = sa[i].Split('=');
                s = parts[0].ToUpper();

                switch (s)
                    {
                    case "CREATE":
                        break;

                    case "ALGORITHM":
                        algorithm = parts[1].ToUpper();
                        break;

                    case "DEFINER":
                        definer = parts[1];
                        break;

                    case "SQL":
                        // For "SQL SECURITY DEFINER" this skips "SECURITY" and reads the type
                        // token.
                        i += 2;
                        security_type=sa[i].ToUpper();
                        break;

                    case "VIEW":
                        i++;
                        c=Toolz.Cleaner(sa[i]);
                        break;

                    case "AS":
                        i++;
                        int wco_index;
                        // The tail is "WITH CHECK OPTION;" or "WITH LOCAL/CASCADED CHECK OPTION;",
                        // which is 3 or 4 tokens before the end. The ';' sticks to the last token.
                        // A plain check option is a cascaded one.
                        if (String.Compare(sa[sa.Length-3], "WITH", true) == 0)
                            wco_index=3;
                        else if (String.Compare(sa[sa.Length-4], "WITH", true) == 0)
                            wco_index=4;
                        else
                            wco_index=0;
                        if (wco_index != 0)
                            check_option = wco_index == 3 ? "CASCADED" : sa[sa.Length-wco_index+1].ToUpper();
                        // Body tokens are joined with single spaces, except that a token starting
                        // with "(" is glued to the one before. For example, tokens select, count,
                        // (`a`), from, `t` give "select count(`a`) from `t`".
                        for (int j=i; j < sa.Length-wco_index; j++)
                            {
                            if (j == i)
                                definition = sa[j];
                            else if (sa[j].StartsWith("("))
                                definition += sa[j];
                            else
                                definition += " " + sa[j];
                            }
                        // Ends the outer loop, so nothing after AS is read as a clause.
                        i=sa.Length;
                        break;

                    default:
                        Pos++;
                        break;
                    }
                } //for(random)
            return c;
            } //Build()(View)

        public string        Create_Script()
            {
            return Gen_Script("CREATE");
            }

        public void          DelStatus(StatusTag ST)
            {
            Tag &= ~ST;
            }

        public string        Drop_Script()
            {
            return "DROP VIEW `" + Name + "`;";
            }

        /// <summary>
        /// Modus is "CREATE" or "ALTER". The definer, security and check-option lines appear only
        /// when set, so a minimal view gives "CREATE", "  ALGORITHM=MERGE", "  VIEW `v`", "  AS
        /// select 1" and a final ";".
        /// </summary>
        public string  Gen_Script(string Modus)
            {
            sb.Length=0;

            sb.Append(Modus+"\r\n");
            sb.Append("  ALGORITHM=" + algorithm + "\r\n");
            if (definer!="")
                sb.Append("  DEFINER=" + definer + "\r\n");
            if (security_type!="")
                sb.Append("  SQL SECURITY " + security_type + "\r\n");
            sb.Append("  VIEW `" + Name + "`\r\n");
            sb.Append("  AS " + definition + "\r\n");
            if (check_option!="")
              sb.Append("  WITH " + check_option + " CHECK OPTION");

            return sb.Append(';').ToString();
            }

        public void     Reset()
            {
            Tag = StatusTag.None;
            }

        /// <summary>
        /// Splits SQL into tokens at spaces and tabs outside quotes. Klammern is the parenthesis
        /// depth up to which '(' and ')' become their own tokens; deeper groups stay whole in one
        /// token, spaces included.
        /// </summary>
        public static string[] Splitter(string S, int Klammern)
            {
            bool apo = false;
            char quote = '\0';
            int par=0;
            ArrayList tokens=new ArrayList();

            // Removes carriage returns and collapses runs of newlines to one, repeating until the
            // length stops changing.
            S = S.Replace("\r", "");
            int l;
            do
                { 
                l=S.Length;
                S = S.Replace("\n\n", "\n");
                }
              while (l!=S.Length);

            StringBuilder sb=new StringBuilder(S.Length);

            char cur;
            for (int i = 0; i < S.Length; i++)
                {
                cur = S[i];

                // A backslash and the character after it are copied together, so an escaped quote
                // does not toggle the quote state.
                if (cur == '\\')
                    {
                    sb.Append(cur);
                    i++;
                    sb.Append(S[i]);
                    continue;
                    }

                // Outside quotes, a newline or ';' ends the current token and stays attached to
                // it. With an empty buffer it falls through and starts the next token instead.
                if ((cur == '\n'  ||  cur == ';')  &&  !apo)
                    {
                    if (sb.Length > 0)
                        {
                        sb.Append(cur);
                        tokens.Add(sb.ToString());
                        sb.Length=0;
                        continue;
                        }
                    }

                if (cur == '('  &&  !apo)
                    {
                    // For "count(`a`)" with Klammern 0, "count" is flushed here. "(`a`)" then
                    // collects into one token, which is emitted when the depth returns to 0.
                    if (par <= Klammern)
                      if (sb.Length > 0)
                        {
                        tokens.Add(sb.ToString());
                        sb.Length=0;
                        }
                    par++;
                    if (par <= Klammern)
                      tokens.Add(cur.ToString());
                    else
                      sb.Append(cur);
                    continue;
                    } //if(openning parentheses)
                if (cur == ')'  &&  !apo)
                    {
                    if (par <= Klammern)
                        {
                        if (sb.Length > 0)
                            {
                            tokens.Add(sb.ToString());
                            sb.Length=0;
                            }
                        tokens.Add(cur.ToString());
                        }
                    else
                        {
                        sb.Append(cur);
                        // Closing back down to the split depth emits the whole group as a single
                        // token.
                        if (par-1 <= Klammern)
                            {
                            tokens.Add(sb.ToString());
                            sb.Length=0;
                            }
                        }
                    par--;
                    continue;
                    } //if(closing parantheses)

                if (cur == ' '  ||  cur == '\t')
                    {
                    // Whitespace is kept inside quotes and inside groups deeper than Klammern;
                    // otherwise it ends a token.
                    if (apo  ||  par > Klammern)
                        sb.Append(cur);
                    else
                        if (sb.Length > 0)
                            {
                            tokens.Add(sb.ToString());
                            sb.Length=0;
                            }
                    continue;
                    } //if

                // A quote is closed only by the same kind of quote that opened it.
                if (cur=='`'  ||  cur=='\''  ||  cur=='"')
                    {
                    if (!apo)
                        quote = cur;
                    if (cur == quote)
                        apo = !apo;
                    }
                sb.Append(cur);
              } //for(ramdom)
            if (sb.Length>0)
                tokens.Add(sb.ToString());

            // Post-pass: a token starting with a newline hands one newline to the end of the
            // previous token and loses its leading newlines. Tokens left empty are dropped and the
            // array shrunk.
            int j = 0;
            string s;
            string[] sa=new string[tokens.Count], result;
            for (int i = 0; i < tokens.Count; i++)
                {
                s = (string)tokens[i];
                if (s.StartsWith("\n"))
                    {
                    if (j>0)
                        sa[j-1]+="\n";
                    s=s.TrimStart('\n');
                    }
                if (s != "")
                  sa[j++] = s;
                } //for(random)
            // Returns the working array itself when nothing was dropped.
            if (tokens.Count == j)
                return sa;
            result = new string[j];
            Array.Copy(sa, 0, result, 0, j);
            return result;
            } //Splitter()
        } //class ViewDef
    }
