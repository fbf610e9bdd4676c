/*
 * Runs SQL Server statements through System.Data.SqlClient and turns their results into single
 * values, lists or yes/no answers, and builds SQL literal text for callers that concatenate
 * statements. Most query helpers come in two forms: one takes a connection string and opens and
 * disposes its own SqlConnection per call, the other takes a SqlCommand or SqlConnection the
 * caller has already opened and leaves it open. The value readers convert one column of the
 * reader's current row, and the scalar query helpers hand their first row to them. The query
 * helpers catch every exception, log it through log4net and return a default, while the metadata
 * checks on a passed command let exceptions reach the caller and overwrite that command's
 * CommandText.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.SqlClient;
using log4net;
using System.Reflection;
using System.Globalization;

namespace PelteLin.NET
{
    /// <summary>
    /// Holds only static members, so it is used without an instance.
    /// </summary>
    public class SWUtilDB
    {

        /// <summary>
        /// Shared log4net logger named after this class; every catch block in the class writes to
        /// it instead of rethrowing.
        /// </summary>
        private static ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Has no state to set up, because every member is static.
        /// </summary>
        public SWUtilDB()
        {
        }

        /* query a db and get a string */
        //**********************************************************************************
        public static String getStringByQuery(String connectionStr, String sql, String field, String defValue)
        //**********************************************************************************
        {
            // Starts at the default so any exception caught below still returns defValue.
            String stringresult = defValue;
            try
            {
                // The exception is caught by this method's own catch, so an empty connection
                // string is logged and turns into defValue instead of propagating.
                if (String.IsNullOrEmpty(connectionStr)) throw new Exception("No connection string delivered");

                using (SqlConnection con = new SqlConnection(connectionStr))
                {
                    con.Open();
                    using (SqlCommand cmd = new SqlCommand(sql, con))
                    {
                        // Only the first row is read; any further rows the query returns are
                        // ignored.
                        SqlDataReader reader = cmd.ExecuteReader();
                        if (reader.HasRows)
                        {
                            if (reader.Read())
                            {
                                // GetOrdinal throws for a column name not in the result, which the
                                // catch turns into defValue.
                                int ordinal = reader.GetOrdinal(field);
                                // A SQL NULL gives "" rather than defValue, so callers can tell
                                // NULL from no row: with defValue "n/a", no row returns "n/a" but
                                // a NULL column returns "".
                                if (reader.IsDBNull(ordinal))
                                {
                                    stringresult = "";
                                }
                                else
                                {
                                    // GetString throws InvalidCastException when the column is not
                                    // a character type, for example an int column, so such a query
                                    // logs and returns defValue.
                                    stringresult = reader.GetString(reader.GetOrdinal(field));
                                }
                            }
                        }
                        else
                        {
                            // No row at all returns the caller's default.
                            stringresult = defValue;
                        }
                        reader.Close();
                    }
                }
            }
            catch (Exception eGetException)
            {
                // The SQL text is logged next to the exception so the failing statement can be
                // found in the log.
                log.Error("Error getting string value", eGetException);
                log.Error("Failed query is " + sql);
            }
            return stringresult;
        }

        //**********************************************************************************
        public static String getStringByQuery(SqlCommand cmd, String field, String defValue)
        //**********************************************************************************
        {
            // The caller owns cmd and its connection, which must already be open. The reader is
            // closed on the error path too, so the connection is free for the caller's next command.
            String stringresult = defValue;
            // Declared outside the try so the catch can close a reader that was opened before the
            // failure.
            SqlDataReader reader = null;
            try
            {
                // The command must already have an open connection with no other open reader on
                // it, or ExecuteReader throws and defValue is returned.
                reader = cmd.ExecuteReader();
                if (reader.HasRows)
                {
                    if (reader.Read())
                    {
                        int ordinal = reader.GetOrdinal(field);
                        if (reader.IsDBNull(ordinal))
                        {
                            // As in the connection-string overload, NULL maps to "" while no row
                            // maps to defValue.
                            stringresult = "";
                        }
                        else
                        {
                            stringresult = reader.GetString(reader.GetOrdinal(field));
                        }
                    }
                }
                else
                {
                    stringresult = defValue;
                }
                reader.Close();
            }
            catch (Exception e)
            {
                // reader is still null when ExecuteReader itself failed, hence the check.
                if (reader != null) reader.Close();
                log.Error("Error getting string value", e);
            }
            return stringresult;
        }
        //**********************************************************************************
        public static int getIntegerByQuery(String connectionStr, String sql, String field, int defValue)
        //**********************************************************************************
        {
            // Returned unchanged on any exception, on an empty result, or when the column is NULL.
            int intresult = defValue;

            try
            {
                // Caught below, so an empty connection string yields defValue.
                if (String.IsNullOrEmpty(connectionStr)) throw new Exception("No connection string delivered");

                using (SqlConnection con = new SqlConnection(connectionStr))
                {
                    con.Open();
                    using (SqlCommand cmd = new SqlCommand(sql, con))
                    {
                        SqlDataReader reader = cmd.ExecuteReader();
                        if (reader.HasRows)
                        {
                            if (reader.Read())
                            {
                                // getIntFromReader widens tinyint, smallint and int columns and
                                // returns defValue for NULL; any other column type throws there
                                // and lands in this method's catch, which also returns defValue.
                                intresult = SWUtilDB.getIntFromReader(reader, field, defValue);
                            }
                        }
                        else
                        {
                            // No rows means the query matched nothing, so the caller's default is
                            // returned.
                            intresult = defValue;
                        }
                        reader.Close();
                    }
                }
            }
            catch (Exception e)
            {
                log.Error("Error getting integer value", e);
            }
            return intresult;
        }


        //**********************************************************************************
        public static int getIntegerByQuery(SqlCommand cmd, String field, int defValue)
        //**********************************************************************************
        {
            // Starts as defValue, so an empty result needs no separate branch and still returns
            // the default.
            int intresult = defValue;
            SqlDataReader reader = null;
            try
            {
                reader = cmd.ExecuteReader();
                if (reader.HasRows)
                {
                    if (reader.Read())
                    {
                        // NULL, an unknown column name or an unsupported column type all end as
                        // defValue, the first two inside getIntFromReader and the last through
                        // this method's catch.
                        intresult = SWUtilDB.getIntFromReader(reader, field, defValue);
                    }
                    else
                    {
                        // Reached only when HasRows was true but Read found nothing; the no-row
                        // case keeps the initial defValue.
                        intresult = defValue;
                    }
                }
                reader.Close();
            }
            catch (Exception e)
            {
                // Closing here frees the caller's connection for its next command even after a
                // failure.
                if (reader != null) reader.Close();
                log.Error("Error getting integer value", e);
            }
            return intresult;
        }


        //**********************************************************************************
        public static long getLongByQuery(String connectionStr, String sql, String field, long defValue)
        //**********************************************************************************
        {
            // Returned unchanged on error, on no rows, or when the column is NULL.
            long longresult = defValue;
            try
            {
                if (String.IsNullOrEmpty(connectionStr)) throw new Exception("No connection string delivered");

                using (SqlConnection con = new SqlConnection(connectionStr))
                {
                    con.Open();
                    using (SqlCommand cmd = new SqlCommand(sql, con))
                    {
                        SqlDataReader reader = cmd.ExecuteReader();
                        if (reader.HasRows)
                        {
                            if (reader.Read())
                            {
                                // getLongFromReader accepts bigint, int, smallint and tinyint
                                // columns; other types throw there and this method's catch returns
                                // defValue.
                                longresult = SWUtilDB.getLongFromReader(reader, field, defValue);
                            }
                            else
                            {
                                longresult = defValue;
                            }
                        }
                        reader.Close();
                    }
                }
            }
            catch (Exception e)
            {
                log.Error("Error getting long integer value", e);
            }
            return longresult;
        }

        /// <summary>
        /// maxRows 0 means no limit. With ignoreNulls true, NULL values are skipped; with false,
        /// each NULL becomes 0.
        /// </summary>
        public static List<int> getIntegersByQuery(String connectionStr, String sql, String field, int maxRows, bool ignoreNulls = true)
        {
            // On an exception the list built so far is returned, so a failure part way through
            // yields a partial list and a failure before the first row yields an empty one.
            List<int> intresults = new List<int>();
            try
            {
                if (String.IsNullOrEmpty(connectionStr)) throw new Exception("No connection string delivered");

                using (SqlConnection con = new SqlConnection(connectionStr))
                {
                    con.Open();
                    using (SqlCommand cmd = new SqlCommand(sql, con))
                    {
                        int num = 0;
                        SqlDataReader reader = cmd.ExecuteReader();
        
                        // The limit is tested before Read, so no row beyond maxRows is fetched:
                        // maxRows 2 over five rows reads two.
                        while ((maxRows == 0 || num < maxRows) && reader.Read())
                        {
                            // Counts every row read, NULL ones included, so skipped NULLs still
                            // use up the limit: maxRows 3 over values 7, NULL, 9 returns [7, 9].
                            num = num + 1;
                            int ordinal = reader.GetOrdinal(field);
                            if (reader.IsDBNull(ordinal))
                            {
                                // continue only skips the Add for this row; the loop condition is
                                // checked again as usual.
                                if (!ignoreNulls)
                                    intresults.Add(0);
                                else
                                    continue;
                            }
                            else
                            {
                                // GetInt32 needs an int column; bigint or smallint columns throw
                                // InvalidCastException, which ends the loop and returns what was
                                // collected.
                                intresults.Add(reader.GetInt32(reader.GetOrdinal(field)));
                            }
                        }

                        reader.Close();
                    }
                }
            }
            catch (Exception e)
            {
                log.Error("Error getting integers", e);
            }
            return intresults;
        }

        /* query a db and write */
        //**********************************************************************************
        public static int execInsertAndGetID(String connectionStr, String sql)
        //**********************************************************************************
        {
            // -1 is the result on any failure or when no value comes back.
            int lastid = -1;
            try
            {
                if (String.IsNullOrEmpty(connectionStr)) throw new Exception("No connection string delivered");

                // The leading space makes the appended SELECT a separate statement in the same
                // batch; the INSERT returns no rows, so its result is the first row ExecuteScalar
                // sees. @@IDENTITY holds the last identity value made in the session, and is NULL
                // if none was made.
                sql = sql + " SELECT @@IDENTITY AS id";
                using (SqlConnection con = new SqlConnection(connectionStr))
                {
                    using (SqlCommand cmd = new SqlCommand(sql, con))
                    {
                        con.Open();
                        object result = cmd.ExecuteScalar();
                        if (result != null)
                        {
                            // @@IDENTITY is numeric, so ExecuteScalar gives a decimal that
                            // Convert.ToInt32 narrows. A NULL identity arrives as DBNull, which
                            // Convert.ToInt32 rejects with an exception, so that case logs and
                            // returns -1.
                            lastid = System.Convert.ToInt32(result);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log.Error("Error executing insert Query", e);
                log.Error("Failed query is " + sql);
            }
            return lastid;
        }

        //**********************************************************************************
        public static int execQuery(String connectionStr, String sql)
        //**********************************************************************************
        {
            // Holds the affected row count. ExecuteNonQuery itself returns -1 for statements that
            // report no count, such as DDL, so -1 alone does not prove a failure.
            int retVal = -1;
            try
            {
                if (String.IsNullOrEmpty(connectionStr)) throw new Exception("No connection string delivered");


                using (SqlConnection con = new SqlConnection(connectionStr))
                {
                    using (SqlCommand cmd = new SqlCommand(sql, con))
                    {
                        con.Open();
                        retVal = cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception e)
            {
                log.Error("Error executing Query", e);
                log.Error("Failed query is " + sql);
            }
            return retVal;
        }

        //**********************************************************************************
        public static int execQuery(String connectionStr, SqlCommand cmd)
        //**********************************************************************************
        {
            // The caller builds cmd, with its text and parameters; this method only supplies a
            // fresh connection for it.
            int retVal = -1;
            try
            {
                if (String.IsNullOrEmpty(connectionStr)) throw new Exception("No connection string delivered");

                using (SqlConnection con = new SqlConnection(connectionStr))
                {
                    // cmd is left pointing at the connection disposed at the end of the using
                    // block, so reusing cmd later needs a new Connection assigned.
                    cmd.Connection = con;
                    con.Open();
                    retVal = cmd.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                log.Error("Error executing Query", e);
                log.Error("Failed query is " + cmd.CommandText);
            }
            return retVal;
        }

        //**********************************************************************************
        public static int execQuery(SqlConnection con, String sql)
        //**********************************************************************************
        {
            // The caller opens and later closes con; this method neither opens nor closes it.
            int retVal = -1;
            try
            {
                if (con == null) throw new Exception("No connection delivered");

                // Checked first so a closed connection gives a clear logged message and -1 instead
                // of an error from ExecuteNonQuery.
                if (con.State != System.Data.ConnectionState.Open) throw new Exception("Connection is not open");

                using (SqlCommand cmd = new SqlCommand(sql, con))
                {
                    retVal = cmd.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                log.Error("Error executing Query", e);
                log.Error("Failed query is " + sql);
            }
            return retVal;

        }


        /// <summary>
        /// Doubles each single quote and wraps the result in quotes: O'Brien becomes 'O''Brien'. s
        /// must not be null, or Replace throws.
        /// </summary>
        public static String asSQLString(String s)
        {
            String r;

            r = s.Replace("'", "''");

            return "'" + r + "'";
        }

        public static String asSQLString(String s, int len)
        {
            String r;

            // The value is cut to len characters before its quotes are doubled, so the literal
            // always ends closed. For "ab'c" with len 3, "ab'" becomes 'ab'''.
            r = s;
            // len must not be negative, since a negative len always takes this branch and
            // Substring then throws.
            if (r.Length > len) {
                r = r.Substring(0, len);
            };
            r = r.Replace("'", "''");

            return "'" + r + "'";
        }

        public static String asSQLFloat(double d)
        {
            // en-us gives a dot as the decimal separator whatever the thread culture is: 1234.5
            // stays "1234.5" where a German culture would give "1234,5". "G" may produce exponent
            // form such as 1E-05.
            return d.ToString("G", new CultureInfo("en-us"));
        }

        public static string asSQLDateString(DateTime dt)
        {
            // returns a date string in MSSQL not - OLEDB format
            String str;

            // Only the date part is written, so the value reaches SQL Server as midnight of that
            // day.
            str = "convert(datetime, '" + dt.ToString("yyyy-MM-dd") + "', 102)";

            return str;
        }

        public static string asSQLDateTimeString(DateTime dt)
        {
            // returns a date string in MSSQL not - OLEDB format
            String str;

            // HH is the 24-hour clock, and style 120 is the yyyy-mm-dd hh:mi:ss form; fractions of
            // a second are dropped.
            str = "convert(datetime, '" + dt.ToString("yyyy-MM-dd HH:mm:ss") + "', 120)";

            return str;
        }

        /// <summary>
        /// Returns a fragment to paste into SQL text directly: either the unquoted keyword NULL or
        /// a convert(...) date expression.
        /// </summary>
        public static string asSQLDateinQuery(String dateStr)
        {
            String sqlStr = "";

            if (String.IsNullOrEmpty(dateStr))
            {
                sqlStr = "NULL";
            }
            else
            {
                // A result of DateTime.MinValue is treated here as an unreadable date and written
                // as NULL rather than as that minimum date.
                DateTime dtDate = SWUtil.getDateTimeFromISOString(dateStr);
                if (dtDate == DateTime.MinValue)
                {
                    sqlStr = "NULL";
                }
                else
                {
                    sqlStr = asSQLDateString(dtDate);
                }
            }
            return sqlStr;
        }

        // doubles single quotes so a value can be placed inside an SQL string literal
        private static String escapeQuotes(String s)
        {
            // A null input comes back null, and concatenating null into a string adds nothing, so
            // a null name ends up as '' in the statements below.
            return s == null ? s : s.Replace("'", "''");
        }

        //**********************************************************************************
        public static bool existsRecord(String connectionStr, String sql)
        //**********************************************************************************
        {
            // True only when the query returns at least one row; every failure gives false after
            // logging.
            bool retVal = false;
            try
            {
                if (String.IsNullOrEmpty(connectionStr)) throw new Exception("No connection string delivered");
                using (SqlConnection con = new SqlConnection(connectionStr))
                {
                    con.Open();
                    using (SqlCommand cmd = new SqlCommand(sql, con))
                    {
                        SqlDataReader reader = cmd.ExecuteReader();
                        if (reader.HasRows)
                        {
                            // Read returns true once a first row is there, which is the whole
                            // test.
                            retVal = reader.Read();
                        }
                        else
                        {
                            retVal = false;
                        }
                        reader.Close();
                    }
                }
            }
            catch (Exception e)
            {
                log.Error("existsRecord failed", e); ;
                log.Error("Failed query is " + sql);
                // A failing query counts as "no record", so callers cannot tell an error from an
                // empty result except through the log.
                retVal = false;
            }
            return retVal;
        }

        //**********************************************************************************
        public static bool existsRecord(SqlCommand cmd)
        //**********************************************************************************
        {
            // Uses the caller's command and open connection; the reader is closed on both paths so
            // that connection stays usable.
            bool retVal = false;
            SqlDataReader reader = null;
            try
            {
                reader = cmd.ExecuteReader();
                if (reader.HasRows)
                {
                    retVal = reader.Read();
                }
                reader.Close();
            }
            catch (Exception e)
            {
                if (reader != null) reader.Close();
                log.Error("existsRecord failed", e);
                log.Error("Failed query is " + cmd.CommandText);
                retVal = false;
            }
            return retVal;
        }

        //***************************************************************************************
        public static bool existsIndex(SqlCommand cmd, string theTablename, string theIndexname)
        //***************************************************************************************
        {
            // No try block here: connection or SQL errors propagate to the caller, unlike the
            // query helpers above.
            bool retVal = false;
            // Overwrites the caller's CommandText. Matches on names only, so an index of that name
            // on any table of that name in the current database counts, whatever its schema.
            cmd.CommandText = "select i.name from dbo.sysindexes i inner join dbo.sysobjects t on t.id = i.id where t.name = '" + escapeQuotes(theTablename) + "' and i.name = '" + escapeQuotes(theIndexname) + "'";
            // ExecuteScalar returns null when no row matches.
            object result = cmd.ExecuteScalar();
            String resultstring;

            // null (no row) and an empty name both fall through to false.
            if (result == null)
            {
                resultstring = "";
            }
            else
            {
                resultstring = result.ToString();
            }

            if (resultstring.Equals(""))
            {
                retVal = false;
            }
            else
            {
                retVal = true;
            }

            return retVal;
        }


        //******************************************************************************************
        public static bool existsConstraint(SqlCommand cmd, string constraintname)
        //******************************************************************************************
        {

            // Checked before cmd is touched, so the caller's CommandText is left as it was when
            // the name is missing.
            if (String.IsNullOrEmpty(constraintname))
            {
                // an exprection has to thrown here
                throw new Exception("Constraint name isn't specified!");
            }


            // INFORMATION_SCHEMA.REFERENTIAL_CONSTRAINTS lists only foreign-key constraints, so a
            // primary-key or check constraint name returns false.
            cmd.CommandText = "SELECT * FROM INFORMATION_SCHEMA.REFERENTIAL_CONSTRAINTS " +
                              "WHERE CONSTRAINT_NAME ='" + escapeQuotes(constraintname) + "'";


            object result = cmd.ExecuteScalar();
            // ExecuteScalar gives the first column of the first matching row; a row with a
            // non-empty value there means the constraint exists.
            return result != null && result.ToString() != string.Empty;

        }

        //******************************************************************************************
        public static bool existsTable(SqlCommand cmd, string tablename)
        //******************************************************************************************
        {

            if (string.IsNullOrEmpty(tablename))
            {
                // an exception has to thrown here
                throw new Exception("Table name isn't specified!");
            }


            // INFORMATION_SCHEMA.TABLES lists views as well as tables, so a view with that name
            // also returns true. The schema is not checked.
            cmd.CommandText = "SELECT * FROM INFORMATION_SCHEMA.TABLES " +
                              "WHERE TABLE_NAME = '" + escapeQuotes(tablename) + "'";


            object result = cmd.ExecuteScalar();
            return result != null && result.ToString() != string.Empty;

        }

        //******************************************************************************************
        public static bool existsField(SqlCommand cmd, string tablename, string fieldname)
        //******************************************************************************************
        {

            if (string.IsNullOrEmpty(tablename) || string.IsNullOrEmpty(fieldname))
            {
                // an exception has to thrown here
                throw new Exception("Table or field name isn't specified!");
            }

            // Matches table and column names in any schema of the current database.
            cmd.CommandText = "SELECT * FROM INFORMATION_SCHEMA.COLUMNS " +
                              "WHERE TABLE_NAME = '" + escapeQuotes(tablename) + "' " +
                              "AND  COLUMN_NAME = '" + escapeQuotes(fieldname) + "'";

            object result = cmd.ExecuteScalar();
            return result != null && result.ToString() != string.Empty;

        }

        //******************************************************************************************
        public static bool existsData(SqlCommand cmd, string tablename, string fieldname, string data)
        //******************************************************************************************
        {

            if (string.IsNullOrEmpty(tablename) || string.IsNullOrEmpty(fieldname) || string.IsNullOrEmpty(data))
            {
                // an exception has to thrown here
                throw new Exception("Table name, field name or data isn't specified!");
            }

            // Only data is escaped; tablename and fieldname go into the SQL text as given, so they
            // must already be valid identifiers, bracketed if they contain spaces.
            cmd.CommandText = "SELECT * FROM " + tablename +
                              " WHERE " + fieldname + " = '" + escapeQuotes(data) + "'";

            // The test reads the first column of the first matching row: if that column is NULL,
            // ExecuteScalar yields DBNull, whose ToString is empty, so the method returns false
            // although a row exists.
            object result = cmd.ExecuteScalar();
            return result != null && result.ToString() != string.Empty;

        }

        //******************************************************************************************
        public static bool existsData(SqlCommand cmd, string tablename,
               string fieldname1, string data1,
               string fieldname2, string data2)
        //******************************************************************************************
        {

            if (string.IsNullOrEmpty(tablename) ||
                string.IsNullOrEmpty(fieldname1) || string.IsNullOrEmpty(data1) ||
                string.IsNullOrEmpty(fieldname2) || string.IsNullOrEmpty(data2))
            {
                // an exception has to thrown here
                throw new Exception("Table name, field name or data isn't specified!");
            }

            // Both conditions must hold on the same row; the same NULL first-column rule applies
            // as in the one-field overload.
            cmd.CommandText = "SELECT * FROM " + tablename +
                              " WHERE " + fieldname1 + " = '" + escapeQuotes(data1) + "' AND " +
                              fieldname2 + " = '" + escapeQuotes(data2) + "'";

            object result = cmd.ExecuteScalar();
            return result != null && result.ToString() != string.Empty;

        }


        // READER GETS

        //*****************************************************************
        public static String getStringFromReader(SqlDataReader reader, string fieldname, string nullValue = "")
        {
            // The reader must already be on a row, after a successful Read, before any of these
            // getters are called.
            String retVal = nullValue;
            int ordinal = -1;
            try
            {
                // GetOrdinal throws for an unknown name; the catch logs it and leaves ordinal at
                // -1, so nullValue is returned instead of an exception.
                ordinal = reader.GetOrdinal(fieldname);
            }
            catch (Exception e)
            {
                log.Error("The fieldname '" + fieldname + "' does not exist in reader", e);
            }
            if (ordinal >= 0)
            {
                if (!reader.IsDBNull(ordinal))
                {
                    // GetString throws for non-character columns; this exception is not caught
                    // here and reaches the caller.
                    retVal = reader.GetString(ordinal);
                }
            }
            return retVal;
        }

        //********************************************************************
        public static int getIntFromReader(SqlDataReader reader, string fieldname, int nullValue = 0)
        {
            int retVal = nullValue;
            int ordinal = -1;
            try
            {
                ordinal = reader.GetOrdinal(fieldname);
            }
            catch (Exception e)
            {
                log.Error("The fieldname '" + fieldname + "' does not exist in reader", e);
            }
            if (ordinal >= 0)
            {
                if (!reader.IsDBNull(ordinal))
                {
                    // The CLR type of the column picks the getter, so tinyint, smallint and int
                    // all widen to int; GetInt32 on a smallint column would otherwise throw.
                    if (reader.GetFieldType(ordinal) == typeof(int))
                    {
                        retVal = reader.GetInt32(ordinal);
                    }
                    else if (reader.GetFieldType(ordinal) == typeof(short))
                    {
                        retVal = reader.GetInt16(ordinal);
                    }
                    else if (reader.GetFieldType(ordinal) == typeof(byte))
                    {
                        retVal = reader.GetByte(ordinal);
                    }
                    else
                    {
                        // Thrown for types such as bigint or decimal; unlike an unknown column,
                        // this reaches the caller, and getIntegerByQuery catches it and returns
                        // its default.
                        throw new Exception("DataType of field " + fieldname + " seems not to be a 8, 16 or 32 bit integer.");
                    }
                }
            }
            return retVal;
        }


        //********************************************************************
        public static long getLongFromReader(SqlDataReader reader, string fieldname, long nullValue = 0)
        {
            long retVal = nullValue;
            int ordinal = -1;
            try
            {
                ordinal = reader.GetOrdinal(fieldname);
            }
            catch (Exception e)
            {
                log.Error("The fieldname '" + fieldname + "' does not exist in reader", e);
            }
            if (ordinal >= 0)
            {
                if (!reader.IsDBNull(ordinal))
                {
                    // Checked from widest to narrowest; each smaller integer type widens to long
                    // without loss.
                    if (reader.GetFieldType(ordinal) == typeof(long))
                    {
                        retVal = reader.GetInt64(ordinal);
                    }
                    else if (reader.GetFieldType(ordinal) == typeof(int))
                    {
                        retVal = reader.GetInt32(ordinal);
                    }
                    else if (reader.GetFieldType(ordinal) == typeof(short))
                    {
                        retVal = reader.GetInt16(ordinal);
                    }
                    else if (reader.GetFieldType(ordinal) == typeof(byte))
                    {
                        retVal = reader.GetByte(ordinal);
                    }
                    else
                    {
                        throw new Exception("DataType of field " + fieldname + " seems not to be an int.");
                    }
                }
            }
            return retVal;
        }

        //********************************************************************
        public static double getFloatFromReader(SqlDataReader reader, string fieldname, double nullValue = 0.0d)
        {
            double retVal = nullValue;
            int ordinal = -1;
            try
            {
                ordinal = reader.GetOrdinal(fieldname);
            }
            catch (Exception e)
            {
                log.Error("The fieldname '" + fieldname + "' does not exist in reader", e);
            }
            if (ordinal >= 0)
            {
                if (!reader.IsDBNull(ordinal))
                {
                    // A SQL real column arrives as float, and decimal, numeric or money as
                    // decimal. Any other type, such as int, is not converted and returns
                    // nullValue: an int column holding 5 gives 0.0 with the default.
                    if (reader.GetFieldType(ordinal) == typeof(double))
                    {
                        retVal = reader.GetDouble(ordinal);
                    }
                    else if (reader.GetFieldType(ordinal) == typeof(float))
                    {
                        retVal = reader.GetFloat(ordinal);
                    }
                    else if (reader.GetFieldType(ordinal) == typeof(decimal))
                    {
                        // decimal has more significant digits than double, so long values are
                        // rounded in the conversion.
                        retVal = System.Convert.ToDouble(reader.GetDecimal(ordinal));
                    }
                }
            }
            return retVal;
        }

        //********************************************************************
        public static DateTime getDateTimeFromReader(SqlDataReader reader, string fieldname, DateTime nullValue)
        {
            DateTime retVal = nullValue;
            int ordinal = -1;
            try
            {
                ordinal = reader.GetOrdinal(fieldname);
            }
            catch (Exception e)
            {
                log.Error("The fieldname '" + fieldname + "' does not exist in reader", e);
            }
            if (ordinal >= 0)
            {
                // NULL returns the caller's nullValue; there is no built-in default here, so
                // callers choose one such as DateTime.MinValue.
                if (!reader.IsDBNull(ordinal))
                {
                    // GetDateTime throws for non-date columns, and that exception is not caught
                    // here.
                    retVal = reader.GetDateTime(ordinal);
                }
            }
            return retVal;
        }
    }
}
