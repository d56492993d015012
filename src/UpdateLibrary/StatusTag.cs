/*
 * Declares the shared vocabulary for comparing an old and a new database schema. The enums cover
 * column types, storage engines, referential actions, key kinds and per-object comparison states.
 * The small structs each hold an old (A) and a new (N) definition of the same table, field, key,
 * constraint, index, view, sequence, function or procedure, together with a StatusTag. Table_Pair
 * also carries the pair arrays for its fields, keys and constraints and a PairStatus bit set.
 */
using System;
using Daten;
using DatabaseLibrary;

namespace UpdateLibrary
{
    /// <summary>
    /// ConType and Row_Format are not used in these files.
    /// </summary>
    public enum ConType { Check, Foreign, Primary, Unique};

    public enum Datatype { TinyInt, SmallInt, MediumInt, Int, BigInt,
                    Float, Double, Decimal, 
                    Date, Time, DateTime, TimeStamp, Year,
                    Char, VarChar, 
                    TinyText, Text, MediumText, LongText,
                    TinyBlob, Blob, MediumBlob,LongBlob
                };

    /// <summary>
    /// TableDef.Build maps the ENGINE= or TYPE= value of a CREATE TABLE statement onto this enum
    /// case-insensitively. Any name not listed here makes it throw.
    /// </summary>
    public enum Engine { InnoDB, MyISAM, BDB, HEAP, ISAM, MERGE, MRG_MyISAM, ARCHIVE};

    public enum Integrity { NoAction, Restrict, Cascade, SetNull, SetDefault };

    public enum KeyType { Unknown, Primary, Alternate, Foreign, Reference, Unique, Fulltext, Index }

    public enum Row_Format { Default, Compressed, Dynamic, Fixed };

    /// <summary>
    /// Comparison state set on each definition and pair. TableDef.Reset and ViewDef.Reset put it
    /// back to None.
    /// </summary>
    public enum StatusTag 
        {
        None,
        Checked,    //bereits überprüft
        Equal,      //alt == neu
        Not_Equal,  //alt <> neu
        Add,        
        Drop,
        Modify,
        Ren_Mdfy,   //Rename + Modify (privat)
        Rename,     
        Updated,
        Ignore
        };

    /// <summary>
    /// Bit set: Fields 1, Keys 2, Indices 4, Constr 8, Table 16. KeyIdx is 2|4 = 6, and Full is
    /// 1+2+4+8+16 = 31, which is every bit.
    /// </summary>
    [Flags]
    public enum PairStatus { None=0, Fields=1, Keys=2, Indices=4, Constr=8,
                     KeyIdx=Keys|Indices, Table=16, Full=31 };

    //speichern wir in dieser Structure Paare von TableDef's (Alt/Neu)
    public struct Table_Pair
        {
        public TableDef   N; //neu
        public TableDef   A; //alt
        public Field_Pair [] FP;
        public Key_Pair   [] KP;
        public Constraint_Pair[] CP;
        public StatusTag    Tag;
        public  PairStatus  PStat;
        }

    public struct Field_Pair
        {
        public FieldDef   N;
        public FieldDef   A;
        public StatusTag  Tag;
        }               

    public struct Key_Pair
        {
        public KeyDef     N;
        public KeyDef     A;
        public  StatusTag    Tag;
        }

    public struct Constraint_Pair
        {
        public ConstraintDef     N;
        public ConstraintDef     A;
        public  StatusTag    Tag;
        }

    public struct Index_Pair
        {
        public IndexDef     N;
        public IndexDef     A;
        public  StatusTag    Tag;
        }

    public struct View_Pair
        {
        public ViewDef     N;
        public ViewDef     A;
        public StatusTag   Tag;
        }

    public struct Sequence_Pair
        {
        public SequenceDef N;
        public SequenceDef A;
        public StatusTag   Tag;
        }

    public struct Function_Pair
        {
        public FunctionDef N;
        public FunctionDef A;
        public StatusTag   Tag;
        }

    public struct Procedure_Pair
        {
        public ProcedureDef N;
        public ProcedureDef A;
        public StatusTag    Tag;
        }
} //namespace UpdateLibrary
