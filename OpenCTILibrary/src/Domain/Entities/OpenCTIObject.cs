/*
 * Pairs a head with a list of actions and renders them for logging; the constructor creates both
 * empty. logMe writes the head and each action as debug lines between separator lines, while
 * getLogStr joins the same parts into one string.
 */
using System;
using log4net;
using System.Reflection;
using OpenCTILibrary.Domain.Aggregates;

namespace OpenCTILibrary.Domain.Entities
{
    [Serializable]
    public class OpenCTIObject
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private OpenCTIObject_Head head;
        private OpenCTIObject_Actions actions;

        public OpenCTIObject_Head Head
        {
            get { return head; }
            set { head = value; }
        }

        public OpenCTIObject_Actions Actions
        {
            get { return actions; }
            set { actions = value; }
        }

        public OpenCTIObject()
        {
            this.Head = new OpenCTIObject_Head();
            this.Actions = new OpenCTIObject_Actions();
        }


        public void logMe(string txt)
        {
            log.Debug("- - - - OpenCTIObject " + txt);
            this.Head.logMe();
            this.Actions.logMe();
            log.Debug("- - - - - - - - - - - - - -");
        }

        public string getLogStr(string txt)
        {
            // Actions.getLogStr puts newlines between actions, so this string spans several lines
            // when there is more than one action.
            return "OpenCTIObject " + txt + " " + this.Head.getLogStr() + " " + this.Actions.getLogStr();
        }

    }
}
