/*
 * Holds shared helpers for the schema update tooling. These include a progress-raising generator
 * subclass, an ordinal comparer that sorts nulls first, and a base class that rebuilds CREATE
 * scripts for stored procedures and functions. The Toolz class packs and unpacks update files: an
 * optional header (two magic bytes, a version byte, a length byte, then char/byte pairs) followed
 * by bzip2 data. WriteMagicHeader and WriteHeaderSize produce that header in a memory stream, and
 * Decompress_Raw parses it back into the VersHT dictionary. PrepareStream then rewrites an
 * assembly name stored at byte 22 of the unpacked data to the name of the currently loaded
 * assembly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Daten;
using DatabaseLibrary;
using Tools;
using WindowsControlLibrary.Bzip2;
using SyneLin;

namespace UpdateLibrary
{
  public class Generator2 : WindowsControlLibrary.Mandanten.Generator
  {
    public event EventHandler Progress;

    public Generator2(DatabaseLibrary.DbConnection DbConnection) : base(DbConnection)
    {
    }

    /// <summary>
    /// Without subscribers nothing happens. A non-null argument is forwarded as is. A null argument
    /// only counts up last_percent and raises the event with null when the inherited max_lines is
    /// non-zero.
    /// </summary>
    public override void OnProgress(EventArgs e)
    {
      if (Progress == null)
      {
        return;
      }

      if (e != null)
      {
        Progress(null, e);
      }
      else
      if (max_lines != 0)
      {
        int PL = line_count;

        ++last_percent;

        Progress(null, e);

        Trace.WriteLine(line_count.ToString() + " / " + max_lines.ToString() + " / " + PL.ToString() + " / " + last_percent.ToString(), "Progress2 B");
      }
    }

    int last_percent;
  }

  /// <summary>
  /// Nulls sort before everything and two nulls compare equal. All other values are compared
  /// ordinally, so the order is case-sensitive.
  /// </summary>
  [Serializable]
  public class StringIComparer<T> : IComparer<T>
  {
    public int Compare(T Obj1, T Obj2)
    {
      if (Obj2 == null)                                                             // Das größte?
      {
        return (Obj1 != null) ? 1 : 0;
      }

      if (Obj1 == null)                                                             // Damit ist Y > X.
      {
        return -1;
      }

      // For string T the values are already strings, so the ToString call is skipped.
      if (typeof(string).Equals(typeof(T)))
      {
        return string.CompareOrdinal(Obj1 as string, Obj2 as string);               // Object als String vergleichen -> kein Overhead durch ToString().
      }

      return string.CompareOrdinal(Obj1.ToString(), Obj2.ToString());
    }
  }

  [Serializable]
  public class Base_FP_Def
  {
    [NonSerialized]
    public StatusTag Tag;

    [NonSerialized]
    protected static StringBuilder sb = new StringBuilder(512);

    public bool deterministic;

    public string characteristic = "";
    public string comment = "";
    public string definer = "";
    public string definition = "";
    public string language = "";
    protected string name = "";
    public string proc_label = "";
    public string result = "";
    public string security_type = "";

    public Base_FP_Def()
    {
    }

    /// <summary>
    /// Runs SHOW CREATE for the object, doubling any backtick in the name so it stays inside the
    /// quoted identifier, and takes the third column of the row. A byte array there is decoded with
    /// the system default encoding. The text goes to Build, whose return value becomes the name;
    /// the base Build returns an empty string.
    /// </summary>
    public Base_FP_Def(DbConnection DBC, string ObjType, string ObjName)
    {
      System.Collections.IList IL = DBC.getSingleRow_Raw("SHOW CREATE " + ObjType + " `" + (ObjName ?? "").Replace("`", "``") + "`");
      if (IL[2] is byte[])
      {
        MemoryStream MS = new MemoryStream((byte[])IL[2]);
        StreamReader SR = new StreamReader(MS, Encoding.Default);
        name = Build(SR.ReadToEnd());
        SR.Close();
        MS.Close();
      }
      else
      {
        name = Build(IL[2].ToString());
      }
    }

    protected virtual string Build(string SQL)
    {
      return "";
    }

    /// <summary>
    /// StatusTag is used as a bit set here, so this clears only the given flags and keeps the
    /// others.
    /// </summary>
    public void DelStatus(StatusTag ST)
    {
      Tag &= ~ST;
    }

    /// <summary>
    /// Every type other than ProcedureDef is dropped as a FUNCTION.
    /// </summary>
    public string Drop_Script()
    {
      sb.Length = 0;
      sb.Append("DROP ");

      if (this is ProcedureDef)
      {
        sb.Append("PROCEDURE");
      }
      else
      {
        sb.Append("FUNCTION");
      }

      sb.AppendFormat(" `{0}`;", name);

      return sb.ToString();
    }

    /// <summary>
    /// Builds Modus, an optional DEFINER, Header, and then each non-empty clause on its own line.
    /// The definition follows line by line: BEGIN and END lines indented two spaces, all others
    /// three, with no line break after the last line. A label that is set is also repeated after
    /// the body, and a semicolon closes the script.
    /// </summary>
    protected string Gen_Script(string Modus, string Header)
    {
      sb.Length = 0;
      sb.Append(Modus);

      if (this.definer != "")
      {
        sb.AppendFormat(" DEFINER={0}", this.definer);
      }

      sb.Append(Header);

      if (this.language != "")
      {
        sb.AppendFormat("  LANGUAGE {0}\r\n", this.language);
      }

      if (this.characteristic != "")
      {
        sb.AppendFormat("  {0}\r\n", this.characteristic);
      }

      if (this.security_type != "")
      {
        sb.AppendFormat("  SQL SECURITY {0}\r\n", this.security_type);
      }

      if (this.comment != "")
      {
        sb.AppendFormat("  COMMENT {0}\r\n", this.comment);
      }

      if (this.proc_label != "")
      {
        sb.AppendFormat("  {0}:\r\n", this.proc_label);
      }

      if (this.definition != "")
      {
        string[] Lines = this.definition.Split('\n');
        for (int I = 0; I < Lines.Length; ++I)
        {
          // Splitting on '\n' leaves a '\r' on CRLF text, which is removed here so the line break
          // can be re-added uniformly.
          string New = Lines[I].TrimEnd(new char[] {'\r'});

          if (New == "BEGIN" || New == "END")
          {
            sb.Append("  ").Append(New);
          }
          else
          {
            sb.Append("   ").Append(New);
          }

          if (I < Lines.Length - 1)
          {
            sb.Append("\r\n");
          }
        }

        if (this.proc_label != "")
        {
          sb.AppendFormat("  {0}", this.proc_label);
        }
      }

      sb.Append(';');

      return sb.ToString();
    }

    public void Reset()
    {
      Tag = StatusTag.None;
    }

    public string Name
    {
      get
      {
        return name;
      }
    }
  }

  public static class Toolz
  {
    private static char[] cc = new char[] { '\'', '`' };

    public static string Cleaner(string S)
    {
      // Strips one pair of surrounding quote characters; the pair may mix ' and `, and a
      // single-character string stays unchanged.
      if (S.Length > 1 && S.IndexOfAny(cc) == 0 && S.LastIndexOfAny(cc) == S.Length-1)
      {
        return S.Substring(1, S.Length-2);
      }

      return S;
    }

    /// <summary>
    /// Writes the header uncompressed and then the whole memory stream compressed with bzip2 at
    /// level 9. ToArray ignores the stream position. FileMode.Create replaces an existing file. A
    /// bzip2 error shows a message box and any exception is traced; both return false.
    /// </summary>
    public static bool Compress(MemoryStream MStream, byte[] Header, string Stream_path)
    {
      using (FileStream      NewStream = new FileStream(Stream_path, FileMode.Create, FileAccess.Write, FileShare.None))
      {
        try
        {
          if (Header != null && Header.Length > 0)
          {
            NewStream.Write(Header, 0, Header.Length);
          }

          byte[] Raw_Bytes = BzipStream.Compress(MStream.ToArray(), 9);

          if (BzipStream.GetLastError() == 0)
          {
            NewStream.Write(Raw_Bytes, 0, Raw_Bytes.Length);
          }
          else
          {
            VerweisManager.SendMessage_OBSOLETE("Der Stream konnte nicht komprimiert werden.", "Fehler bei der Kompression.", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
          }
        }
        catch (Exception Ex)
        {
          Trace.WriteLine(Ex.Message, "Compress");
          return false;
        }
      }
      return true;
    }

    public static byte[] Decompress(byte[] Buffer_in)
    {
      Trace.WriteLine("CHECK1");

      int LastError = -1;
      byte[] Buffer = null;
      // "BZh" is the bzip2 stream signature. Data without it is returned unchanged as already
      // decompressed, and a bzip2 error yields null.
      if (Buffer_in.Length > 3 && Buffer_in[0] == (byte)'B' && Buffer_in[1] == (byte)'Z' && Buffer_in[2] == (byte)'h')
      {
        Buffer = BzipStream.Decompress(Buffer_in);
        LastError = BzipStream.GetLastError();
      }
      else
      {
        Buffer = Buffer_in;
        LastError = 0;
      }

      if (LastError != 0)
      {
        return null;
      }

      return Buffer;
    }

    public static MemoryStream Decompress(string Stream_path, out Dictionary<char, byte> VersHT)
    {
      byte[] Buffer = Decompress_Raw(Stream_path, out VersHT);

      if (Buffer != null)
      {
        return new MemoryStream(Buffer);
      }

      return null;
    }

    /// <summary>
    /// A missing file returns null and leaves VersHT empty. Other exceptions are logged and
    /// rethrown.
    /// </summary>
    public static byte[] Decompress_Raw(string Stream_path, out Dictionary<char, byte> VersHT)
    {
      Trace.WriteLine("Decompress_RAW");

      VersHT = new Dictionary<char, byte>();

      try
      {
        if (!File.Exists(Stream_path))
        {
          Trace.WriteLine("Die Datei '" + Stream_path + "' konnte nicht gefunden werden.", "Decompress");
          return null;
        }
        Trace.WriteLine("Dateiname: " + Stream_path, "Decompress0");

        Trace.WriteLine("Load1");

        Assembly.LoadFile(Application.StartupPath + "\\libbz2.dll");

        Trace.WriteLine("Load2");

        using (FileStream    FS = new FileStream(Stream_path, FileMode.Open, FileAccess.Read, FileShare.None))
        {
          if (FS == null) { Trace.WriteLine("Stream is null"); } else { Trace.WriteLine("Streamlength: " + FS.Length.ToString()); }

          byte[] Buffer = new byte[FS.Length];
          Trace.WriteLine("Buffer lesen");
          int L = FS.Read(Buffer, 0, Buffer.Length);
          Trace.WriteLine("Buffer gelesen: " + L.ToString());

          // Files without the two magic bytes are passed to Decompress whole. Files that have them
          // but carry a different header version are rejected.
          if (Buffer[0] == DatabaseDef.Magic1 && Buffer[1] == DatabaseDef.Magic2)
          {
            byte Version = Buffer[2];

            if (Version == DatabaseDef.Header_Vers)
            {
              // Buffer[3] counts the pair bytes after the first four header bytes. With the header
              // from WriteMagicHeader it is 2: one pair ('y', 4) is read and the data starts at
              // byte 6.
              byte Len = Buffer[3];

              for (int I = 0; I < Len; I += 2)
              {
                VersHT.Add((char)Buffer[I+4], Buffer[I+5]);
              }

              int DataStart = Len + 4;
              byte[] ABuffer = new byte[FS.Length - DataStart];

              Array.Copy(Buffer, DataStart, ABuffer, 0, ABuffer.Length);

              Buffer = ABuffer;
            }
            else
            {
              throw new ArgumentException("Unbekannte Headerversion: " + Version);
            }
          }

          Trace.WriteLine("Decompress starten");

          return Decompress(Buffer);
        }
      }
      catch (Exception Ex)
      {
        VerweisManager.SendException(Ex, null, null, null, null, null, false, MessageOutput.LOG);
        throw;
      }
    }

    /// <summary>
    /// The directory is either a "Database" folder under the working directory, created if needed,
    /// or the configured database directory, plus a package folder derived from the version.
    /// Versions with major number below 4 get the .bz2 extension and later ones get .bzx, so for
    /// example 3.x maps to .bz2.
    /// </summary>
    public static string GetUpdateFile(Version Version, string Typ, bool InWorkingDirectory = false)
    {
      string Path;
      if (InWorkingDirectory)
      {
        Path = System.IO.Path.Combine("Database", FenvitoPaket.Datenbank.GetPaketName(Version));
        Directory.CreateDirectory(Path);
      }
      else
      {
        Path = System.IO.Path.Combine(AdminEinstellungen.Load(false).DatabaseDirectory, FenvitoPaket.Datenbank.GetPaketName(Version));
      }

      return Path + "\\DBUpdate_" + VersionHelper.Format(Version, false, '-') + "_" + Typ + ((Version.Major < 4) ? ".bz2" : ".bzx");
    }

    /// <summary>
    /// Trims and lower-cases before testing, so " CSTM_x" also counts as custom.
    /// </summary>
    public static bool IsCustom(string Value)
    {
      return Value.Trim().ToLower().StartsWith("cstm_");
    }

    /// <summary>
    /// Reads from the current position to the end. When the 14 bytes after offset 23 spell
    /// "UpdateLibrary,", the length-prefixed name at byte 22 is replaced. The first 22 bytes are
    /// kept, then the current assembly's full name is written with a one-byte length, then the
    /// remainder after the old name. Otherwise the data is copied unchanged. At most 22 bytes of
    /// input give an empty stream.
    /// </summary>
    public static MemoryStream PrepareStream(MemoryStream MS)
    {
      MemoryStream MSd = new MemoryStream();

      int Rest = (int)(MS.Length - MS.Position);
      byte[] Buffer_Raw = new byte[Rest];
      MS.Read(Buffer_Raw, 0, Rest);

      if (Buffer_Raw != null && Buffer_Raw.Length > 22)                                        // kann noch korrigiert werden.
      {
        int Offset = 0;

        if (Encoding.Default.GetString(Buffer_Raw, 22 +  1, 14) == "UpdateLibrary,")           // Der neue XML-Serialisierer schreibt den Assemblynamen mit da rein.
        {
          // Skips the length byte at 22 plus the old name whose length it gives, e.g. a length of
          // 40 resumes copying at byte 63.
          Offset = Buffer_Raw[22] + 22 + 1;                                                    // Wieder +1 weil ganz unten für Read auch Länge-1

          MSd.Write(Buffer_Raw, 0, 22);

          string SN = Assembly.GetAssembly(typeof(DatabaseDef)).GetName().ToString();

          // Convert.ToByte throws if the name has more than 255 characters or contains a character
          // above 255.
          MSd.WriteByte(Convert.ToByte(SN.Length));

          foreach (char Ch in SN)
          {
            MSd.WriteByte(Convert.ToByte(Ch));
          }
        }

        MSd.Write(Buffer_Raw, Offset, Buffer_Raw.Length - Offset);

        MSd.Position = 0;
      }

      return MSd;
    }

    /// <summary>
    /// Same rewrite as the stream overload, applied to a file unpacked by Decompress_Raw.
    /// </summary>
    public static MemoryStream PrepareStream(string Filename, out Dictionary<char, byte> VersHT)
    {
      MemoryStream MSd = new MemoryStream();

      byte[] Buffer_Raw = Decompress_Raw(Filename, out VersHT);

      if (Buffer_Raw != null && Buffer_Raw.Length > 22)                                        // kann noch korrigiert werden.
      {
        int Offset = 0;

        if (Encoding.Default.GetString(Buffer_Raw, 22 +  1, 14) == "UpdateLibrary,")           // Der neue XML-Serialisierer schreibt den Assemblynamen mit da rein.
        {
          Offset = Buffer_Raw[22] + 22 + 1;                                                    // Wieder +1 weil ganz unten für Read auch Länge-1

          MSd.Write(Buffer_Raw, 0, 22);

          string SN = Assembly.GetAssembly(typeof(DatabaseDef)).GetName().ToString();

          MSd.WriteByte(Convert.ToByte(SN.Length));

          foreach (char Ch in SN)
          {
            MSd.WriteByte(Convert.ToByte(Ch));
          }
        }

        MSd.Write(Buffer_Raw, Offset, Buffer_Raw.Length - Offset);

        MSd.Position = 0;
      }

      return MSd;
    }

    /// <summary>
    /// The length byte is written as 0 here and set later by WriteHeaderSize. The bytes that follow
    /// are the single char/byte pair that Decompress_Raw puts into VersHT.
    /// </summary>
    public static void WriteMagicHeader(ref MemoryStream MStream)
    {
      MStream.WriteByte(DatabaseDef.Magic1);
      MStream.WriteByte(DatabaseDef.Magic2);
      MStream.WriteByte(DatabaseDef.Header_Vers);

      MStream.WriteByte(0x00);                       // Länge - wird Später nachgeholt.
      MStream.WriteByte((byte)'y');                  // FenvitoZeichenSatz
      MStream.WriteByte(0x04);
    }

    /// <summary>
    /// Call this once all header pairs are written and before any data. It stores the current
    /// position minus the four fixed bytes at offset 3 and returns to that position. Right after
    /// WriteMagicHeader this stores 2.
    /// </summary>
    public static void WriteHeaderSize(ref MemoryStream MStream)
    {
      long CP = MStream.Position;

      MStream.Seek(3, SeekOrigin.Begin);              // Länge festlegen
      MStream.WriteByte(Convert.ToByte(CP - 4));
      MStream.Seek(CP, SeekOrigin.Begin);             // zurück springen
    }
  }
}
