/*
 * Wraps one SqlConnection, SqlCommand and SqlDataReader for a SQL text; SJQueries lends it out and
 * SJDBProperty drives it. A caller sets SQL, runs open for a reader or execSQL for a statement,
 * then calls close and setFree. Both runners reopen the connection when it is not open and attach
 * transaction while the parent is in transaction mode. startTA, commitTA and rollbackTA manage the
 * transaction on this query's own connection, and every method that may close the connection
 * checks the parent's inTransactionMode first.
 */
using System;
using log4net;
using System.Data.SqlClient;
using System.Data;

namespace PelteLin.NET {
	/// <summary>
    /// Database statement with object orientation
    /// </summary>
    public class SJQuery {

        virtual public String SQL {
            get {
                return sSQLStmt;
            }
            set {
                sSQLStmt = value;
            }
        }

        /// <summary>
        /// Holds the reader from the last open: null until open, and again after setFree.
        /// </summary>
        virtual public SqlDataReader ResultSet {
            get {
                return datareader;
            }
        }

        /// <summary>
        /// SJQueries sets a fresh command on each hand-out; outside transaction mode setFree leaves
        /// it null, so open and execSQL need a new one before they run.
        /// </summary>
        virtual public SqlCommand Statement {
            get {
                return cmd;
            }
            set {
                cmd = value;
            }
        }

        virtual public int State {
            get {
                return iState;
            }
            set {
                iState = value;
            }
        }

        /// <summary>
        /// SJQueries tests only for INUSE, so any other value counts as free.
        /// </summary>
        public const int CLOSED = 1;
        public const int OPENED = 2;
        public const int INUSE = 4;

        private int idx = -1;
        virtual public int Index {
            get {
                return idx;
            }
        }

        /// <summary>
        /// Replaced by open, execSQL and startTA whenever it is not open.
        /// </summary>
        private SqlConnection con = null;        ///< specific to this query
        virtual public SqlConnection Connection {
            get {

                return con;
            }
            set {
                con = value;
            }
        }
        /// <summary>
        /// Set by startTA, and attached to commands by open and execSQL while the parent is in
        /// transaction mode.
        /// </summary>
        public SqlTransaction transaction = null; ///< not so good to be public!

        private void InitBlock()
        {
            iState = 0;
        }

  // ------------- --------------------------------------------------------------
        public SJQuery(SJDBProperty dbp, int idx)
        {
            // The connection is created but not opened, and State starts as CLOSED.
            try
            {
                InitBlock();
                this.idx = idx;
                iState = CLOSED;
                dbpParent = dbp;
                con = new SqlConnection(dbpParent.ConnectionString);
                cmd = new SqlCommand();
            }
            catch (Exception ex)
            {
                log.Error("Error creating a SJQuery", ex);
                throw;
            }
        }
        /// <summary>
        /// Closes the reader and drops the command. Outside transaction mode the connection is
        /// closed and State becomes OPENED, so SJQueries can lend the query again. Inside a
        /// transaction the connection stays open, a new command is set and State is left as it is,
        /// which keeps the transaction's query INUSE. Errors are logged, not thrown.
        /// </summary>
        virtual public void setFree()
        {
            lock (this)
            {
                try
                {
                    if (datareader != null)
                    {
                        datareader.Close();
                        datareader = null;
                    }
                    if (cmd != null)
                    {
                        cmd = null;
                    }

                    if (!dbpParent.inTransactionMode)
                    {
                        // A Closed connection needs nothing; any other state, such as Broken,
                        // still gets a Close attempt whose failure is only logged.
                        if (con.State == ConnectionState.Open)
                        {
                            con.Close();
                        }
                        else if (con.State == ConnectionState.Closed)
                        {
                            // everything allright
                        }
                        else
                        {
                            log.Warn("SJQuery(" + idx + "): Connection to close is in state " + con.State + ". Trying to close...");
                            try
                            {
                                con.Close();
                            }
                            catch (Exception ex)
                            {
                                log.Error("SJQuery(" + idx + "): Closing connection in non-open state failed.", ex);
                            }
                        }
                        State = OPENED;
                    }
                    else
                    {
                        Statement = new SqlCommand();
                        log.Debug("SJQuery(" + idx + "): In Transaction. Connection stays open.");
                    }
                }
                catch (Exception ex)
                {
                    log.Error("SJQuery.setFree failed.", ex);
                }
            }
        }

        // new for transaction
        public virtual void startTA()
        {
            try
            {
                log.Debug("SJQuery(" + idx + "): Opening new connection to start a transaction...");
                // A new, opened connection replaces the one SJQueries supplied, and the
                // transaction begins on it.
                con = new SqlConnection(dbpParent.ConnectionString);
                con.Open();
                transaction = con.BeginTransaction();
            }
            catch (System.Exception e)
            {
                log.Error("Error at starting transaction.", e);
                throw;
            }
        }

        public virtual void commitTA()
        {
            try
            {
                transaction.Commit();
                // Cleared before the connection closes and before SJDBProperty.commit calls
                // setFree, so setFree takes the non-transaction path and releases this query.
                dbpParent.inTransactionMode = false;
                if (con.State == ConnectionState.Open)
                {
                    log.Debug("SJQuery(" + idx + "): Closing an open connection after commiting the transaction...");
                    con.Close();
                }
            }
            catch (System.Exception e)
            {
                log.Error("Error at commiting transaction.", e);
                throw;
            }
        }

        public virtual void rollbackTA()
        {
            try
            {
                // As in commitTA, inTransactionMode is cleared only after the rollback succeeds;
                // if Rollback throws, the flag is left for the caller to clear.
                transaction.Rollback();
                dbpParent.inTransactionMode = false;
                if (con.State == ConnectionState.Open)
                {
                    log.Debug("SJQuery(" + idx + "): Closing an open connection after rollback of the transaction...");
                    con.Close();
                }
            }
            catch (System.Exception e)
            {
                log.Error("Error at transaction Rollback.", e);
                throw;
            }
        }

        /// <summary>
        /// executes SQL query from sSQL
        /// </summary>
        public virtual void execSQL()
        {
                execSQL(-1);
        }

        /// <summary>
        /// A negative timeout keeps SqlCommand's default of 30 seconds, and 0 means no limit. The
        /// connection stays open afterwards until close or setFree.
        /// </summary>
        public virtual void execSQL(int commandTimeOutInSeconds)
        {
            if (con.State != ConnectionState.Open)
            {
                con = new SqlConnection(dbpParent.ConnectionString);
                con.Open();
            }
            cmd.Connection = con;
            if (dbpParent.inTransactionMode)
            {
                cmd.Transaction = transaction;
            }

            cmd.CommandText = sSQLStmt;
            if (commandTimeOutInSeconds >= 0)
            {
                cmd.CommandTimeout = commandTimeOutInSeconds;
            }
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// open SQL query, has to be closed finally by close() or setFree()
        /// </summary>
        public virtual void open()
        {
                // The reader stays open on the connection, so close or setFree must follow before
                // another reader can run on it, unless multiple active result sets are enabled. A
                // null cmd is only logged, and the next use of cmd throws NullReferenceException.
                if (cmd == null)
                {
                    log.Error(" statement is NULL!");
                }
                if (log.IsDebugEnabled)
                {
                    log.Debug(" executing Query '" + sSQLStmt + "'...");
                }

                if (con.State != ConnectionState.Open)
                {
                    con = new SqlConnection(dbpParent.ConnectionString);
                    con.Open();
                }
                cmd.Connection = con;

                cmd.CommandText = sSQLStmt;
                if (dbpParent.inTransactionMode)
                {
                    cmd.Transaction = transaction;
                }
                datareader = cmd.ExecuteReader();
        }

        /// <summary>
        /// closes squery but not the connection if a transaction mode is running
        /// </summary>
        public virtual void close()
        {
                // Outside transaction mode the connection is closed as well. The command is kept,
                // so the same query can be opened again before setFree.
                if (datareader != null)
                {
                    if (!datareader.IsClosed)
                    {
                        datareader.Close();
                    }
                }
                if (!dbpParent.inTransactionMode)
                {
                    if (con.State == ConnectionState.Open)
                    {
                        con.Close();
                    }
                }
        }

        private int iState;
        private static ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private SJDBProperty dbpParent;
        private SqlCommand cmd = null;
        private SqlDataReader datareader = null;
        private string sSQLStmt;


    }
}
