/*
 * Lists calls and looks one up by string. The indexer returns the first call in list order whose
 * call id, dialed number or caller number equals the key, or null when none matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OpenCTILibrary.Domain.Entities;
using OpenCTILibrary.Impl;
using log4net;



namespace OpenCTILibrary.Domain.Aggregates
{
    public class OpenCTIObject_Calls : List<OpenCTIObject_Call>
    {

        public OpenCTIObject_Calls()
        {

        }

        public OpenCTIObject_Calls(IEnumerable<OpenCTIObject_Call> collection)
        {
            this.AddRange(collection);
        }

        public OpenCTIObject_Call this[String callIdORNumber]
        {
            get
            {
                return (from o in this
                        where (o.CallId == callIdORNumber || o.DialedNumber?.Number == callIdORNumber || o.CallerNumber?.Number == callIdORNumber)
                        select o).FirstOrDefault();
            }
        }

    }
}
