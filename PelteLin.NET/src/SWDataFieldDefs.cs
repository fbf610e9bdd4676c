/*
 * Describes a table as its name plus an ordered list of field definitions, each holding a name, a
 * datatype code and a set of fieldtype bits. The fieldtype bits decide how rows built on these
 * definitions are read, keyed and written. The order of the addField calls fixes the column order
 * of the generated statements.
 */
namespace PelteLin.NET {
    using System;
    using System.Collections.Generic;

    /**
    * Definition einer Database-Tabelle: Tabellenname und Felder
    *<p>
    * Description: the fields of one table with their datatypes (PelteLinConstants BIGINT ... TIMESTAMP)
    * and fieldtypes (PelteLinConstants FT_DATABASE, FT_DBKEY, FT_DBKEYID) <br>
    */

    [Serializable]
    public class SWDataFieldDefs : List<SWDataFieldDef> {
        private string sTablename;

        public SWDataFieldDefs(string tablename) {
            sTablename = tablename;
        }

        public virtual string Tablename {
            get {
                return sTablename;
            }
        }

        /// <summary>
        /// Duplicate names are not checked; a later lookup by name finds the first one added.
        /// </summary>
        public virtual SWDataFieldDef addField(string fieldname, int datatype, int fieldtype) {
            SWDataFieldDef def = new SWDataFieldDef(fieldname, datatype, fieldtype);
            Add(def);
            return def;
        }
    }

    [Serializable]
    public class SWDataFieldDef {
        private string sFieldname;
        private int iDatatype;
        private int iFieldtype;

        public SWDataFieldDef(string fieldname, int datatype, int fieldtype) {
            sFieldname = fieldname;
            iDatatype = datatype;
            iFieldtype = fieldtype;
        }

        public virtual string Fieldname {
            get {
                return sFieldname;
            }
        }

        public virtual int Datatype {
            get {
                return iDatatype;
            }
        }

        public virtual int Fieldtype {
            get {
                return iFieldtype;
            }
        }

        public virtual bool isDatabaseField() {
            // Fieldtype is a bit mask, so a field declared FT_DATABASE | FT_DBKEYID passes this
            // test and isIDField.
            return (iFieldtype & PelteLinConstants.FT_DATABASE) != 0;
        }

        public virtual bool isKeyField() {
            // Either key bit makes a key field, so every ID field is also a key field.
            return (iFieldtype & (PelteLinConstants.FT_DBKEY | PelteLinConstants.FT_DBKEYID)) != 0;
        }

        public virtual bool isIDField() {
            return (iFieldtype & PelteLinConstants.FT_DBKEYID) != 0;
        }
    }
}
