/*
 * Keeps one field value of a database row, converted on every assignment to the CLR type that
 * matches the definition's datatype, next to an original value used to detect changes. Code that
 * loads a row snapshots it with setOrgData; Changed compares the value with that snapshot, and
 * resetData rolls back to it. AsString and the other As getters turn the value into text or
 * numbers. getSQLValue renders it as a SQL literal through the SJDBProperty passed in, so the
 * field itself never knows the database dialect.
 */
namespace PelteLin.NET {
    using System;
    using System.Globalization;

    /**
    * Wert eines Feldes einer Database-Zeile, mit dem Originalwert zum Erkennen von Aenderungen
    *<p>
    * Description: the value is held in the type of the field's datatype, null stands for no value <br>
    */

    [Serializable]
    public class SWDataField {
        private SWDataFieldDef def;
        /// <summary>
        /// Either null or a long, double, bool, DateTime or string, exactly as toFieldType produced
        /// it.
        /// </summary>
        private object oValue = null;
        /// <summary>
        /// Starts null, so a fresh field without a value is unchanged, and a field given a value
        /// counts as changed until setOrgData runs.
        /// </summary>
        private object oOrgValue = null;

        public SWDataField(SWDataFieldDef theDef) {
            def = theDef;
        }

        public virtual SWDataFieldDef Def {
            get {
                return def;
            }
        }

        public virtual string FieldnameFromDef {
            get {
                return def.Fieldname;
            }
        }

        public virtual int DatatypeFromDef {
            get {
                return def.Datatype;
            }
        }

        /// <summary>
        /// the value in the type of the datatype: string, long, double, bool or DateTime; null or
        /// DBNull clear it
        /// </summary>
        public virtual object Value {
            get {
                return oValue;
            }
            set {
                oValue = toFieldType(value);
            }
        }

        public virtual bool Changed {
            get {
                // object.Equals compares boxed values by content and type, so a long 5 equals a
                // long 5 but not an int 5; both sides only ever come from toFieldType or are null,
                // which keeps their types aligned.
                return !Equals(oValue, oOrgValue);
            }
        }

        /// <summary>
        /// the value as text (dates as yyyy-MM-ddTHH:mm:ss, booleans as 1/0, "" for no value); set
        /// parses the text by the datatype, "" is no value for all but text fields
        /// </summary>
        public virtual string AsString {
            get {
                if (oValue == null) {
                    return "";
                }
                if (oValue is DateTime) {
                    return SWUtil.getDateTimeToISOStr((DateTime)oValue);
                }
                if (oValue is bool) {
                    return (bool)oValue ? "1" : "0";
                }
                if (oValue is double) {
                    // The round-trip format "R" keeps every significant digit, so 0.1 prints as
                    // "0.1" and parses back to the same double.
                    return ((double)oValue).ToString("R", CultureInfo.InvariantCulture);
                }
                return Convert.ToString(oValue, CultureInfo.InvariantCulture);
            }
            set {
                // Null or "" on a non-text field clears it without parsing, so "" on an INTEGER
                // field gives null rather than a FormatException; on a text field "" is stored as
                // an empty string, which still differs from a null original.
                if (string.IsNullOrEmpty(value) && !isText()) {
                    oValue = null;
                } else {
                    Value = value;
                }
            }
        }

        public virtual int AsInteger {
            get {
                // Values are held as long, so Convert.ToInt32 throws OverflowException for
                // anything outside the int range, such as 5000000000.
                return oValue == null ? 0 : Convert.ToInt32(oValue, CultureInfo.InvariantCulture);
            }
        }

        public virtual double AsDouble {
            get {
                return oValue == null ? 0.0 : Convert.ToDouble(oValue, CultureInfo.InvariantCulture);
            }
        }

        public virtual DateTime AsDate {
            get {
                return oValue is DateTime ? (DateTime)oValue : DateTime.MinValue;
            }
        }

        public virtual void setOrgData() {
            oOrgValue = oValue;
        }

        public virtual void resetData() {
            oValue = oOrgValue;
        }

        /// <summary>
        /// the value as literal for a SQL statement, built by the SJDBProperty
        /// </summary>
        public virtual string getSQLValue(SJDBProperty dbp) {
            // No value becomes NULL before the switch, so the casts and getters below never see
            // null.
            if (oValue == null) {
                return "NULL";
            }
            switch (def.Datatype) {
                case PelteLinConstants.DATE:
                    return dbp.getSQLDate(AsDate);
                case PelteLinConstants.TIME:
                case PelteLinConstants.TIMESTAMP:
                    return dbp.getSQLTimestamp(AsDate);
                case PelteLinConstants.BOOLEAN:
                    // toFieldType always stores a bool for BOOLEAN fields, which lets this cast
                    // hold.
                    return dbp.getSQLBoolean((bool)oValue);
                case PelteLinConstants.FLOAT:
                case PelteLinConstants.DOUBLE:
                case PelteLinConstants.NUMERIC:
                    return dbp.getSQLDouble(AsDouble);
                case PelteLinConstants.BIGINT:
                case PelteLinConstants.INTEGER:
                case PelteLinConstants.SMALLINT:
                case PelteLinConstants.TINYINT:
                    return AsString;
                default:
                    // Text fields and any datatype not listed above go to the SJDBProperty to be
                    // rendered as a string literal.
                    return dbp.getSQLString(AsString);
            }
        }

        private bool isText() {
            return def.Datatype == PelteLinConstants.CHAR || def.Datatype == PelteLinConstants.VARCHAR || def.Datatype == PelteLinConstants.LONGVARCHAR;
        }

        private object toFieldType(object value) {
            if (value == null || value is DBNull) {
                return null;
            }
            switch (def.Datatype) {
                case PelteLinConstants.BIGINT:
                case PelteLinConstants.INTEGER:
                case PelteLinConstants.SMALLINT:
                case PelteLinConstants.TINYINT:
                    // Every whole-number datatype becomes a long whatever its width, so a TINYINT
                    // 7 is held as 7L.
                    return Convert.ToInt64(value, CultureInfo.InvariantCulture);
                case PelteLinConstants.FLOAT:
                case PelteLinConstants.DOUBLE:
                case PelteLinConstants.NUMERIC:
                    return Convert.ToDouble(value, CultureInfo.InvariantCulture);
                case PelteLinConstants.BOOLEAN:
                    // Strings are judged by SWUtil.isStrYes rather than Convert.ToBoolean, which
                    // rejects text such as "1" with a FormatException; other values go to
                    // Convert.ToBoolean.
                    return value is string ? SWUtil.isStrYes((string)value) : Convert.ToBoolean(value, CultureInfo.InvariantCulture);
                case PelteLinConstants.DATE:
                case PelteLinConstants.TIME:
                case PelteLinConstants.TIMESTAMP:
                    if (value is string) {
                        DateTime dt = SWUtil.getDateTimeFromISOString((string)value);
                        // The ISO parse is tried first; when it gives MinValue, Convert.ToDateTime
                        // with invariant culture takes over and throws FormatException on text
                        // that neither parse accepts.
                        return dt != DateTime.MinValue ? dt : Convert.ToDateTime(value, CultureInfo.InvariantCulture);
                    }
                    return Convert.ToDateTime(value, CultureInfo.InvariantCulture);
                default:
                    return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }
    }
}
