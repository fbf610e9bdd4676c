/*
 * Describes one action on a call: a perform code, the call it targets and free-form parameters.
 * The constructor supplies an empty call and an empty dictionary, so both are non-null until
 * replaced. Both log methods print the caller's label and the perform code, then append the call's
 * own output with an empty label.
 */
using System;
using System.Collections.Generic;
using log4net;
using System.Reflection;

namespace OpenCTILibrary.Domain.Entities
{
    [Serializable]
    public class OpenCTIObject_Action
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private int perform;
        private OpenCTIObject_Call call;
        private Dictionary<String, String> parameters;

        public int Perform
        {
            get { return perform; }
            set { perform = value; }
        }

        public OpenCTIObject_Call Call
        {
            get { return call; }
            set { call = value; }
        }

        public Dictionary<String, String> Params
        {
            get { return parameters; }
            set { parameters = value; }
        }

        public OpenCTIObject_Action()
        {
            this.Call = new OpenCTIObject_Call();
            Params = new Dictionary<String, String>();
        }

        public void logMe(string txt)
        {
            log.Debug("--- Action " + txt + " (Perform " + this.Perform + ")");
            Call.logMe("");
        }

        /// <summary>
        /// OpenCTIObject_Actions.getLogStr passes a 1-based index as txt, which gives text such as
        /// "Action 2 (Perform 7) " followed by the call's text.
        /// </summary>
        public string getLogStr(string txt)
        {
            return "Action " + txt + " (Perform " + this.Perform + ") " + Call.getLogStr("");
        }


    }
}
