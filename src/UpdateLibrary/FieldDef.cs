using System;
using System.Reflection;
using System.Runtime.Serialization;

namespace UpdateLibrary
{
    /// <summary>
    /// Spaltendefinition aus einer Zeile von SHOW CREATE TABLE: der Name und der Rest der Zeile
    /// als Definition.
    /// </summary>
    [Serializable]
    public class FieldDef
    {
        [NonSerialized]
        public StatusTag Tag;
        [NonSerialized]
        public char stat = 'u';
        [NonSerialized]
        public string Old_Name = "";

        private string name = "";
        private string definition = "";
        private bool auto_inc;

        public FieldDef(string[] Words)
            {
            name = Toolz.Cleaner(Words[0]);
            definition = string.Join(" ", Words, 1, Words.Length - 1);
            auto_inc = Array.Exists(Words, w => w.ToUpper() == "AUTO_INCREMENT");
            }

        public string Name
            {
            get
                {
                return name;
                }
            }

        public bool Auto_Inc
            {
            get
                {
                return auto_inc;
                }
            }

        public string Create_Script()
            {
            return "  `" + name + "` " + definition + ",\r\n";
            }
    } // class FieldDef

    /// <summary>
    /// Liest FieldDef aus Archiven einer anderen FieldDef-Version: jeder gespeicherte Wert geht in das
    /// Feld gleichen Namens, fehlende Felder bleiben leer.
    /// </summary>
    public class FieldDef_Surrogate : ISerializationSurrogate
    {
        /// <summary>
        /// Bleibt leer, der Surrogat dient nur dem Lesen.
        /// </summary>
        public void GetObjectData(Object Obj, SerializationInfo Info, StreamingContext Context)
            {
            }

        public Object SetObjectData(Object Obj, SerializationInfo Info, StreamingContext Context, ISurrogateSelector Selector)
            {
            foreach (SerializationEntry se in Info)
                {
                FieldInfo fi = typeof(FieldDef).GetField(se.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (fi == null)
                    throw (new SerializationException("FieldDef: der Member '" + se.Name + "' ist nicht vorhanden."));
                fi.SetValue(Obj, se.Value);
                }
            return null;
            }
    } // class FieldDef_Surrogate

    [Serializable]
    public class IndexDef
    {
        [NonSerialized]
        public StatusTag Tag;
    }

    [Serializable]
    public class SequenceDef
    {
    }
}
