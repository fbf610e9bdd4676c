/*
 * Models a command that has a random id and a creation timestamp, and decides when it has expired.
 * The constructor stores the creation time as an 's' format string. Both isObsolete overloads
 * parse that string back and compare the elapsed time with
 * OpenCTIBasics.SECONDS_UNTIL_COMMAND_IS_OBSOLETE. One overload first shifts the creation time by
 * a delta and reports the times in obsoleteInfo.
 */
using System;
using log4net;
using System.Reflection;
using System.Collections.Generic;
using OpenCTILibrary.Impl;

namespace OpenCTILibrary.Domain.Entities
{
    public class OpenCTICommand
    {
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private int commandId;
        private int perform;
        private String number;
        private String objectId;
        private String objectName;
        private String objectType;
        private String callId;
        private String created;
        private Dictionary<String, String> parameters;

        /// <summary>
        /// Perform codes read by the connector (OpenCTIBasics.COMMAND_*).
        /// </summary>
        public enum performTypes
        {
            reloadSettings = 7
        }

        public int CommandId
        {
            get { return commandId; }
            set { commandId = value; }
        }

        public int Perform
        {
            get { return perform; }
            set { perform = value; }
        }

        public String Number
        {
            get { return number; }
            set { number = value; }
        }

        public String ObjectId
        {
            get { return objectId; }
            set { objectId = value; }
        }

        public String ObjectName
        {
            get { return objectName; }
            set { objectName = value; }
        }
        public String ObjectType
        {
            get { return objectType; }
            set { objectType = value; }
        }
        public String CallId
        {
            get { return callId; }
            set { callId = value; }
        }
        public String Created
        {
            get { return created; }
            set { created = value; }
        }
        public Dictionary<String, String> Params
        {
            get { return parameters; }
            set { parameters = value; }
        }

		public OpenCTICommand() {
			// CommandId is a random value from 0 to 99999998. Number, CallId and Params stay null
			// until they are set.
			Random rand = new Random();
			CommandId = rand.Next(99999999);
			// Local time without an offset, which both isObsolete overloads parse back with the
			// same "s" format.
			Created = DateTime.Now.ToString("s");
			ObjectId = string.Empty;
			ObjectName = string.Empty;
			ObjectType = string.Empty;
		}

		public Boolean isObsolete(TimeSpan delta, ref string obsoleteInfo) {
			bool rtrn = false;
			try {
				DateTime created = DateTime.ParseExact(Created, "s", System.Globalization.CultureInfo.CurrentCulture);
				obsoleteInfo = "CommandCreateTime is " + created.ToString("yyyy-MM-dd HH:mm:ss") + " with delta " + delta.ToString(@"h'h 'mm'm 'ss's'");
				// With delta 1h and a limit of S seconds, a command created at 10:00:00 becomes
				// obsolete once the current time passes 10:00:00 plus 1h plus S seconds.
				DateTime mainDate = created.Add(delta);
				TimeSpan diff = DateTime.Now.Subtract(mainDate);
				if (diff.TotalSeconds > OpenCTIBasics.SECONDS_UNTIL_COMMAND_IS_OBSOLETE) { // actually 8 sec delta is default, but configurable with delta argument
					rtrn = true;
				}
			} catch (Exception ex) {
				log.Error("Error detemining if command is obsolete", ex);
			}
			return rtrn;
		}
		/// <summary>
		/// Same test with no delta: the command is obsolete once more than
		/// SECONDS_UNTIL_COMMAND_IS_OBSOLETE seconds have passed since Created.
		/// </summary>
		public Boolean isObsolete() {
			bool rtrn = false;
			try {
				DateTime created = DateTime.ParseExact(Created, "s", System.Globalization.CultureInfo.CurrentCulture);
				TimeSpan diff = DateTime.Now.Subtract(created);
				if (diff.TotalSeconds > OpenCTIBasics.SECONDS_UNTIL_COMMAND_IS_OBSOLETE) {
					rtrn = true;
				}
			} catch (Exception ex) {
				log.Error("Error detemining if command is obsolete", ex);
			}
			return rtrn;

		}

	}
}
