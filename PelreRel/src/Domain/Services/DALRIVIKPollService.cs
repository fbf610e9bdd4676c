/*
 * Reads a call file, turns each CALL_ element into a DALRIVIKCall and reconciles it with a
 * collection of OpenCTIObject_Action entries, either creating a new action or moving an existing
 * one's Perform value according to the call's JobState. PollDALRIVIKCallsXML first renames the
 * poll file with a timestamp-and-random suffix and a .bak extension, then loads the renamed file,
 * which frees the original name for the next file. SyncIncomingCall looks for the matching action
 * in three steps, in this order: the actions list itself, the SwitchedCallIds registry, and the
 * number-based detection in DALRIVIKSwitchedCallIdService. That detection can add pairings to the
 * registry, and later calls then find them in the second step. CleanPollingArea renames a leftover
 * poll file to .ign without reading it, and RemoveOldPollFiles later deletes .bak and .ign files
 * by age.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using PelreRel.Domain.Entities;
using PelreRel.Domain.Aggregates;
using OpenCTILibrary.Domain.Entities;
using PelreRel;
using OpenCTILibrary.Domain.Aggregates;
using OpenCTILibrary.Domain.Services;
using System.IO;
using System.Xml;
using System.Runtime.InteropServices;
using System.Reflection;

namespace PelreRel.Domain.Services
{
    /// <summary>
    /// Only callList is instance state. It holds the parsed calls of the most recent file that had
    /// a valid root. Ended calls, switched ids and the detection service come in as arguments on
    /// each call.
    /// </summary>
    public class DALRIVIKPollService
    {
        //List of calls read from a DALRIVIK Call File
        private DALRIVIKCalls callList = new DALRIVIKCalls();

        public DALRIVIKPollService() { }

        //Instance of the logger
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        
        /// <summary>
        /// Returns true only if at least one CALL_ element was parsed and synced. A missing poll
        /// file, a wrong root element or calls that all fail leave it false. The actions synced
        /// against always come from CDCOCTI.OpenCTIObject.Actions, not from a parameter. Exceptions
        /// are logged and not rethrown, and res keeps whatever value it had reached when one was
        /// thrown.
        /// </summary>
        public bool PollDALRIVIKCallsXML(string pollFile, EndedCalls endedCalls, DALRIVIKSwitchedCallIdService dalrivikSwitchedCallIdService, SwitchedCallIds switchedCallIds)
        {
            bool res = false;

            try
            {
                //Pfad ermitteln
                string pollDir = Path.GetDirectoryName(pollFile);

                //Prüfen, ob die PollDatei vorhanden ist. Falls nicht, wird mit Gut beendet
                if (File.Exists(pollFile))
                {

                    //Die PollDatei wird in eine neue Datei verschoben
                    //Diese Datei wird später wegkopiert
                    string callFile = moveAndGetCallFile(pollFile, pollDir, "bak");

                    //das XML-Objekt aufbauen
                    XmlDocument xmldoc = new XmlDocument();
                            
                    if (xmldoc != null)
                    {
                        //die VerschiebungsDatei öffnen
                        xmldoc.Load(callFile);
                        // callFile can still be the original poll path, because moveAndGetCallFile
                        // falls back to the source name when the rename fails; Load then reads the
                        // file where it is.
                        log.Debug("Callfile " + callFile + " successfully opened...");

                        //den Knoten DALRIVIK holen
                        XmlNode nodeDALRIVIK = xmldoc.SelectSingleNode("DALRIVIK");

                        // The root element must be named DALRIVIK; any other root only logs an error
                        // and leaves the moved file in place.
                        if (nodeDALRIVIK != null)
                        {
                            // cnr counts only CALL_ elements, so the numbers in the log skip
                            // ignored tags.
                            int cnr = 0;
                            // Clearing happens only after the root check passes, so a file with a
                            // wrong root leaves the previous file's calls in callList.
                            callList.Clear();

                            //den Knoten DALRIVIK durchgehen
                            foreach (XmlNode subnode in nodeDALRIVIK.ChildNodes)
                            {
                                //bei Knoten CALL_0001,CALL_0002 usw. ist was zum Lesen drin
                                if (subnode.Name.StartsWith("CALL_"))
                                {
                                    cnr++;
                                    log.Debug("Reading " + cnr + ". CALL from DALRIVIK-file...");

                                    // A fresh DALRIVIKCall for each element keeps data from one
                                    // CALL_ node out of the next.
                                    DALRIVIKCall actDALRIVIKCall = new DALRIVIKCall();

                                    //Node einlesen
                                    if (actDALRIVIKCall.readFromXMLNode(subnode))
                                    {
                                        // Each parsed call is added to this instance's list, which
                                        // holds the calls of the last file polled.
                                        callList.Add(actDALRIVIKCall);
                                        // Logged only after a successful parse and after being
                                        // added to callList, whether or not the sync below
                                        // succeeds.
                                        actDALRIVIKCall.logCall();

                                        //Call Syncen
                                        if (SyncIncomingCall(actDALRIVIKCall, CDCOCTI.OpenCTIObject.Actions, endedCalls, dalrivikSwitchedCallIdService, switchedCallIds))
                                        {
                                            // One successful sync is enough for the whole poll to
                                            // report true; a later failed sync does not reset it.
                                            res = true;
                                        }
                                    }
                                    else
                                    {
                                        // An element that fails to parse is neither added to
                                        // callList nor synced, and the loop goes on with the next
                                        // child.
                                        log.Error("Call " + subnode.Name + " can not be read");
                                    }

                                }
                                else
                                {
                                    // Any other child, such as an XML comment node named #comment,
                                    // is logged at debug level and skipped.
                                    log.Debug("Tag '" + subnode.Name + "' is not supported and will be ignored.");
                                }
                            }
                        }
                        else
                        {
                            // The renamed .bak file stays in the directory unread, and res stays
                            // false; RemoveOldPollFiles deletes it later by age.
                            log.Error("Callfile " + callFile + " is no valid DALRIVIK Call file.");
                        }
                    }
                    else {
                        log.Error("XML object can not be generated.");
                    }

                }
                else {
                    // No poll file means nothing to do; the method returns false without logging.
                    res = false;
                }

                    
            }
            catch (Exception e) {
                log.Error("Polling for DALRIVIKCalls failed", e);
            }
            
            return (res);
        }

        /// <summary>
        /// Das Polling CDColes/DALRIVIK.pol-Verzeichnis wird bereinigt, so dass es gleich neue Dateien abholen kann.
        /// </summary>
        /// <param name="pollFile">Dateisname der DALRIVIK-Datei, die abgearbeitet wurde (mit Pfad)</param>
        public bool CleanPollingArea(string pollFile)
        {
            // Returns true whether or not a poll file existed; only an exception in this method
            // returns false. A failed rename is caught and logged inside moveAndGetCallFile, so it
            // still ends with true here.
            bool res = false;

            //siehe PollDALRIVIKCalls auf Unterschiede
            //In diesem Fall wird die Datei vorne im Dateinamen mit LAST_ markiert und als *.IGN Datei im Pollingverzeichnis (CDCOCLE\DALRIVIK.POL) abgelegt

            try
            {
                //Pfad ermitteln
                string pollDir = Path.GetDirectoryName(pollFile);

                //Prüfen, ob die PollDatei vorhanden ist. Falls nicht, wird mit Gut beendet
                if (File.Exists(pollFile))
                {
                    // The .ign extension marks the file as skipped and makes it a candidate for
                    // RemoveOldPollFiles. Its content is never parsed, and the returned name is
                    // discarded.
                    moveAndGetCallFile(pollFile, pollDir, "ign");
                }
                // Reached both when the file was renamed and when there was no file, so both count
                // as success.
                res = true;
            }
            catch (Exception e) {
                log.Error("Cleaning up the polling area failed", e);
                res = false;
            }

            return(res);
        }

        /// <summary>
        /// Deletes .bak and .ign files in dirName whose last access time is earlier than now minus
        /// keepDays days. Example: with keepDays 7, a file last accessed 8 days ago is deleted and
        /// one accessed 6 days ago is kept. keepDays 0 puts the cutoff at the current moment, so
        /// almost every matching file goes. Any exception stops the loop and returns false; files
        /// deleted before it stay deleted.
        /// </summary>
        public bool RemoveOldPollFiles(string dirName, int keepDays) {
            
            bool success = true;
            int deleteFiles = 0;

            try {

                // With a three-character extension pattern, Directory.GetFiles also matches longer
                // extensions that begin with it, so a name ending in .bakx is picked up too.
                string[] filesbak = Directory.GetFiles(dirName, "*.bak");
                string[] filesign = Directory.GetFiles(dirName, "*.ign");
                // The two result arrays are joined into one array, .bak names first and then .ign
                // names, so a single loop handles both kinds.
                string[] files = new string[filesbak.Length + filesign.Length];
                filesbak.CopyTo(files, 0);
                filesign.CopyTo(files, filesbak.Length);
                
                foreach (string file in files) {
                    FileInfo fi = new FileInfo(file);
                    // The test uses LastAccessTime, not the write or creation time, and the cutoff
                    // is recomputed from DateTime.Now on each pass.
                    if (fi.LastAccessTime < DateTime.Now.AddDays(-1 * keepDays))
                    {
                        fi.Delete();
                        deleteFiles++;
                    }
                }

                // files.Count() is the number of candidates found; deleteFiles counts only the
                // files actually removed.
                log.Debug("Out of " + Convert.ToString(files.Count()) + " backup files " + deleteFiles + " have to be deleted.");
            }
            catch (Exception e) {
                log.Error("Error removing old poll files from " + dirName, e);
                // A missing directory or a file that cannot be deleted ends up here and makes the
                // result false.
                success = false;
            }

            return (success);
        }

        /// <summary>
        /// Moves the file pointed by pollFile to the DALRIVIK plling directory in pollDir with extension *.ext or *.3-digit nubmer and 
        /// returns the full path and file name to the destination file.
        /// </summary>
        /// <param name="pollFile">The full name of the source file to move</param>
        /// <param name="pollDir">The destination directory (normally the DALRIVIK polling area)</param>
        /// <param name="ext">The file extension.</param>
        /// <returns>full path and file name to destination file</returns>
        private string moveAndGetCallFile(string pollFile, string pollDir, string ext) {
            
            // Holds the destination path; it is replaced by the source path if the move fails.
            string tempName = "";

            //Generate a new filename but check agains existing files
            Random rnd = new Random();
            string newName;
            int cnt = 0;
            // Tries at most 10 candidate names. If all ten already exist, the loop still ends with
            // the last one, and File.Move then throws because the destination exists, which the
            // catch below handles.
            do {
                cnt++;
                int randomNumber = rnd.Next(0, 100000);
                // The new base name is the source name without its extension, an underscore, a
                // 12-digit yyMMddHHmmss timestamp and a 5-digit zero-padded random number. For
                // example, random 427 gives the digits 00427 after the timestamp.
                newName = Path.GetFileNameWithoutExtension(pollFile) + "_" + DateTime.Now.ToString("yyMMddHHmmss") + randomNumber.ToString("D5");
                // The file goes into pollDir with the given extension. Both callers pass the
                // source file's own directory, so this is a rename in place.
                newName = Path.Combine(pollDir, newName + "." + ext);
            } while (File.Exists(newName) && cnt < 10);
            
            tempName = newName;


            //die PollDatei gemäß extension umbenennen
            try
            {
                // This overload of File.Move does not overwrite, so an existing destination makes
                // it throw.
                File.Move(pollFile, tempName);
            }
            catch (Exception e1)
            {
                log.Warn("Moving file " + pollFile + " to " + tempName + " failed", e1);
                // Falling back to the source path lets PollDALRIVIKCallsXML still load the file
                // under its original name; the file then stays at the poll name.
                tempName = pollFile;
            }
            
            return (tempName);
        }

        /// <summary>
        /// Setzt die Nummer (auch Number) gemäß der Telefonnummer
        /// </summary>
        /// <param name="number">das zu aktualisierende Telefonnummernobjekt</param>
        /// <param name="phonenumber">die zu setzende Telefonnummer</param>
        public void SetNumberAndAlt(OpenCTIObject_Number number, string phonenumber, bool isInbound = false, string cutAtInbound = "", string addPrefixInbound = "")
        {
            // Trims phonenumber first. A null phonenumber throws here, and inside SyncIncomingCall
            // that exception is caught and turned into a false result.
            string No = phonenumber.Trim();

            //cut chars including and before cutAtInbound if no is inbound and cutAtInbound is not empty
            if (isInbound)
            {
                // The cut and the prefix apply only to inbound numbers, and only a leading
                // occurrence of cutAtInbound is removed. Example: with cutAtInbound "0" and
                // addPrefixInbound "+49", "0301234" becomes "301234" and then "+49301234".
                if (!string.IsNullOrEmpty(cutAtInbound))
                {
                    if (!string.IsNullOrEmpty(No))
                    {
                        //do a logging step before
                        if (No.StartsWith(cutAtInbound))
                        {
                            string noOrg = No;
                            No = No.Substring(cutAtInbound.Length);
                            log.Debug("Cutting inbound number " + noOrg + " to " + No + " to process.");
                        }
                    }
                }
                // The prefix is added whether or not a cut happened, and even when No is empty, in
                // which case Number becomes the prefix alone.
                if (!string.IsNullOrEmpty(addPrefixInbound))
                {
                    string numberOrg = No;
                    No = addPrefixInbound + No;
                    log.Debug("Added prefix " + addPrefixInbound + " to inbound number " + numberOrg + " to " + No + " to process.");
                }
            }

            // Number receives the adjusted string, not the raw input.
            number.Number = No;

            // AreaCode, LocalNumber and CountryCode come from DALRIVIKPhoneNumber applied to the
            // same adjusted string, so they are consistent with Number.
            DALRIVIKPhoneNumber cdcnr = new DALRIVIKPhoneNumber(No);
            
            number.AreaCode = cdcnr.AreaCode;
            number.LocalNumber = cdcnr.LocalNumber;
            number.CountryCode = cdcnr.CountryCode;
            

        }

        /// <summary>
        /// Syncs a particular incoming DALRIVIK Call with an action.
        /// If a call is already there , then it will be synced, if not a new call will created and initiated.
        /// </summary>
        /// <param name="cdccall">The incoming DALRIVIK Call to sync with</param>
        /// <returns>true, if call is synced successfully with an array of calls, false otherwise</returns>
        public bool SyncIncomingCall(DALRIVIKCall cdccall, OpenCTIObject_Actions actions, EndedCalls endedCalls, DALRIVIKSwitchedCallIdService dalrivikSwitchedCallIdService, SwitchedCallIds switchedCallIds)
        {
            // Returns true when the call was matched and updated, newly created, or ignored as an
            // unknown ENDED call; only an exception returns false. Works in place: it may add to
            // actions, and it changes the matched action's Call numbers, Params and Perform.
            bool res = false;

            try
            {
                OpenCTIObject_Action cAction = null;

                //search in Actions for given call

                foreach (OpenCTIObject_Action actAction in actions)
                {
                    // Actions without a Call cannot be matched and are skipped.
                    if (actAction.Call != null)
                    {
                        // Ids are compared as strings, using hTapiCall.ToString().
                        if (actAction.Call.CallId == cdccall.hTapiCall.ToString())
                        {
                            cAction = actAction;
                            break;
                        }
                        else if (cdccall.JobMode == (int)CDCOCTI.CallMode.OUTBOUND && actAction.Call.CallDirection == (int)CDCOCTI.CallDirection.OUTBOUND && actAction.Call.CallId == "0")
                        {
                            // An outbound action whose CallId is still "0" takes over this TAPI
                            // id. The loop stops at the first action that passes either test, so
                            // such an action earlier in the list wins over an exact id match later
                            // in it.
                            actAction.Call.CallId = cdccall.hTapiCall.ToString();
                            cAction = actAction;
                            break;
                        }
                    }
                }

                if (cAction == null) {
                    // Second step: a pairing already recorded in switchedCallIds, found by the
                    // TAPI id.
                    cAction = switchedCallIds.getActionForTAPICallId(cdccall.hTapiCall);
                }

                if (cAction == null) {
                    // Third step: number-based matching, which can also record a new pairing in
                    // switchedCallIds for the lookup above to find on later calls.
                    cAction = dalrivikSwitchedCallIdService.checkForCallIdSwitch(cdccall, actions, switchedCallIds);
                }

                if (cAction == null)
                {
                    //only act new call but do not initiate a call, wenn id 3 = ENDED
                    if (cdccall.JobState != (int)CDCOCTI.TAPIState.ENDED)
                    {
                        //Create the call and add it to the list

                        //new action
                        cAction = new OpenCTIObject_Action();

                        // Only calls in a state other than ENDED reach this branch; the new call
                        // gets the TAPI id as its CallId.
                        OpenCTIObject_Call nCall = new OpenCTIObject_Call();

                        nCall.CallId = cdccall.hTapiCall.ToString();

                        OpenCTIObject_Number From = new OpenCTIObject_Number();
                        OpenCTIObject_Number To = new OpenCTIObject_Number();

                        // On inbound calls the caller (From) is ConnectedID when set, otherwise
                        // ForeignTel, in both cases with the inbound cut and prefix applied. The
                        // dialed number (To) is OwnerTel, used unchanged.
                        if (cdccall.JobMode == (int)CDCOCTI.CallMode.INBOUND)
                        {
                            nCall.CallDirection = (int)CDCOCTI.CallDirection.INBOUND;

                            //if erxists DALRIVIK:ConnectedID use this to be displayed in almost all cases instead of DALRIVIK:ForeignTel (which sometimes is a full sip uri only!)
                            //Syntax: DALRIVIKCall.ConnectedID                                       
                            //Type: AT_NORMAL
                            if (string.IsNullOrEmpty(cdccall.ConnectedID))
                            {
                                SetNumberAndAlt(From, cdccall.ForeignTel, true, DALRIVIKBaseService.cutAtInbound, DALRIVIKBaseService.addPrefixInbound);
                            }
                            else {
                                SetNumberAndAlt(From, cdccall.ConnectedID, true, DALRIVIKBaseService.cutAtInbound, DALRIVIKBaseService.addPrefixInbound);
                                log.Debug(String.Format("ConnectedID {0} is set at inbound and will be used instead of ForeignTel {1} as caller Number...", cdccall.ConnectedID, cdccall.ForeignTel));
                            }
                            // No inbound flag is passed, so the owner number gets neither the cut
                            // nor the prefix.
                            SetNumberAndAlt(To, cdccall.OwnerTel);

                        }
                        else
                        {
                            // Outbound calls use the owner as caller and ForeignTel as dialed
                            // number, with no cut or prefix on either.
                            nCall.CallDirection = (int)CDCOCTI.CallDirection.OUTBOUND;
                            SetNumberAndAlt(From, cdccall.OwnerTel);
                            SetNumberAndAlt(To, cdccall.ForeignTel);
                        }

                        //in context of job state perform the required action an set according Perform-State
                        switch (cdccall.JobState)
                        {
                            // IDLE only sets START; no call-service method is invoked.
                            case (int)CDCOCTI.TAPIState.IDLE:            //IDLE:
                                cAction.Perform = (int)CDCOCTI.Perform.START;
                                break;

                            // RINGING sets ANSWER and tells the call service to answer the new
                            // call immediately.
                            case (int)CDCOCTI.TAPIState.RINGING:          //RINGING:
                                cAction.Perform = (int)CDCOCTI.Perform.ANSWER;
                                OpenCTIObject_CallService.AnswerCall(nCall);
                                break;

                            case (int)CDCOCTI.TAPIState.ENDED:             //ENDED:
                                cAction.Perform = (int)CDCOCTI.Perform.HANGUP;
                                OpenCTIObject_CallService.EndCall(nCall);
                                break;

                            // ONHOLD sets HOLD without calling the call service.
                            case (int)CDCOCTI.TAPIState.ONHOLD:           //ONHOLD:
                                cAction.Perform = (int)CDCOCTI.Perform.HOLD;
                                break;

                            // An unknown state is logged, but the action is still built and added
                            // with Perform left as the new object had it.
                            default:
                                log.Error("Unsupported state " + cdccall.JobState + " in call " + cdccall.hTapiCall);
                                break;
                        }

                        nCall.CallerNumber = From;
                        nCall.DialedNumber = To;

                        // IsInternal is stored as the string "true" or "false".
                        nCall.Params.Add("IsInternal", cdccall.IsInternalCall ? "true" : "false");
                        log.Debug("Added param IsInternal to call: " + (cdccall.IsInternalCall ? "true" : "false"));

                        //The MirageCallId is the unique Identification of a call in mirage - this is used to identify a call when more information will be available
                        if (!nCall.Params.ContainsKey("MirageCallId"))
                        {
                            nCall.Params.Add("MirageCallId", OpenCTIObject_Call.GenerateMirageCallId(nCall, CDCOCTI.WebServiceUser));
                        }

                        // The call is attached to the action only at the end, after numbers,
                        // Params and Perform are all set.
                        cAction.Call = nCall;

                        //add the new action to Actions
                        actions.Add(cAction);
                    }
                    else {
                        // No action is created, and the method still returns true.
                        log.Info("Not existing call " + cdccall.hTapiCall + " in ENDED-state is ignored.");
                    }
                }
                else
                {
                    //existing /already managed call

                    //some logging
                    log.Debug("XML call " + cdccall.hTapiCall + " is already managed:");

                    // From and To are rebuilt from this poll's data and replace the stored numbers
                    // after the state switch. The old values are read first, for the change logs
                    // below.
                    OpenCTIObject_Number From = new OpenCTIObject_Number();
                    OpenCTIObject_Number To = new OpenCTIObject_Number();


                    // CallerNumber ends up as the stored foreign party and CalledNumber as the
                    // stored owner in both directions, because the outbound branch swaps the
                    // roles. This lets both be compared with ForeignTel or ConnectedID and with
                    // OwnerTel.
                    string CallerNumber, CalledNumber;

                    //in case of inbound the DALRIVIK:ForeignTel argument contains the Number of the caller of the XML call
                    //in case of outbound it contains the number of the called party
                    if (cAction.Call.CallDirection == (int)CDCOCTI.CallDirection.INBOUND)
                    {
                        CallerNumber = cAction.Call.CallerNumber != null ? cAction.Call.CallerNumber.Number : string.Empty;
                        CalledNumber = cAction.Call.DialedNumber != null ? cAction.Call.DialedNumber.Number : string.Empty;
                    }
                    else
                    {
                        CalledNumber = cAction.Call.CallerNumber != null ? cAction.Call.CallerNumber.Number : string.Empty;
                        CallerNumber = cAction.Call.DialedNumber != null ? cAction.Call.DialedNumber.Number : string.Empty;
                    }

                    // newCallDirection is used only for the log below, and the stored
                    // CallDirection is not updated. The numbers, however, are rebuilt according to
                    // the new JobMode.
                    int newCallDirection;
                    if (cdccall.JobMode == (int)CDCOCTI.CallMode.INBOUND)
                    {
                        newCallDirection = (int)CDCOCTI.CallDirection.INBOUND;
                        //if DALRIVIK:ConnectedID use this to be displayed in almost all cases instead of DALRIVIK:ForeignTel (which sometimes is a full sip uri only!)
                        //Syntax: DALRIVIKCall.ConnectedID                                       
                        //Type: AT_NORMAL
                        if (string.IsNullOrEmpty(cdccall.ConnectedID))
                        {
                            SetNumberAndAlt(From, cdccall.ForeignTel, true, DALRIVIKBaseService.cutAtInbound, DALRIVIKBaseService.addPrefixInbound);
                        }
                        else
                        {
                            SetNumberAndAlt(From, cdccall.ConnectedID, true, DALRIVIKBaseService.cutAtInbound, DALRIVIKBaseService.addPrefixInbound);
                            log.Debug(String.Format("ConnectedID {0} is set at inbound and will be used instead of ForeignTel {1} as caller Number...", cdccall.ConnectedID, cdccall.ForeignTel));
                        }
                        SetNumberAndAlt(To, cdccall.OwnerTel);
                    }
                    else
                    {
                        newCallDirection = (int)CDCOCTI.CallDirection.OUTBOUND;
                        SetNumberAndAlt(From, cdccall.OwnerTel);
                        SetNumberAndAlt(To, cdccall.ForeignTel);
                    }

                    if (cAction.Call.CallDirection != newCallDirection)
                    {
                        if (newCallDirection == (int)CDCOCTI.CallDirection.OUTBOUND)
                        {
                            log.Debug("Formerly INBOUND Call " + cAction.Call.CallId + " has now been changed to OUTBOUND(" + cdccall.JobMode + ")!");
                        }
                        else {
                            log.Debug("Formerly OUTBOUND Call " + cAction.Call.CallId + " has now been changed to INBOUND(" + cdccall.JobMode + ")!");
                        }
                    }

                    // The comparison uses the raw value from the file, while the stored inbound
                    // caller may carry the cut and prefix.
                    if (CalledNumber != cdccall.OwnerTel) { log.Debug("The owner number has been changed from " + CalledNumber + " to " + cdccall.OwnerTel); }

                    if (string.IsNullOrEmpty(cdccall.ConnectedID))
                    {
                        if (CallerNumber != cdccall.ForeignTel) { log.Debug("The foreign number has been changed from " + CallerNumber + " to " + cdccall.ForeignTel); }
                    }
                    else
                    {
                        if (CallerNumber != cdccall.ConnectedID) { log.Debug("The foreign number has been changed from " + CallerNumber + " to " + cdccall.ConnectedID); }
                    }

                    //check mirage states against the DALRIVIK Job state
                    log.Debug("Call " + cAction.Call.CallId + " is in managed state " + cAction.Perform + " and gets state " + cdccall.JobState + " from TAPI");

                    //mirage action against dalrivik job state

                    switch (cdccall.JobState)
                    {
                        // For IDLE: START and LSTART are kept, HOLD and LHOLD go back to START,
                        // and ANSWER, TRANSFER and HANGUP states are only logged and keep their
                        // value.
                        case (int)CDCOCTI.TAPIState.IDLE:             //IDLE:
                            switch (cAction.Perform)
                            {
                                case (int)CDCOCTI.Perform.START:                 //START
                                case (int)CDCOCTI.Perform.LSTART:
                                    break;

                                case (int)CDCOCTI.Perform.ANSWER:                //ANSWER
                                case (int)CDCOCTI.Perform.LANSWER:
                                    log.Warn("Call " + cAction.Call.CallId + " is in managed state ANSWER but got ring from TAPI");
                                    break;

                                case (int)CDCOCTI.Perform.TRANSFER:              //TRANSFER
                                case (int)CDCOCTI.Perform.LTRANSFER:
                                    log.Warn("Call " + cAction.Call.CallId + " is in managed state TRANSFER but got ring from TAPI");
                                    break;

                                case (int)CDCOCTI.Perform.HOLD:                  //HOLD
                                case (int)CDCOCTI.Perform.LHOLD:
                                    log.Debug("Call " + cAction.Call.CallId + " is in managed state HOLD but got ring from TAPI");
                                    cAction.Perform = (int)CDCOCTI.Perform.START;
                                    break;
                                    
                                case (int)CDCOCTI.Perform.HANGUP:                //HANGUP
                                case (int)CDCOCTI.Perform.LHANGUP:
                                    log.Warn("Call " + cAction.Call.CallId + " is in managed state HANGUP but got ring from TAPI");
                                    break;

                                default:
                                    log.Error("Unsupported Action " + cAction.Perform + " in call " + cAction.Call.CallId + " for RING");
                                    break;
                            }

                            break;

                        // For RINGING: START moves to ANSWER with an answer request, ANSWER
                        // repeats the request, TRANSFER moves to ANSWER without a request, HOLD
                        // returns to START, and HANGUP is only logged.
                        case (int)CDCOCTI.TAPIState.RINGING:          //RINGING:
                            switch (cAction.Perform)
                            {
                                case (int)CDCOCTI.Perform.START:                 //START
                                case (int)CDCOCTI.Perform.LSTART:
                                    cAction.Perform = (int)CDCOCTI.Perform.ANSWER;
                                    OpenCTIObject_CallService.AnswerCall(cAction.Call);
                                    break;

                                case (int)CDCOCTI.Perform.ANSWER:                //ANSWER
                                case (int)CDCOCTI.Perform.LANSWER:
                                    // AnswerCall is invoked again on every poll that still reports
                                    // RINGING while the action is in ANSWER or LANSWER.
                                    OpenCTIObject_CallService.AnswerCall(cAction.Call);
                                    break;

                                case (int)CDCOCTI.Perform.TRANSFER:              //TRANSFER
                                case (int)CDCOCTI.Perform.LTRANSFER:
                                    log.Warn("Call " + cAction.Call.CallId + " is in managed state TRANSFER but got active from TAPI");
                                    // Only Perform changes here; unlike the START case, no
                                    // AnswerCall is issued.
                                    cAction.Perform = (int)CDCOCTI.Perform.ANSWER;
                                    break;

                                case (int)CDCOCTI.Perform.HOLD:                  //HOLD
                                case (int)CDCOCTI.Perform.LHOLD:
                                    cAction.Perform = (int)CDCOCTI.Perform.START;
                                    break;

                                case (int)CDCOCTI.Perform.HANGUP:                //HANGUP
                                case (int)CDCOCTI.Perform.LHANGUP:
                                    log.Warn("Call " + cAction.Call.CallId + " is in managed state HANGUP but got active from TAPI");
                                    break;

                                default:
                                    log.Error("Unsupported Action " + cAction.Perform + " in call " + cAction.Call.CallId + " for ACTIVE");
                                    break;
                            }

                            break;

                        // For ENDED, every recognised Perform becomes HANGUP. EndCall is sent only
                        // from the ANSWER and HANGUP groups, so a call already in HANGUP gets
                        // EndCall again on each ENDED poll.
                        case (int)CDCOCTI.TAPIState.ENDED: 
                            // The TAPI id is recorded as a string, and only when an endedCalls
                            // collection was passed in.
                            if (endedCalls != null) { endedCalls.addIfNec("" + cdccall.hTapiCall); }

                            switch (cAction.Perform)
                            {
                                case (int)CDCOCTI.Perform.START:                 //START
                                case (int)CDCOCTI.Perform.LSTART:
                                    //Event cannot handled, because calls are not initiated from outside mirage
                                    cAction.Perform = (int)CDCOCTI.Perform.HANGUP;
                                    break;

                                case (int)CDCOCTI.Perform.ANSWER:                //ANSWER
                                case (int)CDCOCTI.Perform.LANSWER:
                                    cAction.Perform = (int)CDCOCTI.Perform.HANGUP;
                                    OpenCTIObject_CallService.EndCall(cAction.Call);
                                    break;

                                case (int)CDCOCTI.Perform.TRANSFER:              //TRANSFER
                                case (int)CDCOCTI.Perform.LTRANSFER:
                                    cAction.Perform = (int)CDCOCTI.Perform.HANGUP;
                                    break;

                                case (int)CDCOCTI.Perform.HOLD:                  //HOLD
                                case (int)CDCOCTI.Perform.LHOLD:
                                    cAction.Perform = (int)CDCOCTI.Perform.HANGUP;
                                    break;

                                case (int)CDCOCTI.Perform.HANGUP:                //HANGUP
                                case (int)CDCOCTI.Perform.LHANGUP:
                                    cAction.Perform = (int)CDCOCTI.Perform.HANGUP;
                                    OpenCTIObject_CallService.EndCall(cAction.Call);
                                    break;

                                default:
                                    log.Error("Unsupported Action " + cAction.Perform + " in call " + cAction.Call.CallId + " for ENDED");
                                    break;
                            }

                            break;

                        // For ONHOLD, every recognised Perform except the HANGUP group becomes
                        // HOLD; a call in HANGUP is logged and keeps that value.
                        case (int)CDCOCTI.TAPIState.ONHOLD:           //ONHOLD:
                            switch (cAction.Perform)
                            {
                                case (int)CDCOCTI.Perform.START:                 //START
                                case (int)CDCOCTI.Perform.LSTART:
                                    cAction.Perform = (int)CDCOCTI.Perform.HOLD;
                                    break;

                                case (int)CDCOCTI.Perform.ANSWER:                //ANSWER
                                case (int)CDCOCTI.Perform.LANSWER:
                                    cAction.Perform = (int)CDCOCTI.Perform.HOLD;
                                    break;

                                case (int)CDCOCTI.Perform.TRANSFER:              //TRANSFER
                                case (int)CDCOCTI.Perform.LTRANSFER:
                                    cAction.Perform = (int)CDCOCTI.Perform.HOLD;
                                    break;

                                case (int)CDCOCTI.Perform.HOLD:                  //HOLD
                                case (int)CDCOCTI.Perform.LHOLD:
                                    cAction.Perform = (int)CDCOCTI.Perform.HOLD;
                                    break;

                                case (int)CDCOCTI.Perform.HANGUP:                //HANGUP
                                case (int)CDCOCTI.Perform.LHANGUP:
                                    log.Warn("Call " + cAction.Call.CallId + " is in managed state HANGUP but got on_hold from TAPI");
                                    break;

                                default:
                                    log.Error("Unsupported Action " + cAction.Perform + " in call " + cAction.Call.CallId + " for HOLD");
                                    break;
                            }
                            break;

                        // An unknown state leaves Perform unchanged, but the numbers and Params
                        // below are still updated.
                        default:
                            log.Error("Unsupported state " + cdccall.JobState + " in call " + cdccall.hTapiCall);
                            break;

                    }

                    // This runs after the switch, so the comparisons above saw the old numbers.
                    cAction.Call.CallerNumber = From;
                    cAction.Call.DialedNumber = To;

                    // Checking for the key first means repeated polls overwrite the value instead
                    // of calling Add twice for the same key.
                    if (cAction.Call.Params.ContainsKey("IsInternal"))
                    {
                        cAction.Call.Params["IsInternal"] = cdccall.IsInternalCall ? "true" : "false";
                    }
                    else
                    {
                        cAction.Call.Params.Add("IsInternal", cdccall.IsInternalCall ? "true" : "false");
                    }
                    log.Debug("Added param IsInternal to call: " + (cdccall.IsInternalCall ? "true" : "false"));

                    // An existing MirageCallId is kept, so the id stays the same across polls even
                    // when the numbers change.
                    if (!cAction.Call.Params.ContainsKey("MirageCallId"))
                    {
                        cAction.Call.Params.Add("MirageCallId", OpenCTIObject_Call.GenerateMirageCallId(cAction.Call, CDCOCTI.WebServiceUser));
                    }
                }

                // Reached on every path that does not throw, including the ignored ENDED case.
                res = true;
            }
           catch (Exception e) {
               // Any exception in matching, number setting or the call service ends up here, and
               // the method returns false.
               log.Error("Syncing DALRIVIK call failed", e);
               res = false;
           }
            return (res);
        }



    }
}
