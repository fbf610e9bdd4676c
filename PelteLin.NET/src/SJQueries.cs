/*
 * Pools SJQuery objects for one SJDBProperty in an ArrayList. The constructor pre-creates
 * MINSJQUERIES of them, and the SJQuery getter hands out the next one not marked INUSE, searching
 * as a ring after the last one given and growing the list up to MAXSJQUERIES. A query becomes
 * available again when SJQuery.setFree changes its State from INUSE, which happens only outside
 * transaction mode.
 */
using System;
using System.Collections;
using System.Data.SqlClient;

using log4net;

namespace PelteLin.NET {
	/// <summary>
	/// developer-side view of the connections for accessing the database (set of connectionProperty with reserve mechanism)
	/// </summary>
	public class SJQueries : ArrayList {
		virtual public SJQuery SJQuery {
            get
            {
                // Each hand-out gets a fresh, unopened SqlConnection and a new SqlCommand, because
                // setFree drops the command. Example with three queries and lastqry 0: positions
                // 1, 2 and 0 are tried in that order; the first call starts at 0 because lastqry
                // is -1.
                lock (lock_SJQueryObject)
                {
                    // find a free SJQuery:
                    SJQuery qry = null;
                    int i;
                    for (i = 0; i < Count; i++)
                    {
                        // look at next first
                        int next = (lastqry + i + 1) % Count;
                        SJQuery q = ((SJQuery)this[next]);
                        if (q.State != SJQuery.INUSE)
                        {
                            q.State = SJQuery.INUSE;
                            qry = q;

                            // remember last position is ring:
                            lastqry = next;

                            qry.Connection = new SqlConnection(dbp.ConnectionString);
                            qry.Statement = new SqlCommand();

                            break;
                        }
                        else
                        {
                            log.Debug(" SJQuery (" + next + ") is already used...");
                        }
                    }

                    // no free SJQuery available: create a new one!!!
                    if (qry == null)
                    {

                        log.Info("  no free SJQuery found...");
                        // A new query gets index Count, which is its position in the list; past
                        // the limit PelteLinException is thrown instead of returning null.
                        if (Count < PelteLinConstants.MAXSJQUERIES)
                        {
                            log.Info("    create a new SJQuery (" + (Count + 1) +")...");
                            qry = new SJQuery( dbp, Count);  // der Index bezieht sich auf die einmal angelegten elemente
                            qry.State = SJQuery.INUSE;
                            this.Add(qry);
                            lastqry = Count - 1;
                        }
                        else
                        {
                            log.Error("  limit (" + PelteLinConstants.MAXSJQUERIES + ") exceeded.");
                            throw new PelteLinException("Can not create new SJQuery. Too many in use!");
                        }
                    }

                    if (qry == null)
                    {
                        log.Error("no SJQuery to return!");
                    }
                    return qry;
                }
            }
        }

        private object lock_SJQueryObject = new Object(); 
		/// <summary>
		/// database property for the queries
		/// </summary>
		private SJDBProperty dbp;

        /// <summary>
        /// Position last handed out, or -1 before the first hand-out.
        /// </summary>
        private int lastqry = -1;

        private void InitBlock()
        {
        }

        /// <summary>
        /// constructor to derive a clean SJQueries object
        /// </summary>
        /// <param name="dbp"></param>
		public SJQueries(SJDBProperty dbp)
		{
			InitBlock();
			this.dbp = dbp;
			
			int i;
			// Pre-created queries start CLOSED, which the getter treats as free.
			for (i = 0; i < PelteLinConstants.MINSJQUERIES; i++)
			{
				SJQuery qry = new SJQuery(this.dbp, i);
                Add(qry);
            }
		}

        /// <summary>
        /// Releases every query in the list, including ones other callers are still using.
        /// </summary>
        public void setFree()
        {
            int i;
            for (i = 0; i < this.Count; i++)
            {
                (this[i] as SJQuery).setFree();
            }
        }
		
		private static ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
	}
}
