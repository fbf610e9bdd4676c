/*
 * Collects the integer codes that the CTI messages share (actions with their acknowledgements,
 * call directions, commands and connection status) and turns command and direction codes into
 * readable text for logs. CreateCallId hands out random eight-digit call IDs and remembers every
 * one it issued, so no ID repeats within the process.
 */
using System;
using System.Collections.Generic;
using OpenCTILibrary.Domain.Services;
using OpenCTILibrary.Domain.Entities;
using System.Reflection;
using System.Web;
using System.Xml.XPath;
using log4net;
using System.Web.Script.Serialization;

namespace OpenCTILibrary.Impl
{
    public static class OpenCTIBasics
    {
        #region Variables

        private static ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Every ID that CreateCallId has returned; entries are never removed, so the list grows
        /// with the number of calls.
        /// </summary>
        private static List<string> _usedCallIDs = new List<string>();
        /// <summary>
        /// One shared Random instance, so successive IDs come from one sequence rather than from a
        /// generator reseeded on each call.
        /// </summary>
        private static Random _rnd = new Random();

        // ERRORS
        public const string ERROR_CALLBACK = "InterfaceError";

        // ACTIONS
        public const int ACTION_DIALINGCALL = 10;
        /// <summary>
        /// Each acknowledgement code is its action code plus one, e.g. ANSWERCALL 20 is
        /// acknowledged with 21.
        /// </summary>
        public const int ACTION_DIALINGCALL_ACK = 11;
        public const int ACTION_ANSWERCALL = 20;
        public const int ACTION_ANSWERCALL_ACK = 21;
        public const int ACTION_TRANSFERCALL = 30;
        public const int ACTION_TRANSFERCALL_ACK = 31;
        public const int ACTION_HOLDCALL = 40;
        public const int ACTION_HOLDCALL_ACK = 41;
        public const int ACTION_HANGUPCALL = 50;
        public const int ACTION_HANGUPCALL_ACK = 51;

        // CALL-TYPES
        public const int CALLTYPE_INCOMING = 1;
        public const int CALLTYPE_OUTGOING = 2;
        public const int CALLTYPE_INTERNAL = 3;

        // COMMANDS
        public const int COMMAND_DIAL = 1;
        public const int COMMAND_HOLD = 2;
        public const int COMMAND_ANSWER = 3;
        public const int COMMAND_HANGUP = 4;
        public const int COMMAND_SETUPTRANSFER = 5;
        public const int COMMAND_TERMINATE = 6;
        public const int COMMAND_REFRESHSETTINGS = 7;
        public const int COMMAND_ONESTEPTRANSFER = 8;
        public const int COMMAND_COMPLETETRANSFER = 9;

        public const int SECONDS_UNTIL_COMMAND_IS_OBSOLETE = 8;

        // STATUS
        public const int CDCSTATUS_OFFLINE = 0;
        public const int CDCSTATUS_ONLINE = 1;
        public const int CDCSTATUS_TIMEOUT = 2;
        public const int CDCSTATUS_ERRONEOUS = 4;

        public const int CDCSTATUS_TIMEEDOUTAFTERSECONDS = 10;

        #endregion

        #region Public Methods

        public static string CreateCallId()
        {
            string callID = String.Empty;
            // Random.Next excludes its upper bound, so IDs range from 10000000 to 99999998 and
            // always have eight digits.
            callID = _rnd.Next(10000000, 99999999).ToString();

            // Contains is a linear scan over every issued ID.
            if (!_usedCallIDs.Contains(callID))
            {
                _usedCallIDs.Add(callID);
                return callID;
            }
            else
            {
                // On a collision, draws again by recursing until an unused ID turns up; the new ID
                // is recorded before it is returned.
                return CreateCallId();
            }
        }

        #region TextRepresentation
        /// <summary>
        /// Unknown codes keep their value in the text, so 42 yields **unknown(42)**; the cases
        /// cover all nine COMMAND_ constants.
        /// </summary>
        public static string GetCommandAsText(int cmd)
        {
            string cmdText = "**unknown**";
            switch (cmd)
            {
                case COMMAND_DIAL:
                    cmdText = "DIAL";
                    break;
                case COMMAND_ANSWER:
                    cmdText = "ANSWER";
                    break;
                case COMMAND_HANGUP:
                    cmdText = "HANGUP";
                    break;
                case COMMAND_TERMINATE:
                    cmdText = "TERMINATE";
                    break;
                case COMMAND_HOLD:
                    cmdText = "HOLD";
                    break;
                case COMMAND_SETUPTRANSFER:
                    cmdText = "SETUPTRANSFER";
                    break;
                case COMMAND_ONESTEPTRANSFER:
                    cmdText = "ONESTEPTRANSFER";
                    break;
                case COMMAND_COMPLETETRANSFER:
                    cmdText = "COMPLETETRANSFER";
                    break;
                case COMMAND_REFRESHSETTINGS:
                    cmdText = "REFRESHSETTINGS";
                    break;
                default:
                    cmdText = "**unknown(" + cmd + ")**";
                    break;
            }

            return cmdText;
        }

        /// <summary>
        /// Same scheme for call directions: 1 gives incoming, 2 outgoing, 3 internal, and anything
        /// else, such as 0, gives **unknown(0)**.
        /// </summary>
        public static string GetCallDirectionAsText(int direction)
        {
            string dirText = "**unknown**";
            switch (direction)
            {
                case CALLTYPE_INCOMING:
                    dirText = "incoming";
                    break;
                case CALLTYPE_OUTGOING:
                    dirText = "outgoing";
                    break;
                case CALLTYPE_INTERNAL:
                    dirText = "internal";
                    break;
                default:
                    dirText = "**unknown(" + direction + ")**";
                    break;
            }

            return dirText;
        }
        #endregion
        #endregion
    }
}
