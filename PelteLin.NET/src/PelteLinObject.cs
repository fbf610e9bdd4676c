/*
 * Holds one row of a database table, with its column values kept in an SWDataFields built from the
 * owning collection's field definitions. initObject must run first: it binds the collection,
 * assigns the index and creates the fields. readFromRecord loads a row from a SqlDataReader and
 * marks the object unchanged. storeInRecord picks INSERT, UPDATE or DELETE from the object's state
 * and change flags, bumps the collection's counters and snapshots the field data after success.
 * deleteMe prepares an object for deletion, CompareTo orders objects by the collection's sort
 * field, and toJSON/fromJSON turn field values into and out of a flat JSON object of strings.
 */
namespace PelteLin.NET {
    using System;
    using System.Collections.Generic;
    using System.Data.SqlClient;
    using System.Globalization;
    using System.Web;
    using System.Web.Script.Serialization;
    using log4net;

    /**
    * Objekt einer Database-Tabele, unterstützt building von SQL-Statements
    *<p>
    * Description: Baseclass for database-objects <br>
    */

    [Serializable]
    public class PelteLinObject : IComparable {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Object states: a new object starts at OS_NEW and becomes OS_NOTCHANGED after a
        /// successful read or insert; deleteMe sets OS_DELETE for rows that still exist in the
        /// database and OS_DELETED where nothing is left to do.
        /// </summary>
        private const int OS_NOTCHANGED = 0;
        private const int OS_NEW = 1;
        private const int OS_DELETE = 2;
        private const int OS_DELETED = 4;

        /// <summary>
        /// Result codes written to fInfo after each read or store; successes are positive, failures
        /// negative.
        /// </summary>
        private const int OI_READ = 108;
        private const int OI_INSERTED = 109;
        private const int OI_UPDATED = 110;
        private const int OI_DELETED = 111;
        private const int OI_DELERR = -102;
        private const int OI_UPDERR = -103;
        private const int OI_INSERR = -104;
        private const int OI_READERR = -105;

        /// <summary>
        /// Type codes matched against SWDataField.DatatypeFromDef in CompareTo to choose how two
        /// values are compared; any code not listed makes CompareTo throw.
        /// </summary>
        private const int DB_SMALLINT = 2;
        private const int DB_INT = 3;
        private const int DB_SINGLE = 4;
        private const int DB_DOUBLE = 5;
        private const int DB_BOOL = 11;
        private const int DB_TINYINT = 16;
        private const int DB_BIGINT = 20;
        private const int DB_CHAR = 129;
        private const int DB_NUMERIC = 131;
        private const int DB_DATE = 133;
        private const int DB_TIME = 134;
        private const int DB_TIMESTAMP = 135;
        private const int DB_VARCHAR = 200;
        private const int DB_LONGVARCHAR = 201;

        /// <summary>
        /// The owning collection supplies the field definitions, table name, sort settings and the
        /// insert/update/delete counters.
        /// </summary>
        private PelteLinObjects collection = null;
        /// <summary>
        /// Stays null until initObject runs, so field access before that fails.
        /// </summary>
        private SWDataFields fFields;
        /// <summary>
        /// -1 marks an object not yet bound by initObject.
        /// </summary>
        private int fIndex = -1;
        private int fState;
        /// <summary>
        /// Manual change flag set through setChanged; either this flag or fFields.hasChanges()
        /// makes an unchanged object eligible for an UPDATE.
        /// </summary>
        private bool fChanged = false;
        private bool fValid = true;
        private int fInfo;
        private bool fSelected = false;
        /// <summary>
        /// Message of the last failed read or store; every successful operation clears it to "".
        /// </summary>
        private string sLastInfo = "";

        /// <summary>
        /// Called from the constructor, so every object starts as OS_NEW with no info.
        /// </summary>
        private void InitBlock() {
            fState = OS_NEW;
            fInfo = PelteLinConstants.INFO_NOINFO;
        }

        public virtual PelteLinObjects Collection {
            get {
                return collection;
            }
            set {
                collection = value;
            }
        }

        public virtual string IDString {
            get {
                // Reads through fFields, so it throws a NullReferenceException before initObject.
                return fFields.ID;
            }
        }

        public virtual SWDataFields Fields {
            get {
                return fFields;
            }
        }

        public virtual int State {
            get {
                return fState;
            }
            set {
                fState = value;
            }
        }

        public virtual int Index {
            get {
                return fIndex;
            }
            set {
                fIndex = value;
            }
        }

        public virtual bool Selected {
            get {
                return fSelected;
            }
            set {
                fSelected = value;
            }
        }

        public virtual string LastInfo {
            get {
                return sLastInfo;
            }
        }


        public PelteLinObject() {
            InitBlock();
        }
        /**
        * an globales Collectionobjekt anbinden.<br>
        * Es wird ein DataField-Objekt für die aktuelle Collection erzeugt!   
        * @param coll
        */

        public virtual void initObject(PelteLinObjects coll) {
            // Appends after the collection's highest index, e.g. MaxIdx 4 gives this object index
            // 5.
            initObject(coll, coll.MaxIdx + 1);
        }

        public virtual void initObject(PelteLinObjects coll, int theIndex) {
            collection = coll;
            fIndex = theIndex;
            // Builds a fresh field set from the collection's definitions, so calling initObject
            // again discards all current values.
            fFields = new SWDataFields(collection.FieldDefs);
            fFields.createAll();
            // Back-reference from the field set to its owning object.
            fFields.Object = this;
        }

        /**
         * liest Werte aus dem RecordSet in das aktuelle Objekt<br>
         * @param dbp DataBase-Properties
         * @param ds verwendeter ResultSet
         * @return true if success
         */

        public virtual bool readFromRecord(SJDBProperty dbp, SqlDataReader ds) {
            bool bResult = true;

            // A deleted object is skipped and the method still returns true without reading
            // anything.
            if (fState != OS_DELETED) {
                try {
                    // If this throws, state and change flags keep their old values; only fInfo and
                    // sLastInfo record the failure.
                    fFields.readFromRecord(ds);
                    fState = OS_NOTCHANGED;
                    fChanged = false;
                    fValid = true;
                    fInfo = OI_READ;
                    sLastInfo = "";
                } catch (Exception ex) {
                    log.Error("Error in PelteLinObject.readFromRecord(table " + collection.FieldDefs.Tablename + ").", ex);
                    sLastInfo = ex.Message;
                    bResult = false;
                    fInfo = OI_READERR;
                }
            } else {
                if (log.IsDebugEnabled) {
                    log.Debug("object is deleted: no read.");
                }
            }
            return bResult;
        }
        ///<summary>
        /// Speichert die Werte des Objektes in der Datenbank, der SQL-Statement wird dabei 
        /// je nach dem State (NEW, CHANGED, DELETE) übergeben
        ///</summary> 
        // @return true if success
        public virtual bool storeInRecord(SJDBProperty dbp) {
            bool bResult = true;
            bool hReady = true;
            SJQuery sqcUpdate = null;
            if (!fValid) {
                hReady = false;
            }
            // Only three cases produce SQL: a new object, one marked for deletion, or an unchanged
            // one whose manual flag or fields report changes; every other case, including
            // OS_DELETED, runs no SQL and returns true.
            if (fState == OS_NEW || fState == OS_DELETE || (fState == OS_NOTCHANGED && (fChanged || fFields.hasChanges()))) {
                hReady = true;
                // The query is taken only here, so sqcUpdate stays null when nothing needs storing
                // and is released at the end otherwise.
                sqcUpdate = dbp.SJQuery;
            } else {
                hReady = false;
            }
            if (hReady) {
                if (fState == OS_NEW) {
                    // CreatedBy is filled with the current user only if the column exists and the
                    // caller has not set it; Created is always overwritten with the current time.
                    if (getFieldByName("CreatedBy") != null && !getFieldByName("CreatedBy").Changed) {
                        fFields.setStringField("CreatedBy", dbp.CurrentUser);
                    }
                    if (getFieldByName("Created") != null) {
                        fFields.setDateField("Created", DateTime.Now);
                    }
                    try {
                        string sIdentInsert = "";
                        // buildInsertStmt hands back the statement through the ref parameter; its
                        // result 0 means a plain insert, 1 means the statement returns the
                        // generated identity, and anything else means there were no fields to
                        // insert.
                        int iResult = fFields.buildInsertStmt(dbp, collection.FieldDefs.Tablename, ref sIdentInsert);
                        sqcUpdate.SQL = sIdentInsert;
                        if (iResult == 0) {
                            sqcUpdate.execSQL();
                        } else if (iResult == 1) {
                            sqcUpdate.open();
                            // Read moves to the first row; IsDBNull and the indexer below need
                            // that.
                            sqcUpdate.ResultSet.Read();
                            if (!sqcUpdate.ResultSet.HasRows) {
                                log.Warn("no rows for identity!");
                            }
                            if (sqcUpdate.ResultSet.IsDBNull(0)) {
                                log.Warn("identity value is null!");
                            }
                            if (!sqcUpdate.ResultSet.IsDBNull(0)) {
                                // The generated key is read from the column "id" and written into
                                // the ID field, so IDString and the primary-key clause use it
                                // afterwards.
                                int iID = Convert.ToInt32(sqcUpdate.ResultSet["id"]);
                                fFields.valueToIDField(iID);
                            } else {
                                log.Warn("identity value is null!");
                            }
                        } else {
                            log.Warn("no fields for INSERT-Operation!");
                        }
                        fState = OS_NOTCHANGED;
                        fChanged = false;
                        fValid = true;
                        fInfo = OI_INSERTED;
                        sLastInfo = "";
                        // Collection counters track how many rows each kind of store has written.
                        collection.addIns();
                    } catch (Exception ept) {
                        sLastInfo = ept.Message;
                        log.Error("Error in PelteLinObject.storeInRecord().", ept);
                        log.Error("Failed insert-query: " + sqcUpdate.SQL);
                        bResult = false;
                        fInfo = OI_INSERR;
                    }
                } else if (fState == OS_NOTCHANGED && (fChanged || fFields.hasChanges())) {
                    if (log.IsDebugEnabled) {
                        log.Debug(" storeInRecord() modifying..." + collection.FieldDefs.Tablename + " (" + fFields.getPKString(dbp) + ")");
                    }
                    // Like the insert branch: ModifiedBy keeps a caller-set value, Modified always
                    // gets the current time.
                    if (getFieldByName("ModifiedBy") != null && !getFieldByName("ModifiedBy").Changed) {
                        fFields.setStringField("ModifiedBy", dbp.CurrentUser);
                    }
                    if (getFieldByName("Modified") != null) {
                        fFields.setDateField("Modified", DateTime.Now);
                    }
                    try {
                        string sSQLUpd;
                        sSQLUpd = fFields.buildUpdateStmt(dbp, collection.FieldDefs.Tablename);
                        // An empty statement means there was nothing to update; no SQL runs and
                        // state and info stay as they were, yet the method reports success.
                        if (!sSQLUpd.Equals("")) {
                            sqcUpdate.SQL = sSQLUpd;
                            sqcUpdate.execSQL();
                            fState = OS_NOTCHANGED;
                            fChanged = false;
                            fInfo = OI_UPDATED;
                            sLastInfo = "";
                            collection.addUpd();
                        }
                    } catch (Exception ept) {
                        sLastInfo = ept.Message;
                        log.Error("Error in PelteLinObject.storeInRecord().", ept);
                        log.Error("Failed update-query: " + sqcUpdate.SQL);
                        bResult = false;
                        fInfo = OI_UPDERR;
                    }

                } else if (fState == OS_DELETE) {
                    if (log.IsDebugEnabled) {
                        log.Debug(" storeInRecord() deleting..." + collection.FieldDefs.Tablename + " (" + fFields.getPKString(dbp) + ")");
                    }
                    // The WHERE clause is the same primary-key string that is logged above.
                    sqcUpdate.SQL = "DELETE FROM " + collection.FieldDefs.Tablename + " WHERE " + fFields.getPKString(dbp);
                    try {
                        sqcUpdate.execSQL();
                        // After this, storeInRecord does nothing for the object and readFromRecord
                        // skips it.
                        fState = OS_DELETED;
                        fInfo = OI_DELETED;
                        fChanged = false;
                        sLastInfo = "";
                        collection.addDel();
                    } catch (Exception ept) {
                        sLastInfo = ept.Message;
                        log.Error("Error in PelteLinObject.storeInRecord().", ept);
                        log.Error("Failed delete-query: " + sqcUpdate.SQL);
                        bResult = false;
                        fInfo = OI_DELERR;
                    }
                }
            } // end if hReady
            if (bResult) {
                // a failed store keeps its changes for the next one
                setOrgData();
            }
            if (sqcUpdate != null) {
                // Releases the query whenever one was taken, whether the store worked or failed.
                sqcUpdate.setFree();
            }
            return bResult;
        }

        /// <summary>
        /// Callers in this class treat a null result as a column the table does not have.
        /// </summary>
        public virtual SWDataField getFieldByName(string sFName) {
            if (sFName == null) {
                log.Warn("getFieldByName(null) will fail!");
            }
            if (fFields == null) {
                log.Warn("getFieldByName(" + sFName + ") on null-fields will fail!");
            }
            return fFields.getItemByName(sFName);
        }

        /// <summary>
        /// These getters pass the name and caller's default straight to the field set.
        /// </summary>
        public virtual string getFieldValString(string sFName, string sDef) {
            return fFields.fieldValString(sFName, sDef);
        }

        public virtual DateTime getFieldValDate(string sFName, DateTime def) {
            return fFields.fieldValDate(sFName, def);
        }

        public virtual double getFieldValDouble(string sFName, double dDef) {
            return fFields.fieldValDouble(sFName, dDef);
        }

        public virtual bool getFieldValBoolean(string sFName, bool bDef) {
            return fFields.fieldValBoolean(sFName, bDef);
        }

        public virtual int getFieldValInteger(string sFName, int iDef) {
            return fFields.fieldValInteger(sFName, iDef);
        }

        public virtual void setOrgData() {
            // storeInRecord calls this after every successful store, so later change checks start
            // from the stored values.
            fFields.setOrgData();
        }

        public virtual void resetData() {
            fFields.resetData();
        }

        /// <summary>
        /// Returns only the manual flag; isChanged below asks the fields instead, and storeInRecord
        /// accepts either.
        /// </summary>
        public virtual bool getChanged() {
            return fChanged;
        }

        public virtual void setChanged(bool hasChanged) {
            fChanged = hasChanged;
        }

        public virtual bool isChanged() {
            return fFields.hasChanges();
        }

        public virtual void logObject(bool showOrg) {
            string sStr = "Object of " + collection.FieldDefs.Tablename + "\n---------------------------\n state is " + State + ", changed is " + getChanged() + ", index is " + Index + "\n";
            log.Info(sStr + fFields.getValuesToLog(showOrg) + "++++++++++++++++++++++++++++++++++");
        }

        public virtual void deleteMe() {
            // An unsaved object has no row to delete, so it goes straight to OS_DELETED and
            // storeInRecord skips it.
            if (State == OS_NEW) {
                State = OS_DELETED;
                if (log.IsDebugEnabled) {
                    log.Debug("deleteMe() set idx " + Index + " to OS_DELETED");
                }
            }
            // Not reached by an object the first branch just changed, since OS_DELETED differs
            // from OS_NOTCHANGED; a stored object is only marked, and the DELETE runs on the next
            // storeInRecord. Other states stay as they are.
            if (State == OS_NOTCHANGED) {
                State = OS_DELETE;
                if (log.IsDebugEnabled) {
                    log.Debug("deleteMe() set idx " + Index + " to OS_DELETE");
                }
            }
        }

        /**
         * Vergleicht einzelne Felder zweier SWBaseobjekte.
         * Damit die sortierung richtig ausdrückt ist es wichtig für alle Coolections, was
         * das Sortfield ist. Also "" oder der jew. Name, nicht z.B. null
         */
        public virtual int CompareTo(object o) {
            int iRes = 0;
            PelteLinObject other = (PelteLinObject)o;
            SWDataField sField;
            // An empty sort field, or one the table lacks, leaves the result at 0 so all objects
            // compare equal.
            if (!collection.Sortfield.Equals("")) {
                sField = getFieldByName(collection.Sortfield);
                if (sField != null) {
                    // Compares by the field's defined type, e.g. integer values 3 and 7 give a
                    // negative result, so 3 sorts first.
                    switch (sField.DatatypeFromDef) {
                        case DB_SMALLINT:
                        case DB_INT:
                        case DB_BOOL:
                        case DB_TINYINT:
                        case DB_BIGINT:
                            iRes = sField.AsInteger.CompareTo(other.getFieldByName(collection.Sortfield).AsInteger);
                            break;
                        case DB_SINGLE:
                        case DB_DOUBLE:
                        case DB_NUMERIC:
                            iRes = sField.AsDouble.CompareTo(other.getFieldByName(collection.Sortfield).AsDouble);
                            break;
                        case DB_CHAR:
                        case DB_VARCHAR:
                            // String.CompareTo compares using the current culture.
                            iRes = sField.AsString.CompareTo(other.getFieldByName(collection.Sortfield).AsString);
                            break;
                        case DB_DATE:
                        case DB_TIME:
                        case DB_TIMESTAMP:
                            iRes = sField.AsDate.CompareTo(other.getFieldByName(collection.Sortfield).AsDate);
                            break;
                        case DB_LONGVARCHAR:
                            iRes = sField.AsString.CompareTo(other.getFieldByName(collection.Sortfield).AsString);
                            break;
                        default:
                            throw new PelteLinException("compareTo: Datatype of field  " + sField.FieldnameFromDef + " is not supported yet.");
                    }
                }
            }
            // Descending order only flips the sign; equal objects stay at 0.
            if (!collection.SortAscending) {
                iRes *= -1;
            }
            return iRes;
        }

        public virtual string toJSON() {
            string sJSON = string.Empty;
            foreach (SWDataField sField in fFields) {
                // Every value is written as a quoted string, numbers included; e.g. Name holding
                // a"b becomes "Name":"a\"b".
                sJSON = sJSON + (string.IsNullOrEmpty(sJSON) ? string.Empty : ",") + "\"" + sField.FieldnameFromDef + "\":\"" + HttpUtility.JavaScriptStringEncode(sField.AsString) + "\"";
            }
            // With no fields the result is "{}".
            return "{" + sJSON + "}";
        }

        public virtual void fromJSON(string json) {
            Dictionary<string, object> aPairs = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
            foreach (KeyValuePair<string, object> sPair in aPairs) {
                // Values are turned into strings with the invariant culture, e.g. 3.5 becomes
                // "3.5", and a JSON null becomes "".
                string[] aFldVal = new[] { sPair.Key, Convert.ToString(sPair.Value, CultureInfo.InvariantCulture) };
                if (getFieldByName(aFldVal[0]) == null) {
                    // not a field of this table
                    continue;
                }
                // An empty value for a date field is skipped, so the field keeps its current date;
                // other types are assigned the empty string.
                if (getFieldByName(aFldVal[0]).DatatypeFromDef == DB_DATE && string.IsNullOrEmpty(aFldVal[1])) {
                    continue;
                }
                // The field's AsString setter converts the text to the field's own type.
                getFieldByName(aFldVal[0]).AsString = aFldVal[1];
            }

        }
    }
}
