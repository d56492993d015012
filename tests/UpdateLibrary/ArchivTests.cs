/*
 * Tests saving and loading the schema archive. The example program writes an archive and prints
 * the schema before and after reloading it. LoadStream is checked with a missing file and with
 * archives whose header gives version 0 for one tag, and TableDef_Surrogate with format 1.
 * Archives in the older layout are written in a child process by AlterAufbau, a surrogate that
 * leaves out named fields.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using UpdateLibrary;
using WindowsControlLibrary.Base;
using Xunit;

namespace Tests
{
	public class ArchivTests : IDisposable
	{
		private readonly Mandantendatenbank db = new Mandantendatenbank("test_archiv");

		public ArchivTests()
		{
			// Uses kunde, auftrag and the view from SchemaTests.Beispiel, without rows, routines
			// or v_alt.
			db.Sql(SchemaTests.Beispiel[0], SchemaTests.Beispiel[1], SchemaTests.Beispiel[3]);
		}

		public void Dispose()
		{
			db.Dispose();
		}

		/// <summary>
		/// Drops "--" lines and keeps everything before the first line that is only CREATE; lines
		/// are joined without separators, so only the table part of a printout is compared.
		/// </summary>
		private static string Tabellen(string Ausgabe)
		{
			return string.Concat(Ausgabe.Split('\n').Where(z => !z.StartsWith("--")).TakeWhile(z => z.Trim() != "CREATE"));
		}

		[Fact]
		public void Beispiel_SpeichertUndLaedtDasSchema()
		{
			string ordner = Path.Combine(Path.GetTempPath(), "archiv_" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(ordner);
			(int code, string ausgabe) = Prozess.Starten("Beispiel.exe", "test_archiv", ordner);

			Assert.True(code == 0, ausgabe);
			// The output is split at the marker printed after loading; exactly two parts mean the
			// marker appeared once with result 0.
			string[] teile = ausgabe.Split(new[] { "-- Archiv (LoadStream: 0)" }, StringSplitOptions.None);
			Assert.Equal(2, teile.Length);
			Assert.Contains("CREATE TABLE `auftrag`", teile[1]);
			Assert.Contains("VIEW `v_auftrag`", teile[1]);
			Assert.Equal(Tabellen(teile[0]), Tabellen(teile[1]));
			byte[] archiv = File.ReadAllBytes(Path.Combine(ordner, "Database", "Datenbank 4.0.00", "DBUpdate_4-0-00_test_archiv.bzx"));
			// The first 19 bytes are fixed; after the leading bytes come the letters D, T, F, K
			// and C, each with version 1, in the same pairs that AltesArchivLaden writes.
			Assert.Equal(new byte[] { 0xC5, 0xDE, 1, 12, (byte)'y', 4, (byte)'D', 1, (byte)'T', 1, (byte)'F', 1, (byte)'K', 1, (byte)'C', 1, (byte)'B', (byte)'Z', (byte)'h' },
				archiv.Take(19).ToArray());
		}

		[Fact]
		public void LoadStream_OhneArchiv_Liefert1()
		{
			// A version and name with no archive give 1 instead of an exception.
			Assert.Equal(1, new DatabaseDef().LoadStream(new Version(9, 9, 0, 0), "fehlt"));
		}

		[Theory]
		[InlineData("F")]
		[InlineData("T")]
		[InlineData("D")]
		public void LoadStream_LiestArchiveAlterVersionen(string Tag)
		{
			(int code, string ausgabe) = Prozess.Kind(typeof(ArchivTests), nameof(AltesArchivLaden), "test_archiv", Tag);
			// Each tag runs in its own child process, which gets the database name and the tag
			// letter.
			Assert.True(code == 0, ausgabe);
		}

		/// <summary>
		/// Im Kindprozess: schreibt das Schema als Archiv, dessen Kopf für Tag die Version 0 nennt (bei
		/// T ohne Collation, bei D nur mit den Tabellen), und vergleicht, was LoadStream liest.
		/// </summary>
		public static int AltesArchivLaden(string[] Argumente)
		{
			DatabaseDef schema = new DatabaseDef();
			// Builds the schema from the database named in the first argument.
			schema.Build(ProgressDialogNone.Instanz, Mandantendatenbank.Verbinden(Argumente[0]), "SHOW FULL TABLES");
			char tag = Argumente[1][0];
			SurrogateSelector selector = new SurrogateSelector();
			StreamingContext kontext = new StreamingContext(StreamingContextStates.All);
			// For T the Collation field is left out of every TableDef; for the other tags all
			// fields are written, though still through the surrogate.
			selector.AddSurrogate(typeof(TableDef), kontext, new AlterAufbau(tag == 'T' ? "Collation" : null));
			// For D the function, procedure and view lists are left out as well.
			if (tag == 'D')
				selector.AddSurrogate(typeof(DatabaseDef), kontext, new AlterAufbau("funcDef", "procDef", "viewDef"));

			MemoryStream kopf = new MemoryStream();
			Toolz.WriteMagicHeader(ref kopf);
			// After the magic header, each tag gets its letter and a version byte: 0 for the tag
			// under test, 1 for the rest; the header size is written after the pairs.
			foreach (char t in "DTFKC")
			{
				kopf.WriteByte((byte)t);
				kopf.WriteByte((byte)(t == tag ? 0 : 1));
			}
			Toolz.WriteHeaderSize(ref kopf);
			MemoryStream daten = new MemoryStream();
			new BinaryFormatter { SurrogateSelector = selector }.Serialize(daten, schema);
			Version version = new Version(4, 0, 0, 0);
			Toolz.Compress(daten, kopf.ToArray(), Toolz.GetUpdateFile(version, "alt", true));

			DatabaseDef geladen = new DatabaseDef();
			// The child returns 1 when LoadStream fails and 2 when the table scripts differ.
			if (geladen.LoadStream(version, "alt") != 0)
				return 1;
			string erwartet = string.Concat(schema.tblDef.Select(t => t.Create_Script()));
			// In a T archive the collation is absent, so the expected scripts drop it as well.
			if (tag == 'T')
				erwartet = erwartet.Replace(" COLLATE=utf8mb4_general_ci", "");
			string gelesen = string.Concat(geladen.tblDef.Select(t => t.Create_Script()));
			Console.WriteLine(gelesen);
			return erwartet == gelesen ? 0 : 2;
		}

		[Fact]
		public void TableDefSurrogate_LiestVersion1()
		{
			// A latin1 table, written with the plain formatter and read back through
			// TableDef_Surrogate(1).
			TableDef tabelle = new TableDef("CREATE TABLE `t` (\n  `a` int(11) NOT NULL\n) ENGINE=InnoDB DEFAULT CHARSET=latin1 COLLATE=latin1_german1_ci");
			SurrogateSelector selector = new SurrogateSelector();
			selector.AddSurrogate(typeof(TableDef), new StreamingContext(StreamingContextStates.All), new TableDef_Surrogate(1));
			MemoryStream daten = new MemoryStream();
			new BinaryFormatter().Serialize(daten, tabelle);
			daten.Position = 0;
			// The collation survives reading as version 1.
			Assert.Equal("latin1_german1_ci", ((TableDef)new BinaryFormatter { SurrogateSelector = selector }.Deserialize(daten)).Collation);
		}

		/// <summary>
		/// Schreibt ein Objekt ohne die genannten Felder, wie es eine ältere Version tat.
		/// </summary>
		private class AlterAufbau : ISerializationSurrogate
		{
			/// <summary>
			/// Names of fields to leave out; a single null argument makes this a one-element array
			/// holding null, which matches no field name.
			/// </summary>
			private readonly string[] ohne;

			public AlterAufbau(params string[] Ohne)
			{
				ohne = Ohne;
			}

			public void GetObjectData(object Obj, SerializationInfo Info, StreamingContext Context)
			{
				// Writes every instance field not marked NonSerialized under its own name,
				// skipping those in ohne.
				foreach (FieldInfo fi in Obj.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
				{
					if (!fi.IsNotSerialized && !ohne.Contains(fi.Name))
						Info.AddValue(fi.Name, fi.GetValue(Obj));
				}
			}

			public object SetObjectData(object Obj, SerializationInfo Info, StreamingContext Context, ISurrogateSelector Selector)
			{
				// Only writing is needed, because LoadStream reads the archive without this
				// surrogate.
				throw new NotSupportedException();
			}
		}
	}
}
