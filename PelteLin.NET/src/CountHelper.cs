/*
 * A named stopwatch with start, split and end timestamps plus a set of named integer counters,
 * reporting progress through log4net debug messages. Timestamps use DateTime.MinValue to mean "not
 * set", and GetDuration and GetDurationSinceLastSplit work out their result from which of start,
 * last split and end are set. The intended order is Start, any number of Split calls, then End;
 * Split or End before any Start only logs a warning. Counters live in a CounterItems list that
 * creates a counter the first time its name is used.
 */
using System;
using System.Reflection;
using log4net;


namespace PelteLin.NET
{
    //*******************************************************************************
    //Count and stopwatch helper
    //*******************************************************************************
    public class CountHelper
    {
       private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

       public String Id = string.Empty;
       /// <summary>
       /// MinValue means Start was never called; once set it is never cleared again, so the helper
       /// counts as started from then on.
       /// </summary>
       protected DateTime startTime = DateTime.MinValue;
       /// <summary>
       /// Time of the most recent Split, or MinValue when no split has happened since the last
       /// Start or End; in that case split intervals are measured from startTime.
       /// </summary>
       protected DateTime lastSplitTime = DateTime.MinValue;
       protected String lastSplitTimeInfo = "";
       protected String actioninfo = "";
       /// <summary>
       /// MinValue while a measurement is running or before the first End.
       /// </summary>
       protected DateTime endTime = DateTime.MinValue;
       protected int itemsToIgnore = 0;
       protected int itemsToUpdate = 0;
       protected int itemsToCreate = 0;
       protected int itemsToDelete = 0;
       /// <summary>
       /// Counters are created on demand by name through the CounterItems indexer.
       /// </summary>
       protected CounterItems counteritems = new CounterItems();

       public CountHelper(String helperid)
        {
            this.Id = helperid;
            log.Debug("CountHelper " + this.Id + " was created.");
        }

        public void Start(String infotext)
        {
            // Because startTime is never reset, every Start after the first one calls End before
            // restarting, which logs an end for the previous measurement.
            if (startTime != DateTime.MinValue) { log.Debug("Time measurement of CountHelper " + this.Id + " already running. Ending..."); End(); }
            this.actioninfo = infotext;
            // Clearing endTime puts the helper back into the running state that GetDuration and
            // GetDurationSinceLastSplit test for.
            this.endTime = DateTime.MinValue;
            this.startTime = System.DateTime.Now;
            this.lastSplitTime = DateTime.MinValue;
            this.lastSplitTimeInfo = "";
            log.Debug("Time measurement of CountHelper " + this.Id + " started for '" + this.actioninfo + "'...");
        }

        public void Split(String infotext)
        {
            if (startTime != DateTime.MinValue)
            {
                // Both durations are read before lastSplitTime is updated, so "since split" covers
                // the interval this split closes; e.g. start at 0 s, split A at 2 s and split B at
                // 5 s make B log 5 s since start and 3 s since split 'A'.
                log.Debug("Time measurement of CountHelper " + this.Id + " - Split time '" + infotext + "' for '" + actioninfo + "': " + GetDuration() + " since start, " + GetDurationSinceLastSplit() + " since split '" + lastSplitTimeInfo + "'");
                this.lastSplitTime = System.DateTime.Now; this.lastSplitTimeInfo = infotext;
            }
            else { log.Warn("Time measurement of CountHelper " + this.Id + " not started yet!"); }
        }

        public void End()
        {
            if (startTime != DateTime.MinValue)
            {
                log.Debug("Time measurement of CountHelper " + this.Id + " ended for '" + this.actioninfo + "' after " + GetDuration() + ".");
                // Clearing the split state, together with setting endTime, makes later
                // GetDurationSinceLastSplit calls return zero until the next Start.
                this.lastSplitTime = DateTime.MinValue;
                this.endTime = System.DateTime.Now; this.lastSplitTimeInfo = "";
            }
            else { log.Warn("Time measurement of CountHelper " + this.Id + " not started yet!");}
        }

        public DateTime GetStart()
        {
            return startTime;
        }

        public DateTime GetEnd()
        {
            return endTime;
        }

        public TimeSpan GetDurationSinceLastSplit()
        {
            TimeSpan ts = TimeSpan.Zero;
            // Only a running measurement (started and not ended) has a split duration; without a
            // split it falls back to the start time, otherwise the result is zero.
            if (endTime == DateTime.MinValue && startTime != DateTime.MinValue)
            {
                if (lastSplitTime == DateTime.MinValue) { ts = System.DateTime.Now - startTime; }
                else { ts = System.DateTime.Now - lastSplitTime; }
            }
            else { ts = TimeSpan.Zero; }
            return ts;
        }

        public TimeSpan GetDuration()
        {
            TimeSpan ts = TimeSpan.Zero;

            // Four cases by which timestamps are set: neither gives zero, started only gives time
            // elapsed until now, ended without a start gives zero, and both give the fixed span,
            // e.g. start 10:00:00 and end 10:00:05 give 5 seconds.
            if (endTime == DateTime.MinValue && startTime == DateTime.MinValue)
            {
                ts = TimeSpan.Zero;
            }
            else
            {
                if (endTime == DateTime.MinValue && startTime != DateTime.MinValue)
                {
                    ts = System.DateTime.Now - startTime;
                }
                else
                {
                    if (endTime != DateTime.MinValue && startTime == DateTime.MinValue)
                    {
                        ts = TimeSpan.Zero;
                    }
                    else
                    {
                        ts = endTime - startTime;
                    }
                }
            }

            return ts;
        }


        /// <summary>
        /// An unknown counter id is created by the CounterItems indexer, so setting a new name adds
        /// it rather than failing.
        /// </summary>
        public void SetCounter(String counterid, int val)
        {
            CounterItem citem = this.counteritems[counterid];
            citem.value = val;
            log.Debug("Counter " + counterid + " of CountHelper " + Id + " was set to " + val + ".");
        }

        /// <summary>
        /// Returns the value after incrementing; an unknown id starts at 0 and so returns 1.
        /// </summary>
        public int IncrementCounter(String counterid)
        {
            CounterItem citem = this.counteritems[counterid];
            citem.Inc();
            return citem.value;
        }

        /// <summary>
        /// Reading an unknown id adds it to the list with value 0 and returns 0.
        /// </summary>
        public int GetCounter(String counterid)
        {
            CounterItem citem = this.counteritems[counterid];
            return citem.value;
        }
    }

}
