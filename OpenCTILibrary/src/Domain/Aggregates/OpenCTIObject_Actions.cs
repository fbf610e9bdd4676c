/*
 * Collects call actions, finds one by string and logs them. The indexer returns the first action
 * whose call id, dialed number or caller number equals the key, or null if none matches. logMe and
 * getLogStr number each action from 1 and let the action render itself.
 */
using System;
using System.Collections.Generic;
using log4net;
using System.Reflection;
using System.Linq;
using OpenCTILibrary.Domain.Entities;
using System.Text;



namespace OpenCTILibrary.Domain.Aggregates
{
    [Serializable]
    public class OpenCTIObject_Actions : List<OpenCTIObject_Action>
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        public OpenCTIObject_Actions()
        {

        }

        public OpenCTIObject_Actions(IEnumerable<OpenCTIObject_Action> collection)
        {
            this.AddRange(collection);
        }

        public OpenCTIObject_Action this[String callIdORNumber]
        {
            get
            {
                // The ?. operators compare a call that has no dialed or caller number as null
                // instead of throwing.
                return (from o in this
                        where (o.Call.CallId == callIdORNumber || o.Call.DialedNumber?.Number == callIdORNumber || o.Call.CallerNumber?.Number == callIdORNumber)
                        select o).FirstOrDefault();
            }
        }

        public void logMe()
        {
            int cnt = 0;
            foreach (var obj in this)
            {
                obj.logMe((++cnt).ToString());
            }
        }

        public string getLogStr()
        {
            StringBuilder sb = new StringBuilder();
            int cnt = 0;
            foreach (var obj in this)
            {
                // A newline goes only between entries, so the text has no trailing line break, and
                // an empty list gives an empty string.
                if (cnt > 0) sb.Append(System.Environment.NewLine);
                sb.Append(obj.getLogStr((++cnt).ToString()));
            }
            return sb.ToString();
        }
    }
}
