/*
 * Tracks the ids of calls that have ended, each stamped with the time it was recorded. After a
 * 60-second grace period it passes each id to CDCOCTI.removeCall. addIfNec records an id once.
 * removeOuttimed is meant to be called repeatedly and drops every expired entry, whether or not
 * the removal succeeded. Both methods take times from DateTime.Now, so ages are measured on the
 * local clock.
 */
using System;
using System.Collections.Generic;
using PelreRel.Domain.Entities;
using System.Reflection;


using log4net;

namespace PelreRel.Domain.Aggregates
{
    public class EndedCalls : List<EndedCall>
    {
        private static ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType); //Logger

        public EndedCalls()
            : base()
        {

        }

        public EndedCalls(IEnumerable<EndedCall> collection)
            : base()
        {
            this.AddRange(collection);
        }

        /// <summary>
        /// remove ended calls which are ended 60 seconds ago
        /// </summary>
        /// <returns></returns>
        public bool removeOuttimed()
        {
            bool res = false;

            try
            {
                // Expired entries are collected first and removed after the loop, because removing
                // from a List while a foreach enumerates it throws InvalidOperationException.
                List<EndedCall> toRemove = new List<EndedCall>();

                foreach (EndedCall ec in this)
                {
                    TimeSpan ts = DateTime.Now.Subtract(ec.callEnded);

                    // Strictly greater: an entry recorded at 10:00:00 and checked at 10:01:01 is
                    // 61 s old and expires, one checked at 10:01:00 is kept.
                    if (ts.TotalSeconds > 60) //check after 60 seconds
                    {
                        log.Warn("Call " + ec.callId + " has beend ended " + ts.TotalSeconds + " ago and will be removed...");
                        //remove call now
                        bool callRemoved = CDCOCTI.removeCall(ec.callId);

                        if (callRemoved)
                        {
                            log.Debug("Call " + ec.callId + " successfully removed after timeout");
                            res = true;
                        }
                        else
                        {
                            log.Debug("Call " + ec.callId + " can not be found (and be removed) after timeout");
                        }

                        // The entry is queued for removal even when removeCall found nothing, so
                        // an unknown call is dropped here and not retried.
                        toRemove.Add(ec); //remove so that it is not possible to uses again


                    }


                } //foreach

                //clear
                foreach (EndedCall ecr in toRemove)
                {
                    this.Remove(ecr);
                }

            }
            catch (Exception ex)
            {
                log.Error("Error removing outtimed ended calls", ex);
            }

            // True when at least one expired call was reported removed; false when none expired,
            // every removal failed, or an exception came first.
            return res;
        }

        /// <summary>
        /// add the callod if not already contained
        /// </summary>
        /// <param name="callid"></param>
        /// <returns></returns>
        public bool addIfNec(string callid)
        {
            bool res = false;

            try
            {
                bool exists = false;

                foreach (EndedCall ec in this)
                {
                    // Only the first record for an id counts, so a second end event for the same
                    // call does not restart its 60-second wait.
                    if (ec.callId == callid)
                    {
                        exists = true;
                        break;
                    }
                }

                if (!exists)
                {
                    EndedCall newCall = new EndedCall();
                    newCall.callId = callid;
                    newCall.callEnded = DateTime.Now;
                    this.Add(newCall);
                    res = true;
                }

            }
            catch (Exception ex)
            {
                log.Error("Error adding outtimed ended call",ex);
            }

            // True only when a new entry was added; a known id or an exception gives false.
            return res;
        }

    }
}
