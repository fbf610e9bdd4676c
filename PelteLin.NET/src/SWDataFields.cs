/*
 * Holds the values of one row, one SWDataField per field definition in definition order, and
 * builds from them the SQL that storing a row needs. createAll must run first to create the
 * fields; readFromRecord then fills the database fields and snapshots them, so later sets show up
 * as changes. Key fields feed both ID and the WHERE condition of getPKString. The ID field is left
 * out of INSERT and UPDATE, and valueToIDField writes a new identity into it. Lookups by name
 * ignore case and give null when nothing matches.
 */
namespace PelteLin.NET {
    using System;
    using System.Collections.Generic;
    using System.Data.SqlClient;
    using System.Text;
    using log4net;

    /**
    * Werte einer Database-Zeile, unterstützt building von SQL-Statements
    *<p>
    * Description: one SWDataField per field of the table definition <br>
    */

    [Serializable]
    public class SWDataFields : List<SWDataField> {
        /// <summary>
        /// buildInsertStmt and buildUpdateStmt write their finished SQL to this logger at debug
        /// level.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);

        private SWDataFieldDefs fieldDefs;
        /// <summary>
        /// Back reference to the owning row; this class only stores and returns it.
        /// </summary>
        private PelteLinObject oObject = null;

        public SWDataFields(SWDataFieldDefs defs) {
            fieldDefs = defs;
        }

        public virtual PelteLinObject Object {
            get {
                return oObject;
            }
            set {
                oObject = value;
            }
        }

        /// <summary>
        /// the values of the key fields as text, joined by PelteLinConstants.SWDELIMETER
        /// </summary>
        public virtual string ID {
            get {
                // Key values are taken in field order, so the same key values under another
                // definition order produce a different ID.
                string sID = "";
                foreach (SWDataField field in this) {
                    if (field.Def.isKeyField()) {
                        sID = sID.AddIfNotEmpty(field.AsString, PelteLinConstants.SWDELIMETER);
                    }
                }
                return sID;
            }
        }

        public virtual void createAll() {
            // Clearing first means a second call rebuilds the fields instead of doubling them, and
            // it drops any values already held.
            Clear();
            foreach (SWDataFieldDef def in fieldDefs) {
                Add(new SWDataField(def));
            }
        }

        public virtual void readFromRecord(SqlDataReader ds) {
            foreach (SWDataField field in this) {
                if (field.Def.isDatabaseField()) {
                    // The reader column is looked up by field name, so a query that lacks a
                    // database field throws here; a DBNull becomes null in the field.
                    field.Value = ds[field.FieldnameFromDef];
                }
            }
            // Snapshotting right after loading makes freshly read values report no change.
            setOrgData();
        }

        public virtual bool hasChanges() {
            foreach (SWDataField field in this) {
                if (field.Changed) {
                    return true;
                }
            }
            return false;
        }

        public virtual SWDataField getItemByName(string sFName) {
            foreach (SWDataField field in this) {
                if (string.Equals(field.FieldnameFromDef, sFName, StringComparison.OrdinalIgnoreCase)) {
                    return field;
                }
            }
            return null;
        }

        public virtual void setStringField(string sFName, string sValue) {
            // There is no null check, so an unknown name throws NullReferenceException;
            // setDateField behaves the same way.
            getItemByName(sFName).Value = sValue;
        }

        public virtual void setDateField(string sFName, DateTime dtValue) {
            getItemByName(sFName).Value = dtValue;
        }

        public virtual void valueToIDField(int iID) {
            foreach (SWDataField field in this) {
                if (field.Def.isIDField()) {
                    // The int passes through toFieldType, so an INTEGER ID field ends up holding
                    // it as a long.
                    field.Value = iID;
                }
            }
        }

        public virtual string fieldValString(string sFName, string sDef) {
            SWDataField field = getItemByName(sFName);
            // The default covers both cases, a name with no field and a field with no value; the
            // other fieldVal getters follow the same rule.
            return field == null || field.Value == null ? sDef : field.AsString;
        }

        public virtual DateTime fieldValDate(string sFName, DateTime def) {
            SWDataField field = getItemByName(sFName);
            return field == null || field.Value == null ? def : field.AsDate;
        }

        public virtual double fieldValDouble(string sFName, double dDef) {
            SWDataField field = getItemByName(sFName);
            return field == null || field.Value == null ? dDef : field.AsDouble;
        }

        public virtual bool fieldValBoolean(string sFName, bool bDef) {
            SWDataField field = getItemByName(sFName);
            // The boolean is read back through AsString, so true reaches SWUtil.isStrYes as "1".
            return field == null || field.Value == null ? bDef : SWUtil.isStrYes(field.AsString);
        }

        public virtual int fieldValInteger(string sFName, int iDef) {
            SWDataField field = getItemByName(sFName);
            return field == null || field.Value == null ? iDef : field.AsInteger;
        }

        public virtual void setOrgData() {
            foreach (SWDataField field in this) {
                field.setOrgData();
            }
        }

        public virtual void resetData() {
            foreach (SWDataField field in this) {
                field.resetData();
            }
        }

        public virtual string getValuesToLog(bool showOrg) {
            StringBuilder sb = new StringBuilder();
            foreach (SWDataField field in this) {
                sb.Append(" " + field.FieldnameFromDef + " = " + field.AsString);
                // A field is only marked when asked, and Changed compares it against the last
                // snapshot.
                if (showOrg && field.Changed) {
                    sb.Append(" (changed)");
                }
                sb.Append("\n");
            }
            return sb.ToString();
        }

        /**
         * baut den INSERT-Statement der Datenbankfelder
         * @return 0 for a plain INSERT, 1 when the autoincrement key is left out and the identity is
         * selected, -1 when there is no field to insert
         */
        public virtual int buildInsertStmt(SJDBProperty dbp, string sTable, ref string sSQL) {
            StringBuilder sbFields = new StringBuilder();
            StringBuilder sbValues = new StringBuilder();
            int iResult = 0;
            // An ID field is skipped even when it holds a value, and its presence sets the result
            // to 1 so that the identity phrase gets appended.
            foreach (SWDataField field in this) {
                if (field.Def.isIDField()) {
                    iResult = 1;
                } else if (field.Def.isDatabaseField()) {
                    sbFields.Append((sbFields.Length > 0 ? ", " : "") + field.FieldnameFromDef);
                    sbValues.Append((sbValues.Length > 0 ? ", " : "") + field.getSQLValue(dbp));
                }
            }
            // When the row has no database field apart from the ID, the method returns -1 and
            // leaves sSQL as it was.
            if (sbFields.Length == 0) {
                return -1;
            }
            // Fields and values are appended in the same loop, so column i always pairs with value
            // i.
            sSQL = "INSERT INTO " + sTable + " (" + sbFields + ") VALUES (" + sbValues + ")";
            if (iResult == 1) {
                sSQL += dbp.addInsertStmtIDphrase();
            }
            log.Debug("buildInsertStmt: " + sSQL);
            return iResult;
        }

        /**
         * baut den UPDATE-Statement der geaenderten Felder, "" wenn nichts geaendert ist
         */
        public virtual string buildUpdateStmt(SJDBProperty dbp, string sTable) {
            StringBuilder sbSet = new StringBuilder();
            foreach (SWDataField field in this) {
                // Changes are measured against the last snapshot, so a field set back to its
                // loaded value is left out, and an unchanged row builds no statement.
                if (field.Changed && field.Def.isDatabaseField() && !field.Def.isIDField()) {
                    sbSet.Append((sbSet.Length > 0 ? ", " : "") + field.FieldnameFromDef + " = " + field.getSQLValue(dbp));
                }
            }
            if (sbSet.Length == 0) {
                return "";
            }
            string sSQL = "UPDATE " + sTable + " SET " + sbSet + " WHERE " + getPKString(dbp);
            log.Debug("buildUpdateStmt: " + sSQL);
            return sSQL;
        }

        /**
         * Bedingung auf die Schluesselfelder, e.g. "id = 4 AND pos = 2"
         */
        public virtual string getPKString(SJDBProperty dbp) {
            StringBuilder sb = new StringBuilder();
            foreach (SWDataField field in this) {
                if (field.Def.isKeyField()) {
                    // Every key field, the ID field included, is ANDed into the condition in field
                    // order, each value rendered by getSQLValue.
                    sb.Append((sb.Length > 0 ? " AND " : "") + field.FieldnameFromDef + " = " + field.getSQLValue(dbp));
                }
            }
            return sb.ToString();
        }
    }
}
