/*
 * Checks the Support class and DatabaseDef against client databases. Support is tested for which
 * update step is active at which version and, with a connection set, for its step-4 action on the
 * bereiche table. DatabaseDef.Prepper is tested for the rows it leaves in urlaubsarten.
 */
using System;
using System.Threading.Tasks;
using UpdateLibrary;
using Xunit;

namespace Tests
{
	public class SupportTests
	{
		[Fact]
		public void Support_BindetStufe4NurAbVersion2000000()
		{
			Support support = new Support(2000000);
			Assert.True(support.Aktiv(4));
			Assert.Equal("DLL_4 Update 'Bereiche' für Postbuch", support.GetDescription(4));
			Assert.True(support.DoAction(5));
			Assert.True(support.DoAction(7));
			// Version 2010000 makes step 4 inactive, so it is bound to a version range, not just
			// to a minimum.
			Assert.False(new Support(2010000).Aktiv(4));
		}

		[Fact]
		public void DoAction4_LegtBereicheNurUnterLeererWurzelAn()
		{
			using (Mandantendatenbank db = new Mandantendatenbank("test_support"))
			{
				db.Sql("INSERT INTO bereiche (BereicheID, aBez, lft, rgt) VALUES (0, 'Wurzel', 1, 2)");
				Support support = new Support(2000000) { Datenbankverbindung = db.Db };

				Assert.True(support.DoAction(4));
				// The second call must still succeed and must not add a second child row.
				Assert.True(support.DoAction(4));
				// The root widens from 1..2 to 1..4 to enclose the single child 'Unternehmen' at
				// 2..3.
				Assert.Equal(new[] { "0:1:4", "1:2:3:Unternehmen" }, db.Spalte("SELECT CONCAT_WS(':', BereicheID, lft, rgt, IF(BereicheID > 0, aBez, NULL)) FROM bereiche ORDER BY BereicheID"));
			}
		}

		[Fact]
		public async Task Prepper_LegtJahresurlaubAnUndErgaenztSonderurlaub()
		{
			using (Mandantendatenbank db = new Mandantendatenbank("mand1"))
			{
				db.Sql("INSERT INTO urlaubsarten (UArtID, aArt) VALUES (4, ''), (5, 'Sonderurlaub')");
				DatabaseDef.strukky[] eintraege = DatabaseDef.Django();

				Assert.Equal(new[] { "aArt", "aArt" }, new[] { eintraege[0].fieldname, eintraege[1].fieldname });
				// Runs on a pool thread so a blocking Prepper call shows up as a timeout, not a
				// hung test.
				Task prepper = Task.Run(() =>
				{
					DatabaseDef.Prepper(eintraege[0], eintraege[1]);
					DatabaseDef.Prepper(eintraege[1], eintraege[0]);
				});
				Assert.Same(prepper, await Task.WhenAny(prepper, Task.Delay(TimeSpan.FromSeconds(30))));
				await prepper;
				// Row 4 stays empty, row 5 takes the second entry's value, and a new row 6 holds
				// the first entry's value.
				Assert.Equal(new[] { "4:", "5:" + eintraege[1].value, "6:" + eintraege[0].value }, db.Spalte("SELECT CONCAT(UArtID, ':', aArt) FROM urlaubsarten ORDER BY UArtID"));
			}
		}
	}
}
