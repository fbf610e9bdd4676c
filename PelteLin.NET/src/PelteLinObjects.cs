/*
 * Holds the PelteLinObject rows that share one SWDataFieldDefs, along with a sort field and
 * direction that callers set. It also keeps running counts of inserted, updated and deleted rows.
 * The counts only grow, through addIns, addUpd and addDel. Nothing here resets them or ties them
 * to the rows actually in the list.
 */
namespace PelteLin.NET {
    using System;
    using System.Collections.Generic;

    /**
    * Collection der PelteLinObject-Zeilen einer Tabelle
    *<p>
    * Description: rows over one table definition, with the sort settings of CompareTo and the
    * counters of stored rows <br>
    */

    [Serializable]
    public class PelteLinObjects : List<PelteLinObject> {
        /// <summary>
        /// Set once by the constructor and never replaced; FieldDefs hands out this same instance
        /// to every caller.
        /// </summary>
        private SWDataFieldDefs fieldDefs;
        private string sSortfield = "";
        private bool bSortAscending = true;
        private int iInserted = 0;
        private int iUpdated = 0;
        private int iDeleted = 0;

        public PelteLinObjects(SWDataFieldDefs defs) {
            fieldDefs = defs;
        }

        public virtual SWDataFieldDefs FieldDefs {
            get {
                return fieldDefs;
            }
        }

        /// <summary>
        /// highest Index of the rows, -1 when there is none
        /// </summary>
        public virtual int MaxIdx {
            get {
                // Starting at -1 makes an empty list give -1; rows with indexes 0, 4 and 2 give 4,
                // found by a full scan on every read.
                int iMax = -1;
                foreach (PelteLinObject obj in this) {
                    if (obj.Index > iMax) {
                        iMax = obj.Index;
                    }
                }
                return iMax;
            }
        }

        public virtual string Sortfield {
            get {
                return sSortfield;
            }
            set {
                sSortfield = value;
            }
        }

        public virtual bool SortAscending {
            get {
                return bSortAscending;
            }
            set {
                bSortAscending = value;
            }
        }

        public virtual int Inserted {
            get {
                return iInserted;
            }
        }

        public virtual int Updated {
            get {
                return iUpdated;
            }
        }

        public virtual int Deleted {
            get {
                return iDeleted;
            }
        }

        /// <summary>
        /// Only these three methods change the counters, one step per call, with no overflow check.
        /// </summary>
        public virtual void addIns() {
            iInserted++;
        }

        public virtual void addUpd() {
            iUpdated++;
        }

        public virtual void addDel() {
            iDeleted++;
        }
    }
}
