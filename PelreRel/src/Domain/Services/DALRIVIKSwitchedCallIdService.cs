/*
 * Finds the action an incoming TAPI call belongs to when its id has no direct match, by comparing
 * phone numbers, and records each pairing found this way in a SwitchedCallIds collection.
 * checkForCallIdSwitch walks the actions in list order and stops at the first match. It accepts an
 * identical CallId, an outbound action still holding CallId "0", or an action of the same
 * direction whose stored foreign number matches the call's ForeignTel. Numbers are compared in
 * three tiers: trimmed text, digits only, then digits without leading zeroes. transformCallId maps
 * an id back to its TAPI id through the recorded pairings.
 */
using System;
using System.Linq;
using log4net;
using PelreRel.Domain.Entities;
using PelreRel.Domain.Aggregates;
using OpenCTILibrary.Domain.Aggregates;
using OpenCTILibrary.Domain.Entities;
using PelreRel;
using System.Reflection;

namespace PelreRel.Domain.Services
{
    public class DALRIVIKSwitchedCallIdService
    {
        //Instance of the logger
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Returns null when no action matches. Side effects: it may overwrite an outbound action's
        /// CallId, and it may add or update an entry in switchedcallids.
        /// </summary>
        public OpenCTIObject_Action checkForCallIdSwitch(DALRIVIKCall cdccall, OpenCTIObject_Actions actions, SwitchedCallIds switchedcallids) {

            OpenCTIObject_Action switchedCallAction = null;
            
            log.Debug("Checking for switched CallIds...");

            foreach (OpenCTIObject_Action action in actions)
            {
                if (action.Call != null)
                {
                    if (action.Call.CallId == cdccall.hTapiCall.ToString())
                    {
                        log.Warn("Found identical CallId in Switched..Check.");
                        switchedCallAction = action;
                        break;
                    }
                    else if (cdccall.JobMode == (int)CDCOCTI.CallMode.OUTBOUND && action.Call.CallDirection == (int)CDCOCTI.CallDirection.OUTBOUND && action.Call.CallId == "0")
                    {
                        log.Warn("Found CallId 0 in outgoing Call at Switched..Check.");
                        // The action takes over the TAPI id, so later polls match it directly by
                        // CallId.
                        action.Call.CallId = cdccall.hTapiCall.ToString();
                        switchedCallAction = action;
                        break;
                    }
                    else if (cdccall.JobMode == (int)CDCOCTI.CallMode.OUTBOUND &&
                        action.Call.CallDirection == (int)CDCOCTI.CallDirection.OUTBOUND &&
                        matchesTelNoForSwitchDetection(cdccall.ForeignTel, action.Call.DialedNumber))
                    {
                        // For outbound calls, ForeignTel is compared with the action's
                        // DialedNumber, since the dialed number is the foreign party there.
                        SwitchedCallId item = switchedcallids.getSwitchedCallId(cdccall.hTapiCall, action.Call.CallId);

                        // A pairing already found for this TAPI id and CallId is refreshed in
                        // place, so repeated polls do not add duplicates.
                        if (item == null)
                        {
                            item = new SwitchedCallId(cdccall.hTapiCall, action.Call.CallId, action);
                            switchedcallids.Add(item);
                        }
                        else { 
                            item.callIdTAPI = cdccall.hTapiCall;
                            item.callIdSF = action.Call.CallId;
                            item.action = action;
                        }

                        switchedCallAction = action;
                        break;
                    }
                    else if (cdccall.JobMode == (int)CDCOCTI.CallMode.INBOUND &&
                        action.Call.CallDirection == (int)CDCOCTI.CallDirection.INBOUND &&
                        matchesTelNoForSwitchDetection(cdccall.ForeignTel, action.Call.CallerNumber))
                    {
                        // For inbound calls, ForeignTel is compared with the action's
                        // CallerNumber, since the caller is the foreign party there.
                        SwitchedCallId item = switchedcallids.getSwitchedCallId(cdccall.hTapiCall, action.Call.CallId);

                        if (item == null)
                        {
                            item = new SwitchedCallId(cdccall.hTapiCall, action.Call.CallId, action);
                            switchedcallids.Add(item);
                        }
                        else
                        {
                            item.callIdTAPI = cdccall.hTapiCall;
                            item.callIdSF = action.Call.CallId;
                            item.action = action;
                        }

                        switchedCallAction = action;
                        break;
                    }

                }
            }

            return (switchedCallAction);
        }

        /// <summary>
        /// Returns false, with a warning, when tapi_no is null or empty or sf_no is null. Any
        /// exception is logged and also returns false, including one from a null Number or
        /// LocalNumber in the trims below.
        /// </summary>
        private bool matchesTelNoForSwitchDetection(string tapi_no, OpenCTIObject_Number sf_no) {
            bool res = false;
            // go becomes false after the first matching tier, so the later tiers are skipped.
            bool go = true;
            try {
                if (!string.IsNullOrEmpty(tapi_no)) {
                    if (sf_no != null) {
                        if (go)
                        {
                            if (tapi_no.Trim() == sf_no.Number.Trim() ||
                                tapi_no.Trim() == sf_no.LocalNumber.Trim()) {
                                res = true;
                                go = false;
                            }
                        }
                        if (go)
                        {
                            // a number without digits matches nothing here
                            if (onlyDigits(tapi_no) != "" &&
                                (onlyDigits(tapi_no) == onlyDigits(sf_no.Number) ||
                                onlyDigits(tapi_no) == onlyDigits(sf_no.LocalNumber)))
                            {
                                res = true;
                                go = false;
                            }
                        }
                        if (go)
                        {
                            // An all-zero or digitless number reduces to an empty string and
                            // cannot match. Example: "00301234" and "0301234" both reduce to
                            // "301234" and match.
                            if (withoutLeadingZeroes(tapi_no) != "" &&
                                (withoutLeadingZeroes(tapi_no) == withoutLeadingZeroes(sf_no.Number) ||
                                withoutLeadingZeroes(tapi_no) == withoutLeadingZeroes(sf_no.LocalNumber)))
                            {
                                res = true;
                                go = false;
                            }
                        }
                    } else log.Warn("No number object to check against TAPI no.");
                } else log.Warn("No TAPI no to check against number object");

                // Example: tapi_no "030 1234" against LocalNumber "0301234" fails the trimmed-text
                // test but matches in the digits-only tier.
                if (res)
                {
                    log.Debug("Number from TAPI " + tapi_no + " matches with number in managed call " + sf_no.Number + "/" + sf_no.LocalNumber);
                }
                else {
                    log.Debug("Number from TAPI " + tapi_no + " does not match with number in managed call " + sf_no.Number + "/" + sf_no.LocalNumber);
                }
            }
            catch (Exception e) { 
                log.Error("Error checking matches the TelNo for the Switch Detection",e);
            }
            return (res);
        }

        /// <summary>
        /// Strips non-digits first, then drops leading zeroes. Example: "0049 30" becomes "004930"
        /// and then "4930"; "000" becomes an empty string.
        /// </summary>
        private string withoutLeadingZeroes(string no)
        {
            string res = string.Empty;

            //remove all chars that are not digits
            no = onlyDigits(no);
            bool isAfterNoLeadingZero = false;
            //remove all leading zeroes
            foreach (char c in no)
            {
                if (isAfterNoLeadingZero)
                {
                    res += c;
                }
                else if (c != '0')
                {
                    res += c;
                    isAfterNoLeadingZero = true;
                }
            }
            return res;
        }

        /// <summary>
        /// Keeps only characters for which char.IsDigit is true, which covers all Unicode decimal
        /// digits, not only 0 to 9.
        /// </summary>
        private string onlyDigits(string no)
        {
            string res = string.Empty;
            foreach (char c in no)
            {
                if (char.IsDigit(c))
                {
                    res += c;
                }
            }
            return res;
        }

        /// <summary>
        /// Returns the original TAPI call id in case the given call id has been switched with another one,
        /// otherwise the given call id.
        /// </summary>
        /// <param name="switchedCallIds"></param>
        /// <param name="callID"></param>
        /// <returns></returns>
        internal int transformCallId(SwitchedCallIds switchedCallIds, int callID)
        {
            int res = callID;

            // The call id is looked up as a string. Any negative result counts as no pairing,
            // while a TAPI id of 0 is accepted as a replacement.
            int otherCallId = switchedCallIds.getTAPICallIdFor("" + callID);
            if (otherCallId >= 0)
            {
                log.Debug("Instead of SF CallId " + callID + " the TAPI CallId " + otherCallId + " will be used for the DALRIVIK Call.");
                res = otherCallId;
            }

            return res;
        }
    }
}
