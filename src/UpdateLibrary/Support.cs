/*
 * Holds up to seven optional update stages (0 to 6) for one program version and runs them on
 * request. The constructor scans this class's private instance methods by reflection. Each one
 * whose name ends in the version's six-digit suffix goes into the slot given by the digit eight
 * characters from the end. Callers then use Aktiv and GetDescription to see which slots are filled
 * and DoAction to run one. Datenbankverbindung must be set before a stage that queries the
 * database runs.
 */
using System;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Diagnostics;
using DatabaseLibrary;
using Daten;
using System.Reflection;

namespace UpdateLibrary
{
    public class Support
    {
        private long version;
        /// <summary>
        /// Connection used by the stage methods. Stufe_4_020000 reads it, so assign it before
        /// DoAction(4).
        /// </summary>
        public DbConnection Datenbankverbindung;
        private MethodInfo[] miArray;
        
        public Support(long Version)
        {
            version = Version;
            // Holds seven slots, stages 0 to 6.
            miArray = new MethodInfo[7];
            
            // Only private instance methods declared in Support are candidates; public and
            // inherited methods never land in a slot.
            MethodInfo[] methods=typeof(Support).GetMethods(BindingFlags.DeclaredOnly|BindingFlags.Instance|BindingFlags.NonPublic);
            // Drops the last two digits and pads to six places. For example, version 2000000 gives
            // 20000 and the suffix "020000", and version 2010000 gives "020100".
            string suffix=(version/100).ToString("D6");
            foreach (MethodInfo mi in methods)
                {
                string s = mi.Name;
                if (s.EndsWith(suffix))
                    {
                    // For a name such as "Stufe_4_020000" (14 characters), index 6 is '4', and its
                    // char code minus 48, the code of '0', gives stage 4. Any other character at
                    // that spot falls outside 0..6 and is ignored.
                    int i = Convert.ToInt32(s[s.Length - 8]) - 48;
                    if (i >= 0 && i <= 6)
                        {
                        miArray[i] = mi;
                        }
                    }

                // Independently of the suffix match, the "_4_020000" method also fills stage 4 for
                // every version whose suffix does not start with "0201". So "015000" gets it,
                // while "020100" and "020199" do not.
                if (s.EndsWith("_4_020000") && !suffix.StartsWith("0201"))
                    miArray[4] = mi;
                }
            } //Support()

        /// <summary>
        /// Reports whether a method sits in slot Stufe. Stufe must lie in 0..6, as there is no
        /// range check here.
        /// </summary>
        public bool Aktiv(int Stufe)
            {
            return miArray[Stufe] != null;
            } //Aktiv()

        /// <summary>
        /// Runs the stage's method and returns whether the update may go on.
        /// </summary>
        public bool DoAction(int Stufe)
            {
            // A stage number outside 0..6 or an empty slot counts as nothing to do and reports
            // success.
            if (Stufe < 0 || Stufe > 6 || miArray[Stufe] == null)
                return true;

            try
                {
                return (bool)miArray[Stufe].Invoke(this, null);
                }
            catch (Exception exc)
                {
                // Any exception from the stage is shown to the user; choosing OK continues (true)
                // and Cancel stops (false).
                DialogResult dr = VerweisManager.SendMessage_OBSOLETE(exc.Message, "Exception Stage " + Stufe.ToString(),
                                                                      MessageBoxButtons.OKCancel, MessageBoxIcon.Error);

                return dr == DialogResult.OK;
                }
            } //DoAction()

        /// <summary>
        /// Returns the display text for a filled slot, or null for an empty slot or any number
        /// outside 0..6.
        /// </summary>
        public string GetDescription(int Stufe)
            {
            switch (Stufe)
                {
                case 0:
                    if (miArray[0] != null)
                        return "DLL_0";
                    break;
                case 1:
                    if (miArray[1] != null)
                        return "DLL_1";
                    break;
                case 2:
                    if (miArray[2] != null)
                        return "DLL_2";
                    break;
                case 3:
                    if (miArray[3] != null)
                        return "DLL_3";
                    break;
                case 4:
                    if (miArray[4] != null)
                        return "DLL_4 Update 'Bereiche' für Postbuch";
                    break;
                case 5:
                    if (miArray[5] != null)
                        return "DLL_5";
                    break;
                case 6:
                    if (miArray[6] != null)
                        return "DLL_6";
                    break;
                }

            return null;
            } //GetDescription

        private bool Stufe_0(bool BCheck)
            {
            VerweisManager.SendMessage("Stufe 0");
            return true;
            }

        private bool Stufe_1(bool BCheck)
            {
            VerweisManager.SendMessage("Stufe 1");
            return true;
            }

        private bool Stufe_2(bool BCheck)
            {
            VerweisManager.SendMessage("Stufe 2");
            return true;
            }

        private bool Stufe_3(bool BCheck)
            {
            VerweisManager.SendMessage("Stufe 3");
            return true;
            }

        private bool Stufe_4(bool BCheck)
            {
            VerweisManager.SendMessage("Stufe 4");
            return true;
            }

        private bool Stufe_5(bool BCheck)
            {
            VerweisManager.SendMessage("Stufe 5");
            return true;
            }

        private bool Stufe_6(bool BCheck)
            {
            VerweisManager.SendMessage("Stufe 6");
            return true;
            }

        /// <summary>
        /// Acts only when MAX(BereicheID) comes back as "0", meaning the largest id in bereiche is
        /// 0. It then sets row 0 to lft 1, rgt 4 and adds row 1 with lft 2, rgt 3 and root 0, so
        /// the new row's range lies inside row 0's.
        /// </summary>
        private bool Stufe_4_020000()
            {
            DbConnection DBC=Datenbankverbindung;

            try
                {
                DBC.EnableExceptions();

                if (DBC.gettext("SELECT MAX(BereicheID) FROM bereiche")=="0")
                    {
                    DBC.BeginTransaction_OBSOLETE();
                    DBC.EnableExceptions();
                    DBC.nonquery("UPDATE bereiche SET lft=1, rgt=4 WHERE BereicheID=0");
                    DBC.EnableExceptions();
                    DBC.nonquery("INSERT INTO Bereiche(BereicheID, aBez, typID, lft, rgt, root) VALUES (1, 'Unternehmen', 1, 2, 3, 0)");
                    DBC.Commit_OBSOLETE();
                    }
                }
            catch (Exception exc)
                {
                // On any failure the message is traced and the transaction rolled back. The method
                // still returns true, so DoAction reports success.
                Trace.WriteLine(exc.Message, "Stufe_4_020000");

                DBC.Rollback_OBSOLETE();
                }

            return true;
            }
        } //class Support
}
