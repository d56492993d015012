/*
 * Parses a tokenized foreign-key clause into a constraint with foreign and referenced key
 * definitions plus ON DELETE and ON UPDATE rules, and turns it back into ALTER TABLE fragments
 * that add or drop the constraint. The constructor consumes the tokens in a fixed order and throws
 * on anything unexpected. Update_R_Table has to run before ref_f_key, ref_r_table and ref_r_key
 * are filled: it resolves the referenced table by name and collects the candidate keys on both
 * sides. The script methods share one static StringBuilder, so each call clears it first.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UpdateLibrary
{
  [Serializable]
  public class ConstraintDef
  {
    /// <summary>
    /// The foreign key is built from this constraint's own table; the reference key is built from
    /// the same table object, and its Name serves as the referenced table name (see RefTable).
    /// </summary>
    internal KeyDef foreignKey;
    internal KeyDef referenceKey;

    internal Integrity Delete;

    internal Integrity Update;

    /// <summary>
    /// Fields marked NonSerialized are not persisted with the object; the key lookups below are
    /// rebuilt by Update_R_Table.
    /// </summary>
    [NonSerialized]
    internal StatusTag Tag;

    [NonSerialized]
    internal TableDef ref_r_table;

    [NonSerialized]
    private static System.Text.StringBuilder sb = new System.Text.StringBuilder(128);

    [NonSerialized]
    internal TableDef tabdef;
    internal ConType type = ConType.Foreign;
    internal string Name = "";

    [NonSerialized]
    internal List<KeyDef> ref_f_key;

    [NonSerialized]
    internal List<KeyDef> ref_r_key;

    public ConstraintDef(TableDef Table_def, string[] Def)
    {
      int I = 0;
      int Size = Def.Length;

      tabdef = Table_def;

      if (Def[I].ToUpper() == "CONSTRAINT")
      {
        ++I;
        Name = Toolz.Cleaner(Def[I]);
        ++I;
      }

      if (Def[I].ToUpper() != "FOREIGN" || Def[I+1].ToUpper() != "KEY")
      {
        throw new Exception("FK error #1.");
      }
      ++I;

      string MyStr = "";
      // Column tokens are concatenated without separators until one contains ')'. The tokens must
      // therefore hold the closing parenthesis, or indexing runs past the array.
      do
      {
        ++I;
        MyStr += Def[I];
      }
      while (Def[I].IndexOf(')') == -1);

      foreignKey = new KeyDef(Table_def, MyStr);
      foreignKey.KeyType = KeyType.Foreign;

      ++I;
      if (Def[I].ToUpper() != "REFERENCES")
      {
        throw new Exception("FK error #3.");
      }

      MyStr = "";
      do
      {
        ++I;
        MyStr += Def[I];
      }
      while (Def[I].IndexOf(')') == -1);

      referenceKey = new KeyDef(Table_def, MyStr);
      referenceKey.KeyType = KeyType.Reference;

      ++I;
      // Each clause needs at least three remaining tokens (ON, DELETE/UPDATE, action). SET NULL,
      // SET DEFAULT and NO ACTION take a fourth token, which Restriction_Extractor consumes by
      // advancing I.
      while (I+3 <= Size)
      {
        if (Def[I].ToUpper() == "ON")
        {
          ++I;
          if (Def[I].ToUpper() == "DELETE")
          {
            ++I;
            Restriction_Extractor(Def, ref I, ref Delete);
          }
          else
          if (Def[I].ToUpper() == "UPDATE")
          {
            ++I;
            Restriction_Extractor(Def, ref I, ref Update);
          }
        }
        else
        {
          throw new Exception("Unbekanntes Token (#3): " + Def[I]);
        }

        ++I;
      }

      // One or two trailing tokens fail the loop condition and end up here as an error.
      if (I != Size)
      {
        throw new Exception("Unbekanntes Token (#4): " + Def[I]);
      }
    }

    public string[] ForKeyColumns
    {
      get
      {
        return foreignKey.Columns;
      }
    }

    public string[] RefColumns
    {
      get
      {
        return referenceKey.Columns;
      }
    }

    public string ForKeyName
    {
      get
      {
        return foreignKey.Name;
      }
    }

    public string RefColumns_Str
    {
      get
      {
        return referenceKey.Columns_Str;
      }
    }

    public string RefTable
    {
      get
      {
        return referenceKey.Name;
      }
    }

    /// <summary>
    /// Named constraints whose name is already in ConstraintNames are renamed to
    /// &lt;table&gt;_ibfk_1, _2 and so on, using the first free number. The chosen name is added to
    /// the list so later constraints see it. Unnamed constraints emit no name and register nothing.
    /// </summary>
    public string Add_Script(ref List<string> ConstraintNames)
    {
      sb.Length = 0;
      sb.Append("  ADD CONSTRAINT ");

      if (Name != "")
      {
        string CName = Name;
        if (ConstraintNames.Contains(CName))
        {
          string Prefix = tabdef.Name + "_ibfk_";
          int Z = 0;
          do
          {
            ++Z;
            CName = Prefix + Z.ToString();
          } while(ConstraintNames.Contains(CName));
        }

        sb.Append(" `" + CName + "`");

        ConstraintNames.Add(CName);
      }

      sb.Append(" FOREIGN KEY");

      sb.Append(" (");
      foreach (string Column in foreignKey.Columns)
      {
        // Every column gets a trailing comma; the final comma is then overwritten with the closing
        // parenthesis.
        sb.Append("`" + Column + "`,");
      }
      sb[sb.Length - 1] = ')';

      sb.Append(" REFERENCES `" + RefTable + "` (");
      foreach (string Column in referenceKey.Columns)
      {
        sb.Append("`" + Column + "`,");
      }
      sb[sb.Length - 1] = ')';

      // NO ACTION is left implicit, so only the other rules are written.
      if (Delete != Integrity.NoAction) { sb.Append(" ON DELETE " + Restriction_Assembler(Delete)); }
      if (Update != Integrity.NoAction) { sb.Append(" ON UPDATE " + Restriction_Assembler(Update)); }

      // The trailing comma and line break let callers join several fragments into one ALTER TABLE
      // statement.
      return sb.Append(",\r\n").ToString();
    }

    public string Drop_Script()
    {
      if (Tag == StatusTag.Modify)
      {
        return "  /* M */ DROP FOREIGN KEY `" + Name + "`,\r\n";
      }
      else
      {
        return "  DROP FOREIGN KEY `" + Name + "`,\r\n";
      }
    }

    /// <summary>
    /// Collects the keys of the own table whose column string starts with the foreign-key column
    /// string, compared without regard to case. Exact-length matches go to the front, so
    /// ref_f_key[0] is an exact match whenever one exists.
    /// </summary>
    private void Update_F_KeyRef()
    {
      int Len = foreignKey.Columns_Str.Length;

      ref_f_key = new List<KeyDef>(tabdef.Keys.Length);

      foreach (KeyDef MyKey in tabdef.Keys)
      {
        if (Len <= MyKey.Columns_Str.Length)
        {
          if (string.Compare(foreignKey.Columns_Str, 0, MyKey.Columns_Str, 0, Len, true) == 0)
          {
            if (Len == MyKey.Columns_Str.Length)
            {
              ref_f_key.Insert(0, MyKey);                  // Die perfekte Übereinstimmung voranstellen.
            }
            else
            {
              ref_f_key.Add(MyKey);
            }
          }
        }
      }
      ref_f_key.TrimExcess();

      if (ref_f_key.Count == 0)
      {
        System.Diagnostics.Trace.Assert(false, "Kein FrgnKey für FKey " + tabdef.Name);
      }
    }

    private void Update_R_KeyRef()
    {
      int Len = referenceKey.Columns_Str.Length;

      ref_r_key = new List<KeyDef>(ref_r_table.Keys.Length);

      foreach (KeyDef MyKey in ref_r_table.Keys)
      {
        if (Len <= MyKey.Columns_Str.Length)
        {
          if (string.Compare(referenceKey.Columns_Str, 0, MyKey.Columns_Str, 0, Len, true) == 0)
          {
            if (Len == MyKey.Columns_Str.Length)
            {
              ref_r_key.Insert(0, MyKey);                  // Die perfekte Übereinstimmung voranstellen.
            }
            else
            {
              ref_r_key.Add(MyKey);
            }
          }
        }
      }
      ref_r_key.TrimExcess();

      if (ref_r_key.Count == 0)
      {
        System.Diagnostics.Trace.Assert(false, "Kein RefKey für FKey " + tabdef.Name);
      }
      else
      if (ref_r_key.Count > 1)
      {
        System.Diagnostics.Trace.WriteLine(tabdef.Name + ": " + ref_r_key.Count, "FKEYCNT_R: ");
      }
    }

    /// <summary>
    /// The own-table lookup runs even when the referenced table is not in Tables; in that case
    /// ref_r_table and ref_r_key stay unset and only an assertion is raised.
    /// </summary>
    internal void Update_R_Table(SortedList<string, TableDef> Tables)
    {
      Update_F_KeyRef();
      int refIndex = Tables.IndexOfKey(RefTable);
      if (refIndex >= 0)
      {
        ref_r_table = Tables.Values[refIndex];
        Update_R_KeyRef();
      }
      else
      {
        System.Diagnostics.Trace.Assert(false, "ConstraintDef.Update_R_Table: RefTable " + RefTable + " not found !");
      }
    }

    /// <summary>
    /// NoAction and any value not listed map to NO ACTION.
    /// </summary>
    private static string Restriction_Assembler(Integrity Upd_Del)
    {
      switch (Upd_Del)
      {
        case Integrity.Cascade: return "CASCADE";
        case Integrity.Restrict: return "RESTRICT";
        case Integrity.SetDefault: return "SET DEFAULT";
        case Integrity.SetNull: return "SET NULL";
      }
      return "NO ACTION";
    }

    private static void Restriction_Extractor(string[] SL, ref int I, ref Integrity Upd_Del)
    {
      string UR = SL[I].ToUpper();
      if (UR == "CASCADE")
      {
        Upd_Del = Integrity.Cascade;
      }
      else
      if (UR == "RESTRICT")
      {
        Upd_Del = Integrity.Restrict;
      }
      else
      if (UR == "SET")
      {
        ++I;
        if (SL[I].ToUpper() == "NULL")
        {
          Upd_Del = Integrity.SetNull;
        }
        else
        if (SL[I].ToUpper() == "DEFAULT")
        {
          Upd_Del = Integrity.SetDefault;
        }
        else
        {
          throw new Exception("Unbekanntes Token (#1): " + SL[I]);
        }
      }
      else
      if (UR == "NO")
      {
        ++I;
      }
      else
      {
        throw new Exception("Unbekanntes Token (#2): " + SL[I]);
      }
    }
  }
}
