using System;

namespace PelteLin.NET
{
    //***********
    // global Constants
    //***********
    public struct PelteLinConstants
    {	// INFO codes
        /// <summary>
        /// QRY_ and OS_ values are 0 or powers of two, so they can be combined as bit flags.
        /// OS_NORM is 0, so it cannot be tested with a bit mask.
        /// </summary>
        public const int QRY_NEW = 0;
        public const int QRY_INIT = 1;
        public const int QRY_FREE = 2;
        public const int QRY_USED = 4;
        public const int OS_NEW = 1;
        public const int OS_NORM = 0;
        public const int OS_DELETE = 2;
        public const int OS_DELETED = 4;

        /// <summary>
        /// Negative INFO_ codes are failures, 0 means nothing to report, and 100 and up are
        /// results. A caller can test for failure with a check for less than 0.
        /// </summary>
        public const int INFO_EFGD_FAILED = -107;	// execFillGroupDetail failed
        public const int INFO_EFOD_FAILED = -106;	// execFillOrderDetail failed
        public const int INFO_READ_FAILED = -105;
        public const int INFO_INSERT_FAILED = -104;
        public const int INFO_UPDATE_FAILED = -103;
        public const int INFO_DELETE_FAILED = -102;
        public const int INFO_INTERNAL_ERROR = -101;

        public const int INFO_NOINFO = 0;
        public const int INFO_NOCONFLICT = 100;
        public const int INFO_RECORD_WAS_DELETED = 101;
        public const int INFO_OTHERUSER_HAS_DATALOSS_DUE_TS = 102; //timestamp
        public const int INFO_DATALOSS_DUE_TS = 103;	//timestamp
        public const int INFO_OTHERUSER_HAS_DATALOSS_DUE_USER_PRIORITY = 104;
        public const int INFO_DATALOSS_DUE_USER_PRIORITY = 105;
        public const int INFO_OTHERUSER_HAS_DATALOSS_DUE_LOSTUPDATE_POLICY = 106;	//lost_update_policy
        public const int INFO_DATALOSS_DUE_LOSTUPDATE_POLICY = 107;	//lost_update_policy

        public const int INFO_READ_SUCCEEDED = 108;
        public const int INFO_INSERT_SUCCEEDED = 109;
        public const int INFO_UPDATE_SUCCEEDED = 110;
        public const int INFO_DELETE_SUCCEEDED = 111;

        // FieldTypes
        public const int FT_UNKNOWN = 0;	// Type unknown
        /// <summary>
        /// The FT_ values are single bits, so a field can carry several at once. FT_UNKNOWN is 0,
        /// meaning no bit is set.
        /// </summary>
        public const int FT_DATABASE = 1;	// Fieldtype is database
        public const int FT_DBKEY = 2;	// PK or FK of INTEGER
        public const int FT_DBKEYID = 4;	// PK or FK of autoincrement INTEGER
        public const int FT_ADD = 8;	// Fieldtype is additional: masterData is read additional
        public const int FT_DYNAMIC = 16;	// Fieldtype is not in DB, but dynamically connected
        public const int FT_DBIFEXISTS = 32;	// Field should be added in DB during checkMetabase.

        // database type constants
        public const int BIGINT = 20;
        public const int INTEGER = 3;
        public const int SMALLINT = 2;
        public const int TINYINT = 16; // SYBASE has a TINYINT?!
        public const int CHAR = 129;
        public const int VARCHAR = 200;
        public const int LONGVARCHAR = 201;
        public const int BOOLEAN = 11;
        public const int FLOAT = 4;
        public const int DOUBLE = 5; // for JDBC Type REAL, use FLOAT!
        public const int NUMERIC = 131;
        public const int DATE = 133;
        public const int TIME = 134;
        public const int TIMESTAMP = 135;
        public const int OTHER = 13;

        // FK Handling for dynamics
        public const int FKTOVERWRITE = 0;
        public const int FKTIGNORE = 1;
        public const int FKTSUM = 2;
        public const int FKTSUB = 3;
        public const int FKTMULT = 4;
        public const int FKTDIV = 5;

        // PelteLin separators
        public const string SWDELIMETER = "@@";

        // Lengths to be a NOTNULL or NULLOK filed in DB
        public const bool NOTNULL = false;
        public const bool NULLOK = true;

        // Limits for MAX Searchitems in Stored Procedure
        public const int MINSJQUERIES = 20;
        public const int MAXSJQUERIES = 100;

        // SWDB_ACCESS
        public const int MODE_MSSQL = 1;
        public const int MODE_OLEDB = 2;
    }
}
