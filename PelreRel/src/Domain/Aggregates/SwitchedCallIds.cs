/*
 * Maps between two ids for the same call: a string id (callIdSF) and an integer TAPI id, each
 * entry also carrying an OpenCTIObject_Action. Every lookup is a linear scan in list order. When
 * nothing matches it returns -1, an empty string or null. Nothing here adds or removes entries.
 * The list is changed only through the inherited List methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PelreRel.Domain.Entities;
using System.Reflection;


using log4net;
using OpenCTILibrary.Domain.Entities;

namespace PelreRel.Domain.Aggregates
{
    public class SwitchedCallIds : List<SwitchedCallId>
    {
        private static ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType); //Logger

        public SwitchedCallIds()
            : base()
        {

        }

        public SwitchedCallIds(IEnumerable<SwitchedCallId> collection)
            : base()
        {
            this.AddRange(collection);
        }

        /// <summary>
        /// find and return the TAPI ID for a given SF One Call ID
        /// </summary>
        /// <param name="callid_sf"></param>
        /// <returns></returns>
        public int getTAPICallIdFor(string callid_sf)
        {
            // -1 means no entry holds the given string id; the first matching entry wins if
            // several do.
            int res = -1;

            foreach (SwitchedCallId s in this)
            {
                if (s.callIdSF == callid_sf)
                {
                    res = s.callIdTAPI;
                    break;
                }
            }

            return res;
        }

        public string getSFCallIdFor(int callid_tapi)
        {
            // An empty string means no entry holds the given TAPI id.
            string res = string.Empty;

            foreach (SwitchedCallId s in this)
            {
                if (s.callIdTAPI == callid_tapi)
                {
                    res = s.callIdSF;
                    break;
                }
            }

            return res;
        }

        /// <summary>
        /// find and return the a SwitchedCallId for the given callids
        /// </summary>
        /// <param name="tapi_callid"></param>
        /// <param name="sf_callid"></param>
        /// <returns></returns>
        public SwitchedCallId getSwitchedCallId(int tapi_callid, string sf_callid)
        {
            SwitchedCallId res = null;

            // The match is on the TAPI id alone; the string id only chooses the log message. With
            // an entry (5, "A"), a call with (5, "B") logs a warning and still returns that entry,
            // whose callIdSF stays "A".
            foreach (SwitchedCallId s in this)
            {
                if (s.callIdTAPI == tapi_callid)
                {
                    if (s.callIdSF == sf_callid)
                    {
                        log.Debug("Switch from managed CallId " + sf_callid + " to TAPI CallId " + tapi_callid + " already exists");
                        res = s;
                    }
                    else
                    {
                        log.Warn("Switch to TAPI CallId " + s.callIdTAPI + " found. But the managed CallID " + s.callIdSF + " seems to have changed to " + sf_callid);
                        res = s;
                    }

                    break;
                }
            }

            return res;
        }

        /// <summary>
        /// returns the  Action for the given TAPI-Callid or null
        /// </summary>
        /// <param name="tapi_callid"></param>
        /// <returns></returns>
        public OpenCTIObject_Action getActionForTAPICallId(int tapi_callid)
        {
            OpenCTIObject_Action res = null;

            // Unlike the other lookups, an entry whose action is null does not end the scan. A
            // later entry with the same TAPI id and a non-null action is still returned, and null
            // comes back only when no such entry exists.
            foreach (SwitchedCallId s in this)
            {
                if (s.callIdTAPI == tapi_callid)
                {
                    if (s.action != null)
                    {
                        log.Debug("Found and use Action " + s.action.Call.CallId + "  for TAPI CallId " + tapi_callid + "...");
                        res = s.action;
                        break;
                    }
                    else
                    {
                        log.Error("NULL Action in managed Switched CallIds for TAPI CallId " + tapi_callid);
                    }
                }
            }

            return res;
        }

    }
}
