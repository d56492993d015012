/*
 * Fills a TableDef during binary deserialization from stored data of format version 0 or 1.
 * SetObjectData checks the member count for the version, then writes each stored entry straight
 * into the TableDef field of the same name, found by reflection. Name lookups are cached across
 * calls on the same surrogate. The [NonSerialized] state is left for TableDef.PostDeserialize to
 * rebuild.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Reflection;

namespace UpdateLibrary
    {
    public class TableDef_Surrogate : ISerializationSurrogate
        {
        /// <summary>
        /// Every instance field of TableDef, public or not, read once on first use.
        /// </summary>
        FieldInfo[] mia;
        /// <summary>
        /// Maps a stored member name to its field; filled lazily as names are met.
        /// </summary>
        Dictionary<string, FieldInfo> ht;
        TableDef td;

        internal byte Version;

        public TableDef_Surrogate(byte Version)
            {
            this.Version=Version;
            }

        public void GetObjectData(Object Obj, SerializationInfo Info, StreamingContext Context)
            {
            } //GetObjectData()

        public Object SetObjectData(Object Obj, SerializationInfo Info, StreamingContext Context, ISurrogateSelector Selector)
            {
            td=Obj as TableDef;
            if (mia == null)
                mia=typeof(TableDef).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (ht == null)
              ht = new Dictionary<string, FieldInfo>(mia.Length);

            //oben die Daten für den Serializer; unten die Daten des zu serialisierenden Objektes.
            switch (Version)
                {
                // Versions other than 0 and 1 skip the member-count check entirely.
                case 0:
                    if (Info.MemberCount != 7)
                        throw (new SerializationException("TableDef V0: 7 Member erwartet und "+Info.MemberCount+" Member übergeben."));
                    break;
                case 1:
                    // Version 1 data adds the collation, so it has eight members.
                    if (Info.MemberCount != 8)
                        throw (new SerializationException("TableDef V1: 8 Member erwartet und " + Info.MemberCount + " Member übergeben."));
                    break;
                }

            FieldInfo fi;
            foreach (SerializationEntry se in Info)
                {
                // Tries the cached field first. On a miss it scans mia by exact, case-sensitive
                // name and caches the hit; a name with no matching field aborts deserialization.
                if (!ht.TryGetValue(se.Name, out fi))
                    {
                    fi=null;
                    for (int i=0; i<mia.Length; i++)
                        {
                        if (String.CompareOrdinal(se.Name, mia[i].Name)==0)
                            {
                            ht.Add(se.Name, mia[i]);
                            fi=mia[i];
                            break;
                            }
                        }
                    if (fi == null)
                        throw (new SerializationException("TableDef V0: der Member '"+se.Name+"' ist nicht vorhanden."));
                    }
                // Sets the field by reflection, which also works for the readonly Name field.
                fi.SetValue(td, se.Value);
                }
            if (Version == 0)
                {
                // Field initializers do not run for objects built by the formatter, so without
                // this line Collation would be null for version 0 data and Gen_Script would emit
                // an empty COLLATE= option.
                td.Collation="";
                }

            return null;
            } //SetObjectData()
        } //class TableDef_Surrogate
    }
