/*
 * Holds one SQL Server connection string and serves queries against it. _open checks the
 * connection and only then builds the SJQueries pool, so the SJQuery property and every helper
 * that uses it need a successful open first. Each helper takes an SJQuery, sets its SQL, runs it
 * and ends with close and setFree so the query goes back to the pool. startTransaction pins one
 * pooled query in qryTA; while inTransactionMode is set, the SJQuery property gives that same
 * query to every caller, so helper calls run on its connection and transaction until commit or
 * rollback releases it.
 */
using System;
using System.Diagnostics;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Text;

using log4net;

namespace PelteLin.NET {
	/// <summary>
	/// Description of PelteLin.
	/// JDBC properties and state
	/// </summary>
	public class SJDBProperty {
		private String sDBName;
		private String sConnectionString;
		private String sUsername;
		private String sPassword;

		private void InitBlock()
		{
		}

		/// <summary>
		/// Set only by the constructor.
		/// </summary>
		public virtual System.String Databasename {
			get {
				return sDBName;
			}
			
		}

		/// <summary>
		/// SJQueries and SJQuery build every new SqlConnection from this value, so a change applies
		/// only to connections made afterwards; _open may append User ID and Password to it.
		/// </summary>
		public virtual System.String ConnectionString {
			get {
				return sConnectionString;
			}
			set {
				sConnectionString = value;
			}
			
		}

        /// <summary>
        /// Outside transaction mode each get reserves a different query marked INUSE, and the
        /// caller must hand it back with setFree. In transaction mode every get returns the same
        /// qryTA, so callers share one connection, and a reader left open on it blocks the next
        /// command unless the connection string enables multiple active result sets. Before a
        /// successful open, queries is null and this getter throws NullReferenceException.
        /// </summary>
        virtual public SJQuery SJQuery
        {
            get
            {
                SJQuery query;

                lock (lock_SJQueryObject)
                {
                    if (inTransactionMode)
                    {
                        log.Debug("Providing transactional query(" + Convert.ToString(qryTA.Index) + ")");
                        query = qryTA;
                    }
                    else
                    {
                        query = queries.SJQuery;
                        if (query == null)
                        {
                            log.Warn(" SJDBProperty.getSJQuery returning null!");
                        }
                    }
                    return query;
                }
            }
        }
        public virtual System.String CurrentUser
        {
            get
            {
                return sCurrentUser;
            }
            set
            {
                sCurrentUser = value;
            }
        }

		/// <summary>
		/// True after a successful _open, and false again after close.
		/// </summary>
		public virtual bool Open {
			get {
				return bOpen;
			}
			
		}

        /// <summary>
        /// Serializes calls of the SJQuery getter on this instance.
        /// </summary>
        private object lock_SJQueryObject = new Object(); 
		/// <summary>
		/// last user adding/changing a record
		/// </summary>
        private String sCurrentUser = "";
		
		// closed: no use of database possible
		private bool bOpen = false;

		
		/// <summary>
		/// Replaced by a new pool on every successful _open; null until then.
		/// </summary>
		private SJQueries queries = null;
		private static ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// is useDBTransaction set and not yet finished with endOfTransaction()?
		/// </summary>
		public bool inTransactionMode = false;

        /// <summary>
        /// current SJquery used in transaction mode
        /// </summary>
        private SJQuery qryTA = null;
		
		/// <summary>
		/// ConstructorM
		///</summary>
		/// <param name="databaseName">name of database provider (MSSQL, ODBC,
		///   Interbase)
		/// </param>
		/// <param name="connectionString">connection string
		/// </param>
        /// <remarks>
        /// there is no start connect! see constructor of SJQueries
        /// </remarks>
        public SJDBProperty(System.String databaseName, System.String connectionString)
        {
            InitBlock();
            if (log.IsDebugEnabled)
            {
                log.Debug("SJDBProperty is instantiated for database '" + databaseName + "'");
            }
            sConnectionString = connectionString;
            sDBName = databaseName;

            // no explicit connect here, but by method open in ConnectionProperties!!!!
        }
        /// <summary>
        /// The finalizer only calls close, which clears bOpen; pooled connections are not touched.
        /// </summary>
        ~SJDBProperty()
        {
            try
            {
                close();
            }
            catch (System.Exception e)
            {
                log.Error("  error at SJDBProperty finalizing...", e);
            }
        }

        /// <summary>
        /// A failure is logged and reported as false.
        /// </summary>
        public virtual bool open(String theUser, String thePassword)
        {
            return _open(theUser, thePassword, false);
        }


        /// <summary>
        /// With throwException true, the failure's exception is rethrown instead of logged.
        /// </summary>
        public virtual bool open(String theUser, String thePassword, bool throwException)
        {
            return _open(theUser, thePassword, throwException);
        }
		
		///<summary>
		///check if database is open
		///normally is set to true after constructor
		///can be set by close() or open()
		///</summary>
		public virtual bool _open(String theUser, String thePassword, bool throwException)
        {
            // Credentials are added to the connection string only where it lacks them. The string
            // is then proved by opening and closing one SqlConnection, and only after that are
            // bOpen set and a fresh pool built. On failure, bOpen and the old pool are left
            // unchanged, but the stored credentials and any appended parts of the string remain.
            bool isopen = false;

            if (log.IsDebugEnabled)
            {
                log.Debug("called SJDBProperty.open('" + theUser + "','***') ...");
            }

            try
            {
                sUsername = theUser;
                sPassword = thePassword;
                String siduser = SWUtil.extractParamValue(sConnectionString, "user id");
                if (siduser.Trim().Equals(""))
                {
                    log.Debug(" no 'user id' in connection string. Using user '" + theUser + "'...");
                    // A trailing ';' keeps the appended pair separate from the last existing
                    // setting.
                    if (!sConnectionString.EndsWith(";"))
                    {
                        sConnectionString += ";";
                    }
                    // the value is quoted where it holds a separator, so it stays one setting
                    StringBuilder sbUser = new StringBuilder(sConnectionString);
                    DbConnectionStringBuilder.AppendKeyValuePair(sbUser, "User ID", theUser);
                    sConnectionString = sbUser.ToString();
                }
                else
                {
                    log.Debug("  found and use 'user id' in connection string...");
                }

                String sPwd = SWUtil.extractParamValue(sConnectionString, "Password");
                if (sPwd.Trim().Equals(""))
                {
                    log.Debug(" no 'Password' in connection string. Using password from open...");
                    if (!sConnectionString.EndsWith(";"))
                    {
                        sConnectionString += ";";
                    }
                    StringBuilder sbPassword = new StringBuilder(sConnectionString);
                    DbConnectionStringBuilder.AppendKeyValuePair(sbPassword, "Password", thePassword);
                    sConnectionString = sbPassword.ToString();
                }
                else
                {
                    log.Debug("  found and use 'Password' in connection string...");
                }


                log.Debug("Test of connection...");
                // A throwaway connection proves server, database and credentials before the pool
                // is built; an exception here skips the rest of the try block.
                SqlConnection sqlcon = new SqlConnection(ConnectionString);
                sqlcon.Open();
                log.Debug("  Connection successfully opened.");
                sqlcon.Close();


                isopen = true;
                bOpen = true;
                if (log.IsDebugEnabled)
                {
                    log.Debug(" successfully opened.");
                }
                // Each successful open builds a new pool, and queries still held from the previous
                // pool stay in that pool.
                queries = new SJQueries(this);
            }
            catch (System.Exception e)
            {
                if (throwException)
                {
                    throw e;
                }
                else
                {
                    log.Error(" open failed!", e);
                }
            }
            if (log.IsDebugEnabled)
            {
                log.Debug("leaving SJDBProperty.open() with result " + isopen);
            }
            return isopen;
        }
		
		///<summary>
		///close database
		///called at finalizing
		///all statements closed
		///all connections closed
		///</summary>
		public virtual void close()
		{
			if (log.IsDebugEnabled)
    		{
				log.Debug(" SJDBProperty: closing...");
			}
			
			// Only the flag changes: pooled queries, their connections and any running transaction
			// are left as they are.
			bOpen = false;
		}
		
		
		/// <summary>
		/// Converts a datetime-value to an SQL-statement-string with Format:
		/// '2002-03-18 18:05:50.000000' (only yyyy-MM-dd WITHOUT TIME)
		/// </summary>
		/// <param name="dt">
		/// </param>
		/// <returns>sql statement with time ready to be appended in a sql statement
		/// </returns>
		public virtual System.String getSQLTimestamp(System.DateTime dt)
		{
			System.String s = SWUtil.getDateTimeToMSSQLStr(dt);
			
			if (log.IsDebugEnabled)
    		{
			}
			return s;
		}
		
		/// <summary>
		/// Converts a datetime-value to an SQL-statement-string with Format:
		/// '2002-03-18 18:05:50.000000' (only yyyy-MM-dd WITHOUT TIME)
		/// </summary>
		/// <param name="dt">
		/// </param>
		/// <returns>sql-statement.string ready to be appended in a sql statement
		/// </returns>
		public virtual System.String getSQLDate(System.DateTime dt)
		{
			String s = SWUtil.getDateToMSSQLStr(dt);
			
			if (log.IsDebugEnabled)
    		{
			}
			return s;
		}
		
		/// <summary>
		/// converts a boolean value to valid sql string
		/// </summary>
		/// <param name="b">
		/// </param>
		/// <returns> a valid string
		/// </returns>
		public virtual System.String getSQLBoolean(bool b)
		{
			System.String ret;
			// 1 and 0 are the values a SQL Server bit column takes.
			if (b)
				ret = "1";
			else
				ret = "0";
			
			if (log.IsDebugEnabled)
    		{
			}
			return ret;
		}
		
		
		/// <summary>
		/// (String) Floats well print without most digits, maybe they're treated as fix x.7!
		/// if String has invalid characters: throw Exception at sql-query
		/// </summary>
		/// <param name="f">
		/// </param>
		/// <returns>  sql-statement.string ready to be appended in a sql statement
		/// </returns>
		public virtual System.String getSQLFloat(float f)
		{
			// InvariantCulture always writes '.' as the decimal separator, whatever the thread
			// culture.
			System.String sRetval = f.ToString(CultureInfo.InvariantCulture);
			
			if (log.IsDebugEnabled)
    		{
			}
			return sRetval;
		}
		
		/// <summary>
		/// (String) Floats well print without most digits, maybe they're treated as fix x.7!
		/// if String has invalid characters: throw Exception at sql-query
		/// </summary>
		/// <param name="d">
		/// </param>
		/// <returns>  sql-statement.string ready to be appended in a sql statement
		/// </returns>
		
		public virtual System.String getSQLDouble(double d)
		{
			// Formats with the current culture and then turns ',' into '.'; for example, 1234.5
			// written as "1234,5" under a German culture becomes "1234.5".
			System.String sRetval = d.ToString().Replace(",", ".");
			
			if (log.IsDebugEnabled)
    		{
			}
			return sRetval;
		}
		
		
		/// <summary>
		/// replaces single quotes in String and encloses in single quotes...
		/// if String has invalid characters
		/// </summary>
		/// <param name="s">
		/// </param>
		/// <returns>  sql-statement.string ready to be appended in a sql statement
		/// </returns>
		public virtual System.String getSQLString(System.String s)
		{
			// Doubling each quote keeps it literal inside the quoted value, so O'Neil becomes
			// 'O''Neil'.
			System.String newString = s.Replace("'", "''");
			newString = "'" + newString + "'";
			return newString;
		}
		
		/// <summary>
		/// does exist a record with this SQL statement?
		/// </summary>
		/// <param name="sSQL">with Select
		/// </param>
		/// <returns> exist
		/// </returns>
		public virtual bool existsRecord(String sSQL)
		{
			bool ret;
			
			if (log.IsDebugEnabled)
    		{
            }
            // Gives true when the reader has at least one row. On a failure the query is closed
            // and freed before the exception is rethrown, so the pool slot is not lost.
            ret = false;
            SJQuery q = this.SJQuery;
            try
            {
                q.SQL = sSQL;
                q.open();
                ret = q.ResultSet.Read();
            }
            catch (Exception ex)
            {
                log.Error("existsRecord(" + sSQL + ") failed.", ex);
                q.close();
                q.setFree();
                throw ex;

            }
            q.close();
            q.setFree();

            if (log.IsDebugEnabled)
            {
            }
            
            return ret;
		}
		
		/// <summary>
		/// executes valid update/insert statement to the database
		/// </summary>
		/// <param name="sSQL">with Insert
		/// </param>
		/// <returns> success
		/// </returns>
		public virtual bool execQuery(String sSQL)
		{
			// -1 leaves the command's own timeout in place; see SJQuery.execSQL.
			return execQuery(sSQL, -1);
		}

        public virtual bool execQuery(String sSQL, int commandTimeOutInSeconds)
        {
            bool ret;

            if (log.IsDebugEnabled)
            {
            }

            SJQuery q = this.SJQuery;

            try
            {
                q.SQL = sSQL;
                q.execSQL(commandTimeOutInSeconds);
                // Returns true whenever it returns at all; a failing statement ends in an
                // exception after the query is closed and freed.
                ret = true;

            }
            catch (Exception ex)
            {
                log.Error("execQuery(" + sSQL + ") failed.", ex);
                q.close();
                q.setFree();
                throw ex;
            }

            q.close();
            q.setFree();

            if (log.IsDebugEnabled)
            {
            }

            return ret;
        }


		/// <summary>
		/// executes valid select query and returns an int field
		/// </summary>
		public int getInt(System.String sql, System.String field)
		{
			// Gives 0 when the query returns no row, and a DBNull field makes Convert.ToInt32
			// throw InvalidCastException. The finally block frees the query on every path, which
			// closes the reader and, outside a transaction, the connection when an exception
			// skipped close.
			int ret = 0;

            SJQuery q = this.SJQuery;

            try
            {
                q.SQL = sql;
                q.open();
                if (q.ResultSet.Read())
                {
                    ret = Convert.ToInt32(q.ResultSet[field]);
                }
                q.close();
            }
            catch (Exception ex)
            {
                throw ex;

            }
            finally
            {
               q.setFree();
            }
            return ret;
		}
		
		/// <summary>
		/// executes valid select query and returns an int field,
		/// defaultValue if the query fails
		/// </summary>
		public int getInt(System.String sql, System.String field, int defaultValue)
		{
            // Any failure of getInt, including a missing or DBNull field, gives defaultValue;
            // getInt's finally block has already freed the query.
            try
            {
                return getInt(sql, field);
            }
            catch (Exception)
            {
                return defaultValue;
            }
		}
		
		/// <summary>
		/// executes valid select query
		/// </summary>
		public System.String getStr(System.String sql, System.String field)
		{
			// Gives "" when there is no row; Convert.ToString also turns DBNull into an empty
			// string.
			System.String ret = "";

            SJQuery q = this.SJQuery;
            try
            {
                q.SQL = sql;
                q.open();
                if (q.ResultSet.Read())
                {
                    ret = Convert.ToString(q.ResultSet[field]);
                }
                q.close();
            }
            catch (Exception ex)
            {
                throw ex;

            }
            finally
            {
                q.setFree();
            }
            return ret;
		}
		
		/// <summary>
		/// getDouble Methods
		/// </summary>
		public double getDouble(System.String sql, System.String field)
		{
			// Gives 0 when there is no row; a DBNull field throws as in getInt.
			double ret = 0;
            SJQuery q = this.SJQuery;
            try
            {
                q.SQL = sql;
                q.open();

                if (q.ResultSet.Read())
                {
                    ret = Convert.ToDouble(q.ResultSet[field]);
                }
                q.close();
            }
            catch (Exception ex)
            {
                throw ex;

            }
            finally
            {
                q.setFree();
            }

            return ret;
		}
		
		/// <summary>
		/// getDate returns GotDateFlag Methods
		/// </summary>
		public DateTime getDate(System.String sql, System.String field)
        {
            // DateTime.MinValue covers both no row and a null field, since DBNull.ToString() is
            // empty.
            DateTime ret = System.DateTime.MinValue;
            string sVal;
            SJQuery q = this.SJQuery;
            try
            {
                q.SQL = sql;
                q.open();

                if (q.ResultSet.Read())
                {
                    sVal = q.ResultSet[field].ToString();
                    if (string.IsNullOrEmpty(sVal))
                    {
                        ret = DateTime.MinValue;
                    }
                    else
                    {
                    ret = Convert.ToDateTime(q.ResultSet[field]);
                }
                }
                q.close();
            }
            catch (Exception ex)
            {
                throw ex;

            }
            finally
            {
                q.setFree();
            }

            return ret;
		}

        public System.String addInsertStmtIDphrase()
        {
            // Appended to an INSERT so the batch ends with a SELECT of the new identity as column
            // id, which a reader over the batch sees as its first result, as used by getInt(sql,
            // "id").
            return ";SELECT @@IDENTITY AS id";
        }

        /// <summary>
        /// Start a transaction 
        /// the connection of the transaction is automatically opened
        /// </summary>
        /// <returns>on success</returns>
        public bool startTransaction()
        {
            // qryTA is taken while inTransactionMode is still false, so it comes from the pool and
            // stays INUSE; startTA then replaces its connection with an opened one that holds the
            // transaction. A second call while a transaction runs returns false and leaves that
            // transaction alone.
            bool ret = true;
            if (inTransactionMode)
            {
                log.Warn("Already in Transaction Mode!");
                ret = false;
            }
            else
            {
                qryTA = this.SJQuery;
                try
                {
                    qryTA.startTA();
                    inTransactionMode = true;
                }
                catch (System.Exception)
                {
                    // startTA has logged it: no transaction, the query goes back to the pool
                    qryTA.setFree();
                    ret = false;
                }
            }
            return ret;
        }

        /// <summary>
        /// returns the connection of the transaction or null 
        /// </summary>
        /// <returns>con or null deoends on state</returns>
        public SqlConnection getConnectionOfTransaction()
        {
            // Gives null outside transaction mode. A SqlCommand run on this connection needs
            // getTransaction's transaction set on it while that transaction is pending.
            SqlConnection con = null;
            if (inTransactionMode)
            {
                if (qryTA != null)
                {
                    con = qryTA.Connection;
                }
            }
            return con;
        }

        /// <summary>
        /// returns the current transaction or null
        /// </summary>
        /// <returns>transactin or null</returns>
        public SqlTransaction getTransaction()
        {
            SqlTransaction trans = null;
            if (inTransactionMode)
            {
                if (qryTA != null)
                {
                    trans = qryTA.transaction;
                }
            }
            return trans;
        }

        /// <summary>
        /// commit the changes of the transaction
        /// </summary>
        /// <returns></returns>
        public bool commit()
        {
            // commitTA clears inTransactionMode before setFree runs, so setFree takes the
            // non-transaction path and marks the query OPENED, returning it to the pool. Outside
            // transaction mode nothing is done and false is returned.
            bool ret = false;
            try
            {
                if (inTransactionMode)
                {
                    log.Debug("Committing transaction...");
                    qryTA.commitTA();
                    qryTA.setFree();
                    ret = true;
                }
                else
                {
                    log.Warn("Not in Transaction Mode, cannot commit.");
                    ret = false;
                }
            }
            catch (System.Exception e)
            {
                log.Error("Error at commiting transaction.", e);
                // the transaction is over: its connection is closed and its query freed
                inTransactionMode = false;
                qryTA.setFree();
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// rollback the changes of the transaction
        /// </summary>
        /// <returns></returns>
        public bool rollback()
        {
            // Works like commit: rollbackTA clears inTransactionMode and setFree then releases the
            // query; a failure also leaves transaction mode and frees qryTA.
            bool ret = false;
            try
            {
                if (inTransactionMode)
                {
                    log.Debug("Rollback of transaction...");
                    qryTA.rollbackTA();
                    qryTA.setFree();
                    ret = true;
                }
                else
                {
                    log.Warn("Not in Transaction Mode, cannot rollback.");
                    ret = false;
                }
            }
            catch (System.Exception e)
            {
                log.Error("Error at Rollback of transaction.", e);
                inTransactionMode = false;
                qryTA.setFree();
                ret = false;
            }
            return ret;
        }
        /// <summary>
        /// create file with BLOB of the rows returned by this query
        /// bugs: no error handling, multiple file outputs
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="blobfield"></param>
        /// <param name="targetfile"></param>
        /// <returns></returns>
        public bool getBLOBinFile(string sql, string blobfield, string targetfile)
        {
            // Runs on its own SqlConnection built from ConnectionString, outside the pool and
            // outside any running transaction, and Fill opens and closes that connection. Only the
            // first returned row is written, replacing targetfile if it exists. No row, a DBNull
            // field or any other error is logged and gives false.
            bool ret = false;

            try
            {
                log.Debug("getting BLOB in file " + targetfile);
                SqlConnection conn = new SqlConnection(ConnectionString);
                SqlDataAdapter myDA = new SqlDataAdapter(sql, conn);
                SqlCommandBuilder myTableCB = new SqlCommandBuilder(myDA);
                DataSet myDS = new DataSet("MyBLOBs");
                Byte[] MyData = new Byte[0];

                myDA.Fill(myDS, "MyBLOBs");

                if (myDS.Tables["MyBLOBs"].Rows.Count > 0)
                {
                    DataRow myDR = myDS.Tables["MyBLOBs"].Rows[0];
                    MyData = (byte[])myDR[blobfield];

                    using (FileStream fs = new FileStream(targetfile, FileMode.Create, FileAccess.Write))
                    {
                        fs.Write(MyData, 0, MyData.Length);
                    }
                    ret = true;
                }
                else
                {
                    log.Error(" query returns no dataset");
                }
            }
            catch (System.Exception e)
            {
                log.Error("Error getting BLOB in file", e);
            }

            return ret;
        }

        public bool storeFileInBLOB(string sql, string blobfield, string srcfile)
        {
            bool ret = false;
            try
            {
                log.Debug("storing file " + srcfile + " in BLOB '" + blobfield + "'...");
                SqlConnection conn;
                
                // In transaction mode the adapter works on the transaction's connection, so the
                // update becomes part of that transaction.
                if (inTransactionMode)
                {
                    conn = this.qryTA.Connection;
                }
                else
                {
                    conn = new SqlConnection(ConnectionString);
                }
                SqlDataAdapter myDA = new SqlDataAdapter(sql, conn);
                if (inTransactionMode)
                {
                    // AARGH: setting transaction is usefull only if a new SqlConnection is created!
                    // it throws otherwise the error: ExecuteReader requires the command to 
                    // have a transaction when the connection assigned to the command is in a pending 
                    // local transaction. The Transaction property of the command has not been initialized
                    myDA.SelectCommand.Transaction = this.qryTA.transaction;
                }
                // SqlCommandBuilder derives the UPDATE from sql, so the select must return the
                // table's key columns; AddWithKey loads that key information during Fill.
                SqlCommandBuilder myTableCB = new SqlCommandBuilder(myDA);
                DataSet myDS = new DataSet("MyBLOBs");
                myDA.MissingSchemaAction = System.Data.MissingSchemaAction.AddWithKey;

                FileStream fs = new FileStream(srcfile, FileMode.Open, FileAccess.Read);
                // The whole file is held in memory before it is written to the row.
                Byte[] MyData = new Byte[fs.Length];
                fs.Read(MyData, 0, Convert.ToInt32(fs.Length));
                fs.Close();

                myDA.Fill(myDS, "MyBLOBs");
                // Exactly one row must match; with zero or several rows nothing is written and
                // false is returned.
                if (myDS.Tables["MyBLOBs"].Rows.Count == 1)
                {
                    DataRow myDR = myDS.Tables["MyBLOBs"].Rows[0];

                    myDR[blobfield] = MyData;
                    myDA.Update(myDS, "MyBLOBs");
                    ret = true;
                }
                else
                {
                    log.Error("storeFileInBLOB specify not exactly one row to set a BLOB.");
                    ret = false;

                }

                if (inTransactionMode)
                {
                    // we cannot commit here because the SqlConnection had been created outside of this function!!!
                }
                else
                {
                    // Outside a transaction the private connection is closed; inside one, the
                    // transaction's connection stays open for commit or rollback.
                    conn.Close();
                }
            }
            catch (System.Exception e)
            {
                log.Error("Error storing file " + srcfile + " in BLOB '" + blobfield + "'", e);
            }
            return ret;
        }

    }
}
