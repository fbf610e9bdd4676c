/*
 * A registry of CountHelper objects keyed by a case-insensitive id, where looking up an unknown id
 * creates and stores a new helper. Each wrapper method resolves the helper through that indexer
 * and forwards to the CountHelper method of the same name, so callers can drive many named
 * stopwatches and counters by id without holding references.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using log4net;


namespace PelteLin.NET
{

    //*******************************************************************************
    //List with CountHelper objects
    //*******************************************************************************
    public class CountHelpers : List<CountHelper>
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);


        /// <summary>
        /// Linear search comparing lower-cased ids, so "Import" and "import" are the same helper;
        /// with no match a new CountHelper is created, appended and returned, so the getter never
        /// returns null but can grow the list.
        /// </summary>
        public new CountHelper this[String id]
        {
            get
            {
                for (int z = 0; z < Count; z++)
                {
                    if (this[z].Id.ToLower() == id.ToLower()) { return this[z]; }
			    }
                CountHelper ch = new CountHelper(id);
                Add(ch);
                return ch;
            }
        }

        /// <summary>
        /// Every wrapper goes through the indexer, so even read-only calls such as GetDuration or
        /// GetStart on an unknown id register a new, unstarted helper and return its default values
        /// (zero or MinValue).
        /// </summary>
        public void SetCounter(String helperid, String counterid, int val) { CountHelper ch = this[helperid]; ch.SetCounter(counterid, val);}
        public int IncrementCounter(String helperid, String counterid) { CountHelper ch = this[helperid]; return ch.IncrementCounter(counterid); }
        public int GetCounter(String helperid, String counterid) { CountHelper ch = this[helperid]; return ch.GetCounter(counterid); }
        public void Start(String helperid, String infotext) { CountHelper ch = this[helperid]; ch.Start(infotext); }
        public void Split(String helperid, String infotext) { CountHelper ch = this[helperid]; ch.Split(infotext); }
        public void End(String helperid) { CountHelper ch = this[helperid]; ch.End(); }
        public DateTime GetStart(String helperid) { CountHelper ch = this[helperid]; return ch.GetStart(); }
        public DateTime GetEnd(String helperid) { CountHelper ch = this[helperid]; return ch.GetEnd(); }
        public TimeSpan GetDurationSinceLastSplit(String helperid) { CountHelper ch = this[helperid]; return ch.GetDurationSinceLastSplit(); }
        public TimeSpan GetDuration(String helperid) { CountHelper ch = this[helperid]; return ch.GetDuration(); }

    }

}
