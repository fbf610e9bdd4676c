/*
 * Holds process-wide call state in two static members: the current OpenCTIObject, whose Actions
 * carry the calls in progress, and CallHistory, a list of finished calls. Lookups search the
 * actions first and then the history, and return the first match or null. getCallHistory trims the
 * history to its newest entries.
 */
using OpenCTILibrary.Domain.Entities;
using System.Web.Script.Serialization;
using OpenCTILibrary.Domain.Aggregates;
using log4net;

namespace OpenCTILibrary.Domain.Services
{
    public static class OpenCTIService
    {
        #region Variables

        public static OpenCTIObject OpenCTIObject = new OpenCTIObject();
        public static OpenCTIObject_Calls CallHistory = new OpenCTIObject_Calls();
        /// <summary>
        /// Builds a fresh object on each read with only Head and Actions taken from OpenCTIObject;
        /// any other members keep their defaults.
        /// </summary>
        public static OpenCTIObject SmallOpenCTIObject
        {
            get { return new OpenCTIObject() { Head = OpenCTIObject.Head, Actions = OpenCTIObject.Actions, }; }
        }
        #endregion

        #region Public Methods

        #region Query Methods
        public static OpenCTIObject_Call getCallByID(string callID)
        {
            // Incoming/Outgoing Calls
            foreach (OpenCTIObject_Action x in OpenCTIObject.Actions)
            {
                // This is an exact, case-sensitive string comparison, and the first matching
                // action wins, so a call in progress shadows a history entry with the same ID.
                if (x.Call.CallId == callID)
                {
                    return x.Call;
                }
            }

            // History
            foreach (OpenCTIObject_Call x in CallHistory)
            {
                if (x.CallId == callID)
                {
                    return x;
                }
            }

            return null;
        }

        public static OpenCTIObject_Action getActionByCallID(string callID)
        {
            return getActionByCallID(OpenCTIObject.Actions, callID);
        }

        /// <summary>
        /// Searches the given list rather than OpenCTIObject.Actions; null means that no action's
        /// call has that ID.
        /// </summary>
        public static OpenCTIObject_Action getActionByCallID(OpenCTIObject_Actions actions, string callID)
        {
            foreach (OpenCTIObject_Action x in actions)
            {
                if (x.Call.CallId == callID)
                {
                    return x;
                }
            }

            return null;
        }

        public static OpenCTIObject_Action getActionByNumber(string number)
        {
            foreach (OpenCTIObject_Action x in OpenCTIObject.Actions)
            {
                // Matches on the caller's full Number only; DialedNumber is not checked.
                if (x.Call.CallerNumber.Number == number)
                {
                    return x;
                }
            }

            return null;
        }

        public static OpenCTIObject_Calls getCallHistory(int length)
        {
            // Walks backwards from the last entry: with 10 calls and length 3, i runs 9, 8, 7, so
            // the result is newest first. When the history is no longer than length, the stored
            // list itself is returned in its own order, not a copy.
            if (CallHistory.Count > length)
            {
                OpenCTIObject_Calls history = new OpenCTIObject_Calls();
                for (int i = CallHistory.Count - 1; i >= CallHistory.Count - length; i -= 1)
                {
                    history.Add(CallHistory[i]);
                }
                return history;
            }
            else
            {
                return CallHistory;
            }
        }
        #endregion
        #endregion
    }
}
