/*
 * Runs a polling agent that keeps call state from the local DALRIVIK process and a web service in
 * step. The constructor resolves the switch URL, web service URL and user, falling back to values
 * from DALRIVIKBaseService when they are empty. It may switch to a URL that the switch delivers,
 * and then arms a static one-shot timer. Each tick of PollTimerCallback loads settings if none are
 * held yet and polls the calls file. It reads commands when they are due or when calls changed,
 * and pushes the shared static OpenCTIObject status when anything changed. The timer is re-armed
 * only while a DALRIVIK process runs in this session. Most state is static and shared: settings,
 * seen commands, the server time delta, URLs, and the call-tracking collections handed to the
 * lazily built service.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;
using OpenCTILibrary.Domain.Entities;
using OpenCTILibrary.Domain.Aggregates;
using PelreRel.Domain.Aggregates;
using PelreRel.Domain.Entities;
using PelreRel.Domain.Services;
using PelreRel.Impl;

namespace PelreRel
{
    public class CDCOCTI
    {

        /// <summary>
        /// JobState codes of the DALRIVIK calls file: 1 ring, 2 active, 3 terminated, 4 on hold.
        /// </summary>
        public enum TAPIState { IDLE = 1, RINGING = 2, ENDED = 3, ONHOLD = 4 }

        /// <summary>
        /// JobMode codes of the DALRIVIK calls file.
        /// </summary>
        public enum CallMode { INBOUND = 1, OUTBOUND = 2 }

        /// <summary>
        /// OpenCTIObject_Call.CallDirection (OpenCTIBasics.CALLTYPE_*).
        /// </summary>
        public enum CallDirection { INBOUND = 1, OUTBOUND = 2 }

        /// <summary>
        /// OpenCTIObject_Action.Perform codes (OpenCTIBasics.ACTION_*); the L... values are the
        /// acknowledged ones.
        /// </summary>
        public enum Perform { START = 10, LSTART = 11, ANSWER = 20, LANSWER = 21, TRANSFER = 30, LTRANSFER = 31, HOLD = 40, LHOLD = 41, HANGUP = 50, LHANGUP = 51 }

        private static log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private const int TIME_INTERVAL_IN_MILLISECONDS = 500;
        /// <summary>
        /// Number of consecutive ticks with nothing to report before a regular status line is
        /// logged. At 500 ms between ticks plus the tick's own work, that is at least about 30
        /// seconds.
        /// </summary>
        private const int TIMER_COUNTER_TO_LOG = 60;
        /// <summary>
        /// Timeout in milliseconds for reading commands; the other web service calls here pass
        /// their own literal timeouts.
        /// </summary>
        private const int DEFAULT_TIMEOUT_IN_MS = 6000;
        private static Timer _polltimer = null;
        private DALRIVIKBaseService _dalrivikBaseService;
        /// <summary>
        /// These three collections are created once per process and handed to the service when it
        /// is built, so the service and this class work on the same objects. endedCalls is also
        /// pruned directly on every tick.
        /// </summary>
        private static EndedCalls endedCalls = new EndedCalls();
        private static DialedNumbers dialedNumbers = new DialedNumbers();
        private static SwitchedCallIds switchedCallIds = new SwitchedCallIds();

        /// <summary>
        /// Shared status object: the lookup helpers scan its Actions list, and the whole object is
        /// sent to the web service on each status push.
        /// </summary>
        public static OpenCTIObject OpenCTIObject = new OpenCTIObject();

        public static OpenCTISettings Settings = null;
        public static OpenCTICommands Commands = new OpenCTICommands();
        /// <summary>
        /// Local time minus server time, set by doReadSettings and used to judge whether a command
        /// is obsolete. It stays zero until a servertimestamp setting is parsed.
        /// </summary>
        public static TimeSpan ServerDelta = new TimeSpan(0);
        /// <summary>
        /// Starts at class load time, so the first real process check happens only once 4 seconds
        /// have passed.
        /// </summary>
        private static DateTime LastCheckForDALRIVIK = DateTime.Now;
        public static string WebServiceURL = "";
        public static string WebServiceUser = "";
        public static string WebServicePassword = "";
        public static string SwitchWSURL = "";
        public static string OCTIVersion = "";
        public static string OCTIWSVersion = "";
        /// <summary>
        /// Time in milliseconds (DateTime ticks divided by TicksPerMillisecond) at which commands
        /// are next due. The initial 0 makes the first tick with settings read them at once.
        /// </summary>
        public static long nextPoll = 0;

        /// <summary>
        /// Set to true when the DALRIVIK process has vanished; by then the timer has not been
        /// re-armed, so no further ticks run.
        /// </summary>
        public bool doStopMe = false;
        private bool wasDALRIVIKAlreadyDetected = false;

        /// <summary>
        /// Ticks since the last status push or regular status log line; reset by both.
        /// </summary>
        public int timerCount = 0;
        public DALRIVIKBaseService dalrivikBaseService
        {
            get
            {
                // Built on first access with the OCTIWSVersion current at that moment and never
                // rebuilt. The constructor sets OCTIWSVersion before its first use of this
                // property for that reason.
                if (_dalrivikBaseService == null)
                {
                    _dalrivikBaseService = new DALRIVIKBaseService(OCTIWSVersion, endedCalls, dialedNumbers, switchedCallIds);
                }
                return _dalrivikBaseService;
            }
        }

        public LogCheck logcheck = new LogCheck();

        /// <summary>
        /// Empty switchurl, url or user fall back to the service's trimmed values, while password
        /// is always taken as given. All of these land in static fields, so a later instance
        /// overwrites them for every instance.
        /// </summary>
        public CDCOCTI(string switchurl, string url, string user, string password, string fullversion, string shortversion, int daysToKeepCallFiles, string proxy_url, string proxy_user, string proxy_pw)
        {
            log.Info(System.Reflection.Assembly.GetExecutingAssembly().GetName() + " " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString() + " is started...");
            log.Debug("Provided version " + shortversion + "(" + fullversion + ") URL " + url + " for user " + user);

            // Sets the process-wide protocol to TLS 1.2 alone before any web service call is made
            // here.
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            WSCom.setProxy(proxy_url, proxy_user, proxy_pw);


            OCTIVersion = fullversion;
            OCTIWSVersion = shortversion;

            if (string.IsNullOrEmpty(switchurl))
            {
                SwitchWSURL = dalrivikBaseService.SwitchURL.Trim();
            }
            else
            {
                SwitchWSURL = switchurl;
            }

            if (string.IsNullOrEmpty(url))
            {
                WebServiceURL = dalrivikBaseService.OCTIURL.Trim();
            }
            else
            {
                WebServiceURL = url;
            }

            if (string.IsNullOrEmpty(user))
            {
                WebServiceUser = dalrivikBaseService.OCTIUser.Trim();
            }
            else
            {
                WebServiceUser = user;
            }
            WebServicePassword = password;

            // The allowed flag is logged as "1" or "0".
            log.Debug("CDCOCTI uses " + WebServiceUser + " for " + WebServiceURL + "(" + (dalrivikBaseService.allowedToUseMirageCloud ? "1" : "0") + ") ...");

            string newWSURL;

            // A URL delivered by the switch replaces the current one only after a version call to
            // it succeeds. Only then is it stored in the DALRIVIK registry, so a bad URL is never
            // persisted.
            newWSURL = WSCom.getWSURL(SwitchWSURL, WebServiceUser, 10000, OCTIWSVersion);
            if (!string.IsNullOrEmpty(newWSURL))
            {
                if (newWSURL != WebServiceURL)
                {
                    if (!string.IsNullOrEmpty(WSCom.version(newWSURL, 10000, OCTIWSVersion)))
                    {
                        WebServiceURL = newWSURL;
                        dalrivikBaseService.SaveURLInDALRIVIKRegistry(newWSURL);
                        log.Info("Mirage Switch delivered the URL " + newWSURL + " which is successfully checked and will now be used.");
                    }
                    else
                    {
                        log.Warn("Mirage Switch delivered URL " + newWSURL + " can not be checked successfully and is ignored");
                    }
                }
            }
            else
            {
                log.Debug("Mirage Switch does not deliver a URL for " + WebServiceUser + ". Using the existing...");
            }

            // The host check is case-insensitive through ToLower. If the URL names that host
            // without permission, the URL is blanked, and every later web service call receives an
            // empty URL.
            if (WebServiceURL.ToLower().Contains("miragecloud") && (!dalrivikBaseService.allowedToUseMirageCloud))
            {
                log.Error("CDCOCTI is not allowed to use the Mirage Cloud!");
                WebServiceURL = "";
            }

            // Call files older than daysToKeepCallFiles days are removed; a failure is only
            // logged, and startup continues.
            if (!dalrivikBaseService.RemoveOldPollFiles(daysToKeepCallFiles))
            {
                log.Warn("Removing backup call files failed");
            }

            // The timer is one-shot (period Timeout.Infinite), so a callback never overlaps the
            // next; it is re-armed only at the end of PollTimerCallback. Being static, only the
            // first instance ever creates it.
            if (_polltimer == null)
                _polltimer = new System.Threading.Timer(PollTimerCallback, null, TIME_INTERVAL_IN_MILLISECONDS, Timeout.Infinite);
        }

        /// <summary>
        /// Linear scan returning the first action whose CallId equals callID with ordinal,
        /// case-sensitive string equality, or null when none match.
        /// </summary>
        public static OpenCTIObject_Call getCallByID(string callID)
        {
            foreach (OpenCTIObject_Action act in OpenCTIObject.Actions)
            {
                if (act.Call.CallId == callID)
                    return act.Call;
            }
            return null;
        }

        public static OpenCTIObject_Action getActionByCallID(string callID)
        {
            return getActionByCallID(OpenCTIObject.Actions, callID);
        }

        /// <summary>
        /// Same scan as getCallByID but over any action list, and it returns the action rather than
        /// its call.
        /// </summary>
        public static OpenCTIObject_Action getActionByCallID(OpenCTIObject_Actions actions, string callID)
        {
            foreach (OpenCTIObject_Action act in actions)
            {
                if (act.Call.CallId == callID)
                    return act;
            }
            return null;
        }

        /// <summary>
        /// Returns only the first action whose caller number matches exactly. When several calls
        /// share a number, the later ones are never returned.
        /// </summary>
        public static OpenCTIObject_Action getActionByNumber(string number)
        {
            foreach (OpenCTIObject_Action act in OpenCTIObject.Actions)
            {
                if (act.Call.CallerNumber.Number == number)
                    return act;
            }
            return null;
        }

        /// <summary>
        /// Removes at most one action, the first with this CallId, and returns whether one was
        /// removed. The call is marked Historicised before removal, so code still holding the call
        /// object sees the flag.
        /// </summary>
        public static bool removeCall(string callID)
        {
            bool result = false;
            for (int i = 0; i < OpenCTIObject.Actions.Count; i++)
            {
                OpenCTIObject_Action act = OpenCTIObject.Actions[i];
                if (act.Call.CallId == callID)
                {
                    act.Call.Historicised = true;
                    OpenCTIObject.Actions.RemoveAt(i);
                    result = true;
                    break;
                }
            }
            return result;
        }
        // this is the main loop, started every 500ms
        private void PollTimerCallback(object state)
        {
            // Each tick runs these phases in order: load settings, poll calls and commands, push
            // status, check the restart request, check the DALRIVIK process and re-arm.
            long now;
            bool pollcalls;

            timerCount++;

            // If the read fails, Settings stays null. The calls, commands and status block is then
            // skipped and retried on the next tick, while the restart and process checks still
            // run.
            if (Settings == null)
            { // all needed configs should be read at least once
                doReadSettings();
            }

            if (Settings != null)  // only if we have a config
            {
                // True when the calls file yielded changes; this decides both an early command
                // read and a status push.
                pollcalls = dalrivikBaseService.PollDALRIVIKCallsXML();

                // Out-timed ended calls are removed on every tick. When some were removed and no
                // calls changed, this tick skips reading commands and goes straight to the status
                // update; the next tick reads commands once nextPoll is due.
                if (endedCalls.removeOuttimed() && !pollcalls)
                { // to make sure to inform about outtimed ended calls
                    pollcalls = true;
                }
                else
                {
                    // is there a need to read commands from data server?
                    now = System.DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
                    // The read happens only once now is at least 10 ms past nextPoll. Example:
                    // with nextPoll 1000, now 1009 gives 1000 <= 999, which is false, and now 1010
                    // gives true. Changed calls skip the wait.
                    if ((nextPoll <= (now - 10)) || // allow ten ms to late - should be the time to run
                        pollcalls)  // always read commands if there are changes
                    {
                        // The next due time is set before reading, so a failed read waits a full
                        // interval unless calls change.
                        nextPoll = now + dalrivikBaseService.OCTIWSPollInterval;

                        OpenCTICommands commands = WSCom.readCommands(WebServiceURL, WebServiceUser, WebServicePassword, DEFAULT_TIMEOUT_IN_MS);
                        // Null means the read failed. An empty list is a normal, quiet result.
                        if (commands != null)
                        {
                            if (commands.Count > 0)
                            {
                                log.Info("Read " + commands.Count + " commands from server");
                                string commandInfo;
                                foreach (OpenCTICommand command in commands)
                                {
                                    commandInfo = "";
                                    // Obsolescence is judged with ServerDelta so that
                                    // server-stamped times compare against the local clock;
                                    // commandInfo receives the reason for the log line.
                                    if (!command.isObsolete(ServerDelta, ref commandInfo))
                                    {
                                        // Commands are deduplicated by CommandId against
                                        // everything processed so far, so a command that the
                                        // server delivers again is not run twice.
                                        if (!Commands.ExistsByCommandId(command.CommandId))
                                        {
                                            // A newly processed command forces a status push on
                                            // this tick so the server sees its effect.
                                            pollcalls = true;

                                            Commands.AddToList(command);

                                            dalrivikBaseService.processCommand(command);

                                            switch (command.Perform)
                                            {
                                                // After the service has handled the command, a
                                                // reload request also re-reads settings. If that
                                                // read fails, Settings becomes null and is retried
                                                // on the next tick.
                                                case (int)OpenCTICommand.performTypes.reloadSettings:
                                                    log.Debug("Got command to refresh settings...");
                                                    doReadSettings();
                                                    break;
                                            }
                                        }
                                        else
                                        {
                                            log.Info("Ignoring already managed command " + command.CommandId + " for call " + command.CallId);
                                        }

                                    }
                                    else
                                    {
                                        log.Debug("Ignoring obsolete command " + command.CommandId + " for call " + command.CallId + "(" + commandInfo + ")");
                                    }

                                }
                            }
                        }
                        else
                        {
                            log.Error("Can not read commands from " + WebServiceURL + " for " + WebServiceUser);
                        }

                    }
                    
                }


                if (pollcalls)
                {
                    timerCount = 0;
                    OpenCTIObject.logMe("Client-Status before updating...");
                    string octiVersion = string.Empty;
                    // TryGetValue only tests for the key. The version, taken from the entry
                    // assembly, is added once and kept afterwards.
                    if (!OpenCTIObject.Head.OCTISettings.TryGetValue("OCTIVersion", out octiVersion))
                    {
                        log.Debug("Add octi version to OCTISettings");
                        OpenCTIObject.Head.OCTISettings.Add("OCTIVersion", Assembly.GetEntryAssembly().GetName().Version.ToString());
                    }
                    // The status is sent with a 5000 ms timeout; the result is not inspected, and
                    // timerCount was reset before sending.
                    WSCom.updateStatus(OpenCTIObject, WebServiceURL, WebServiceUser, 5000);
                }
                else
                {
                    // With nothing to report, a status line is still logged every
                    // TIMER_COUNTER_TO_LOG ticks as a sign of life.
                    if (timerCount >= TIMER_COUNTER_TO_LOG)
                    { // nothing noticed for a while --> still existing
                        timerCount = 0;
                        OpenCTIObject.logMe("regular Client-Status...");
                    }
                }
            }

            // Checked on every tick, whether or not settings were loaded.
            if (logcheck.checkIfAppHasToRestart())
            {
                log.Warn(String.Format("There are phrases in the TAPI logfile that require an automatic new start of the system.."));
                // The restart is only requested through the RestartDALRIVIK registry value; the process
                // itself is not stopped here.
                RegistryKey regkey = Registry.CurrentUser.OpenSubKey(DALRIVIKBaseService.dalrivikRegistryBasePath, true);
                // OpenSubKey returns null when the key does not exist; it is opened writable so
                // the value can be set.
                if (regkey != null)
                {
                    regkey.SetValue("RestartDALRIVIK", "1");
                    regkey.Close();
                    log.Debug("Set DALRIVIK to restart.");
                }
                else
                {
                    log.Error("Can not set DALRIVIK to restart!");
                }
            }

            // Between real checks, which run at most every 4 seconds, checkForDALRIVIK returns
            // true, so the timer keeps being re-armed.
            if (checkForDALRIVIK())
            {
                // Re-arming here, after all work is done, keeps a 500 ms gap between the end of
                // one tick and the start of the next. When the DALRIVIK process is gone the timer is
                // not re-armed, so polling stops for good.
                _polltimer.Change(TIME_INTERVAL_IN_MILLISECONDS, Timeout.Infinite);
            }
            else
            {
                log.Error("DALRIVIK seems to have disappeared. Terminating...");
                doStopMe = true;
            }
        }

        private void doReadSettings()
        {
            // The result replaces Settings even when it is null, which makes the next tick read
            // again.
            Settings = WSCom.readSettings(WebServiceURL, WebServiceUser, WebServicePassword, 10000, OCTIWSVersion);

            if (Settings != null)
            {
                Settings.logMe("read settings are:");
                if (!dalrivikBaseService.syncSettingsWithDALRIVIKRegistry(Settings))
                {
                    log.Error("Read settings could not be synced with DALRIVIK Registry");
                }

                string countryCode;

                // The country code comes from this setting when it is present and non-empty.
                // Otherwise, whether the setting is missing or empty, the local registry value is
                // used.
                OpenCTISetting countryCodeSetting = Settings["/reqDialingOptions/reqCountryCode"];
                if (countryCodeSetting != null)
                {
                    if (!string.IsNullOrEmpty(countryCodeSetting.Value))
                    {
                        log.Info("Using CountryCode " + countryCodeSetting.Value + " set in SF");
                        DALRIVIKPhoneNumber.setLocalData(countryCodeSetting.Value);
                    }
                    else
                    {
                        countryCode = dalrivikBaseService.GetLocalCountryCodeFromRegistry();
                        log.Info("CountryCode in SF is empty, using local CountryCode " + countryCode + " instead");
                        DALRIVIKPhoneNumber.setLocalData(countryCode);
                    }
                }
                else
                {
                    countryCode = dalrivikBaseService.GetLocalCountryCodeFromRegistry();
                    log.Info("No CountryCode Setting in SF found, using local CountryCode " + countryCode + " instead");
                    DALRIVIKPhoneNumber.setLocalData(countryCode);
                }

                // Example: with a local time of 12:00:05 and a server timestamp of
                // 2024-01-01T12:00:00 in format "s", ServerDelta is 00:00:05, positive when the
                // local clock is ahead. If parsing fails, the previous delta is kept and only an
                // error is logged.
                OpenCTISetting servertimestamp = Settings["servertimestamp"];
                if (servertimestamp != null)
                {
                    try
                    {
                        // s= ISO_8601, same as yyyy-MM-ddTHH:mm:ss
                        DateTime dtserver = DateTime.ParseExact(servertimestamp.Value, "s", System.Globalization.CultureInfo.CurrentCulture);
                        ServerDelta = DateTime.Now.Subtract(dtserver);

                        // The hh:mm:ss format drops the sign and any whole days, so a local clock
                        // behind the server logs the same as one ahead.
                        log.Debug("Time difference between server and local is " + ServerDelta.ToString(@"hh\:mm\:ss"));
                    }
                    catch (Exception e)
                    {
                        log.Error("Error calculating time difference between server and local.", e);
                    }
                }
            }
        }

        private bool checkForDALRIVIK()
        {
            // Starts true, so a skipped check, a missing process before the first sighting, or an
            // exception all keep polling alive.
            bool result = true;

            try
            {
                // The process scan runs only when at least 4 seconds have passed since the last
                // completed check.
                if ((DateTime.Now - LastCheckForDALRIVIK).TotalSeconds >= 4)
                {
                    string DALRIVIKBinary = dalrivikBaseService.DALRIVIKProductname;
                    bool isDALRIVIKRunning = false;
                    // Processes are looked up by the product name from the service, matched
                    // against process names without extension.
                    Process[] processes = Process.GetProcessesByName(DALRIVIKBinary);
                    int ownSessionId = Process.GetCurrentProcess().SessionId;
                    foreach (Process process in processes)
                    {
                        // Only a DALRIVIK process in this agent's own session counts, so another
                        // logged-on user's DALRIVIK does not keep this agent alive.
                        if (process.SessionId == ownSessionId)
                        {
                            isDALRIVIKRunning = true;
                            break;
                        }
                    }
                    if (!isDALRIVIKRunning)
                    {
                        // A missing DALRIVIK is treated as a failure only after it has been seen once,
                        // so the agent can start before DALRIVIK does.
                        if (wasDALRIVIKAlreadyDetected)
                        {
                            log.Info("Already running DALRIVIK process " + DALRIVIKBinary + " can not be found anymore.");
                            result = false;
                        }
                    }
                    else
                    {
                        result = true;
                        if (!wasDALRIVIKAlreadyDetected)
                        {
                            wasDALRIVIKAlreadyDetected = true;
                            log.Debug("Running DALRIVIK process " + DALRIVIKBinary + " has been found for the first time.");
                        }
                    }
                    // Updated only after a scan completes. If the scan throws, the next tick scans
                    // again instead of waiting 4 seconds.
                    LastCheckForDALRIVIK = DateTime.Now;
                }
            }
            catch (Exception e)
            {
                log.Error("Error checking for DALRIVIK", e);
            }
            return result;
        }

    }
}
