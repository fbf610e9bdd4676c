using System.Collections.Generic;
using PelreRel.Domain.Entities;


using log4net;

namespace PelreRel.Domain.Aggregates
{
    /// <summary>
    /// Plain list of DALRIVIKCall entries; the second constructor copies the given sequence into a
    /// new list.
    /// </summary>
    public class DALRIVIKCalls : List<DALRIVIKCall>
    {
        public DALRIVIKCalls()
            : base()
        {

        }

        public DALRIVIKCalls(IEnumerable<DALRIVIKCall> collection)
            : base()
        {
            this.AddRange(collection);
        }
    }
}
