/*
 * Holds one call's data as a serializable object and turns it into text for logging. The data
 * covers the call id, the caller and dialed number objects, the who and what id, name and type
 * fields, transfer flags, historicised flag, direction and a string-to-string parameter map. logMe
 * writes one debug line per field, SmallInfo builds a one-line summary that depends on the
 * direction, and getLogStr puts a prefix before that summary and adds ids and flags.
 * GenerateMirageCallId is static: it reads a call and a username and joins the call id, the other
 * party's digits, the current minute and the part of the username before '@' into one id with
 * dashes between the parts.
 */
using System;
using System.Collections.Generic;
using OpenCTILibrary.Impl;
using System.Text;
using log4net;
using System.Reflection;

namespace OpenCTILibrary.Domain.Entities
{
    /// <summary>
    /// The runtime serializes the instance fields, so the number objects held in CallerNumber and
    /// DialedNumber must themselves be serializable; the static logger is not serialized.
    /// </summary>
    [Serializable]
    public class OpenCTIObject_Call
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private String callId;
        private OpenCTIObject_Number callerNumber;
        private OpenCTIObject_Number dialedNumber;
        private String whoId;
        private String whoName;
        private String whoType;
        private String whatId;
        private String whatName;
        private String whatType;
        private Boolean isOnTransfer;
        private Boolean isOnOneStepTransfer;
        private String transferedTo;
        private String dialedSFNumber;
        private Boolean historicised;
        /// <summary>
        /// SmallInfo, getLogStr and GenerateMirageCallId compare this value against the
        /// CallDirection constants; the constructor leaves it at 0.
        /// </summary>
        private int callDirection;
        private Dictionary<String, String> parameters;

        public String CallId
        {
            get { return callId; }
            set { callId = value; }
        }

        public OpenCTIObject_Number CallerNumber
        {
            get { return callerNumber; }
            set { callerNumber = value; }
        }

        public OpenCTIObject_Number DialedNumber
        {
            get { return dialedNumber; }
            set { dialedNumber = value; }
        }

        public String WhoId
        {
            get { return whoId; }
            set { whoId = value; }
        }
        public String WhoName
        {
            get { return whoName; }
            set { whoName = value; }
        }
        public String WhoType
        {
            get { return whoType; }
            set { whoType = value; }
        }
        public String WhatId
        {
            get { return whatId; }
            set { whatId = value; }
        }
        public String WhatName
        {
            get { return whatName; }
            set { whatName = value; }
        }
        public String WhatType
        {
            get { return whatType; }
            set { whatType = value; }
        }
        public Boolean IsOnTransfer
        {
            get { return isOnTransfer; }
            set { isOnTransfer = value; }
        }
        public Boolean IsOnOneStepTransfer
        {
            get { return isOnOneStepTransfer; }
            set { isOnOneStepTransfer = value; }
        }
        public String TransferedTo
        {
            get { return transferedTo; }
            set { transferedTo = value; }
        }
        public String DialedSFNumber
        {
            get { return dialedSFNumber; }
            set { dialedSFNumber = value; }
        }
        public Boolean Historicised
        {
            get { return historicised; }
            set { historicised = value; }
        }

        public int CallDirection
        {
            get { return callDirection; }
            set { callDirection = value; }
        }

        public Dictionary<String, String> Params
        {
            get { return parameters; }
            set { parameters = value; }
        }

        /// <summary>
        /// Params starts as an empty dictionary so entries can be added without a null check; the
        /// number objects and ids stay null and CallDirection stays 0 until set.
        /// </summary>
        public OpenCTIObject_Call()
        {
            this.Historicised = false;
            this.IsOnTransfer = false;
            this.Params = new Dictionary<String, String>();
        }

        /// <summary>
        /// The first line gets its direction text from OpenCTIBasics.GetCallDirectionAsText, each
        /// number object logs itself under a Caller or Dialed label, and the transfer flags,
        /// Historicised and the raw CallDirection value are written every time.
        /// </summary>
        public void logMe(string txt)
        {
            // Only the WhoId and WhatId checks below gate the name and type lines, so those print
            // even when the name or type is empty, as long as the id is set.
            log.Debug(OpenCTIBasics.GetCallDirectionAsText(this.CallDirection) + " Call " + txt + " (CallId " + this.CallId + ")");
            if (this.CallerNumber != null) this.CallerNumber.logMe("Caller");
            if (this.DialedNumber != null) this.DialedNumber.logMe("Dialed");
            if (!string.IsNullOrEmpty(this.WhoId)) log.Debug("WhoId " + this.WhoId);
            if (!string.IsNullOrEmpty(this.WhoId)) log.Debug("WhoName " + this.WhoName);
            if (!string.IsNullOrEmpty(this.WhoId)) log.Debug("WhoType " + this.WhoType);
            if (!string.IsNullOrEmpty(this.WhatId)) log.Debug("WhatId " + this.WhatId);
            if (!string.IsNullOrEmpty(this.WhatId)) log.Debug("WhatName " + this.WhatName);
            if (!string.IsNullOrEmpty(this.WhatId)) log.Debug("WhatType " + this.WhatType);
            log.Debug("IsOnTransfer " + this.IsOnTransfer.ToString());
            log.Debug("IsOnOneStepTransfer " + this.IsOnOneStepTransfer);
            if (!string.IsNullOrEmpty(this.TransferedTo)) log.Debug("TransferedTo " + this.TransferedTo);
            log.Debug("Historicised " + this.Historicised.ToString());
            log.Debug("CallDirection " + this.CallDirection.ToString());
        }

        /// <summary>
        /// Example: an incoming call with CallId "A1" and caller number "123" yields "incoming call
        /// A1 from 123"; a null number object leaves its part empty instead of throwing.
        /// </summary>
        public string SmallInfo()
        {
            String rtrn;
            String numbers, caller = "";
            caller = "";
            if (this.CallerNumber != null) caller = this.CallerNumber.Number;
            numbers = "";
            if (this.DialedNumber != null) numbers = this.DialedNumber.Number;
            // The switch compares against constants of CallDirection; any other value falls to the
            // unknown text.
            switch (this.CallDirection)
            {
                case OpenCTILibrary.Domain.Values.CallDirection.outgoingCall:
                    rtrn = "outgoing call " + this.CallId + " to " + numbers;
                    break;
                case OpenCTILibrary.Domain.Values.CallDirection.incomingCall:
                    rtrn = "incoming call " + this.CallId + " from " + caller;
                    break;
                // Internal and unknown calls show both numbers in dialed/caller order.
                case OpenCTILibrary.Domain.Values.CallDirection.internalCall:
                    rtrn = "internal call " + this.CallId + " " + numbers + "/" + caller;
                    break;
                default:
                    rtrn = "unknown call " + this.CallId + " " + numbers + "/" + caller;
                    break;
            }
            return rtrn;
        }

        /// <summary>
        /// Builds a "Call &lt;txt&gt; CallId=..." prefix followed by the same summary SmallInfo
        /// produces, so CallId appears in both parts. It adds WhoId, WhatId and TransferedTo only
        /// when they are set, and always adds the transfer flags and Historicised; names, types and
        /// the numeric direction are left out.
        /// </summary>
        public string getLogStr(string txt)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("Call " + txt + " CallId=" + this.CallId + ", ");
            string numbers, caller = "";
            caller = "";
            if (this.CallerNumber != null) caller = this.CallerNumber.Number;
            numbers = "";
            if (this.DialedNumber != null) numbers = this.DialedNumber.Number;
            switch (this.CallDirection)
            {
                case OpenCTILibrary.Domain.Values.CallDirection.outgoingCall:
                    sb.Append("outgoing call " + this.CallId + " to " + numbers);
                    break;
                case OpenCTILibrary.Domain.Values.CallDirection.incomingCall:
                    sb.Append("incoming call " + this.CallId + " from " + caller);
                    break;
                case OpenCTILibrary.Domain.Values.CallDirection.internalCall:
                    sb.Append("internal call " + this.CallId + " " + numbers + "/" + caller);
                    break;
                default:
                    sb.Append("unknown call " + this.CallId + " " + numbers + "/" + caller);
                    break;
            }
            if (!string.IsNullOrEmpty(this.WhoId)) sb.Append(" WhoId=" + this.WhoId);
            if (!string.IsNullOrEmpty(this.WhatId)) sb.Append(" WhatId=" + this.WhatId);
            sb.Append(" IsOnTransfer=" + this.IsOnTransfer.ToString());
            sb.Append(" IsOnOneStepTransfer " + this.IsOnOneStepTransfer);
            if (!string.IsNullOrEmpty(this.TransferedTo)) sb.Append(" TransferedTo " + this.TransferedTo);
            sb.Append(" Historicised=" + this.Historicised.ToString());
            return sb.ToString();
        }

        /// <summary>
        /// Generates a CallId that is necessary for mirage who apply at.
        /// </summary>
        /// <param name="call"></param>
        /// <param name="username"></param>
        /// <returns>MirageCallId</returns>
        public static string GenerateMirageCallId(OpenCTIObject_Call call, string username)
        {
            // Callers get this empty string when CallId is empty or null, and also when any step
            // throws.
            string MirageCallId=String.Empty;
            try
            {
                // A null call object throws here too, inside the try, so it also ends in the empty
                // string.
                if (!string.IsNullOrEmpty(call.CallId))
                {
                    // Keeps only digit characters, so spaces, plus signs and dashes vanish from
                    // the number.
                    Func<string, string> getFiltered = (x) =>
                    {
                        string Result = String.Empty;
                        foreach (char c in x)
                        {
                            // char.IsDigit accepts any Unicode decimal digit, not only 0 to 9, so
                            // such characters are kept as well.
                            if (char.IsDigit(c))
                            {
                                Result += c;
                            }
                            else { }
                        }
                        return Result;
                    };

                    // A null number object or username throws here; the catch logs it and the
                    // method returns an empty string.
                    string[] MirageCallIdArray = 
                    {
                        call.CallId
                        ,(call.CallDirection==OpenCTILibrary.Domain.Values.CallDirection.outgoingCall)
                            ?getFiltered(call.DialedNumber.Number)
                            :getFiltered(call.CallerNumber.Number)
                        ,System.DateTime.Now.ToString("yyyyMMddHHmm")
                        ,username.Split('@')[0]
                    };
                    // Example: CallId "42", an outgoing call to "+1 555-0100" and username
                    // "agent@host" give "42-15550100-<yyyyMMddHHmm>-agent". Any direction other
                    // than outgoing takes the caller's number instead. A username without '@' is
                    // used whole, and the timestamp is local time to the minute. A dash inside
                    // CallId or the username part stays in the result, so splitting the result on
                    // '-' does not reliably recover the parts.
                    MirageCallId =string.Join("-",MirageCallIdArray);
                    log.Debug($"OpenCTIObject_Call.GenerateMirageCallId generated MirageCallId: {MirageCallId}");
                }
                else { }
            }
            catch (Exception ex)
            {
                log.Error($"OpenCTIObject_Call.GenerateMirageCallId caused an exception:",ex);
            }

            return MirageCallId;
        }

    }
}
