/*
 * Decides on a timer whether the watched application should be restarted. It scans a log file
 * backwards for configured phrases, and it limits how often it answers yes by keeping timestamps
 * in the current user's registry. setValues must run first: it clamps and stores the settings and
 * phrases that checkIfAppHasToRestart then uses. Each call to checkIfAppHasToRestart tests
 * isActive, waits until noOfSecsToCheck seconds have passed, counts the stored occurrences still
 * inside the time range, and only then calls checkBackToLastLogLine. That method reads a temp copy
 * of the log newest line first through readFile and remembers the newest valid line, so the next
 * scan stops where this one began.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using log4net;
using Microsoft.Win32;
using PelteLin.NET;

namespace PelreRel.Impl
{
    public class LogCheck
    {
        #region Private
        /// <summary>
        /// One static logger is shared by every instance, named after the declaring type.
        /// </summary>
        private static ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Starts at DateTime.MinValue, so the first call after setValues is always due to scan.
        /// </summary>
        private DateTime lastCheckDue = DateTime.MinValue;
        private string pathOfLogfile = "";
        /// <summary>
        /// Both stay at -1 until setValues runs; setValues clamps them to 0 or more.
        /// </summary>
        private int timerangeInMins = -1;
        private int noOfOccsInTimerange = -1;
        /// <summary>
        /// Seconds between scans; setValues turns 0 or any negative value into 0, which switches
        /// the check off.
        /// </summary>
        private int noOfSecsToCheck = 120;
        private string regPath = "";
        private string regKey = "";
        /// <summary>
        /// Phrases are only ever added by setValues and never cleared, so calling setValues again
        /// adds to the earlier phrases.
        /// </summary>
        private List<String> phrasesToSearchFor = new List<string>();
        /// <summary>
        /// A 1-based character position where the time stamp starts in a log line; isAValidLogLine
        /// reads from index posTimeStart - 1.
        /// </summary>
        private int posTimeStart = 12;
        /// <summary>
        /// Holds the newest valid line seen by the last scan. While it is empty, the next scan runs
        /// back to the start of the file.
        /// </summary>
        private string lastLogLine = "";


        #endregion

        #region Public

        /// <summary>
        /// These are the status values left in ErrorCode. Values of 0 or more are statuses, and the
        /// negative values mark failures.
        /// </summary>
        public const int LOGCHECK_OK = 0;
        public const int LOGCHECK_SEARCH_NOT_DUE_YET = 1;
        public const int LOGCHECK_NOTHING_TO_SEARCH_FOR = 2;
        public const int LOGCHECK_NEVER_SEARCHING = 3;
        public const int LOGCHECK_OCCS_IN_TIMERANGE_REACHED = 4;
        public const int LOGCHECK_CHECK_IS_SWITCHED_OFF = 5;
        public const int LOGCHECK_LOGFILE_DOES_NOT_EXIST = 6;
        public const int LOGCHECK_LOGFILE_COULD_NOT_BE_PREPARED = -1;
        public const int LOGCHECK_FAILED = -99;

        #region Properties

        /// <summary>
        /// Number of log lines processed during the last check.
        /// </summary>
        public int ProcessedLines { get; set; }

        /// <summary>
        /// Indicates that LogCheck processed the file fresh. 
        /// If false, the checking has been skipped for some reason
        /// </summary>
        public bool LogHasBeenAnalyzed { get; set; }

        /// <summary>
        /// Contains a successful or unsuccessful Errorcode of the last process.
        /// </summary>
        public int ErrorCode { get; set; }

        #endregion

        #region Functions

        /// <summary>
        /// Clamps the inputs before storing them. For example, a seconds value of 5 becomes 15, -3
        /// becomes 0 (off), and 150 occurrences becomes 99. It also resets the three result
        /// properties to their initial state.
        /// </summary>
        public void setValues(string thePathOfLogfile, int theTimerangeInMins, int theNoOfOccsInTimerange, int theNoOfSecsToCheck, string theRegPath, string theRegKey, List<string> theLinesToSearchFor, int thePosTimeStart = 12)
        {
            log.Debug("Initializing LogCheck:");
            pathOfLogfile = thePathOfLogfile;
            noOfSecsToCheck = theNoOfSecsToCheck;
            if (theNoOfSecsToCheck < 0)
            {
                noOfSecsToCheck = 0;
            }
            // The test uses the raw argument, so a negative value that was already set to 0 stays
            // 0 and is not raised to 15.
            if ((theNoOfSecsToCheck > 0) && (theNoOfSecsToCheck < 15)) //Min 15 sec time to read file as it can get large
            {
                noOfSecsToCheck = 15;
                log.Warn(string.Format("No of seconds to check can not be set to {0} seconds: The minimal value to be used is {1}", theNoOfSecsToCheck, noOfSecsToCheck));
            }

            timerangeInMins = theTimerangeInMins;
            if (theTimerangeInMins < 0)
            {
                timerangeInMins = 0;
            }
            noOfOccsInTimerange = theNoOfOccsInTimerange;
            if (theNoOfOccsInTimerange < 0)
            {
                noOfOccsInTimerange = 0;
            }
            if (theNoOfOccsInTimerange >= 100)
            {
                noOfOccsInTimerange = 99;
                log.Warn(string.Format("No of occurences in time range is limited to {1}, the configured value {0} can not be used.", theNoOfOccsInTimerange, noOfOccsInTimerange));
            }

            regPath = theRegPath;
            regKey = theRegKey;

            // A null list throws here. Blank or whitespace-only entries are dropped, while kept
            // phrases are stored untrimmed, so leading and trailing spaces remain part of the
            // match.
            foreach (var theLine in theLinesToSearchFor)
            {
                if ((!string.IsNullOrEmpty(theLine)) && (!String.IsNullOrEmpty(theLine.Trim())))
                {
                    phrasesToSearchFor.Add(theLine);
                }
            }

            if (noOfSecsToCheck > 0) {
                log.Debug(string.Format("The LogFile {0} is checked every {1} seconds for {2} phrases.", pathOfLogfile, noOfSecsToCheck, phrasesToSearchFor.Count));
                if (noOfOccsInTimerange > 0)
                {
                    log.Debug(string.Format("If the phrases occur more than {0} times in a {1} minute-range, the checks will be stopped.", noOfOccsInTimerange, timerangeInMins));
                    // Without a registry path and key, nothing is read or written, so no stored
                    // occurrences count against the limit.
                    if (string.IsNullOrEmpty(regPath) || (string.IsNullOrEmpty(regKey)))
                    {
                        log.Warn(string.Format("There is no registry key configured to store the occurences!"));
                    }
                }
            }
            else
            {
                log.Debug(string.Format("LogCheck is switched off."));
            }

            posTimeStart = thePosTimeStart;

            ProcessedLines = 0;
            LogHasBeenAnalyzed = false;
            ErrorCode = LOGCHECK_OK;
        }

        /// <summary>
        /// Checks if a Phrase occured in the log that let us restart the app up again
        /// </summary>
        /// <returns>True, if we shall open the app again</returns>
        public bool checkIfAppHasToRestart()
        {
            // The results are reset on every call, so after an early return the properties
            // describe only this call.
            bool res = false;
            ProcessedLines = 0;
            LogHasBeenAnalyzed = false;
            ErrorCode = LOGCHECK_OK;
            try
            {
                // isActive sets ErrorCode itself when it returns false, and the debug line below
                // reports that code.
                if (isActive())
                {
                    TimeSpan passedTimeSpan = DateTime.Now - lastCheckDue;
                    if (passedTimeSpan.TotalSeconds >= noOfSecsToCheck) //Time to check
                    {
                        // The timer is restarted before the scan, so a scan that fails or finds
                        // nothing still waits a full interval before the next try.
                        lastCheckDue = DateTime.Now;
                        string src = "";

                        if (!string.IsNullOrEmpty(regPath) && (!string.IsNullOrEmpty(regKey)))
                        {
                            src = readFromRegistry(regPath, regKey) ?? "";
                        }

                        // The registry value is a ';'-joined list of ISO time strings. Only
                        // entries no older than timerangeInMins minutes are kept in dates.
                        var rgTimes = src.Split(';');
                        List<DateTime> dates = new List<DateTime>();
                        foreach (var strDate in rgTimes)
                        {
                            DateTime date = SWUtil.getDateTimeFromISOString(strDate);
                            TimeSpan storedAgeTimeSpan = DateTime.Now - date;
                            if (storedAgeTimeSpan.TotalMinutes <= timerangeInMins)
                            {
                                dates.Add(date);
                            }

                        }
                        // Example with noOfOccsInTimerange 3 and a 60-minute range: three stored
                        // hits in the last hour still allow a scan, and a hit makes four. The next
                        // call then sees 4 > 3 and reports LOGCHECK_OCCS_IN_TIMERANGE_REACHED
                        // until older entries age out.
                        if (dates.Count <= noOfOccsInTimerange)
                        {
                            if (checkBackToLastLogLine())
                            {
                                res = true;
                                if (noOfOccsInTimerange > 0)
                                {
                                    // Only the in-range dates plus the new one are written back,
                                    // so expired entries are dropped from the registry on each
                                    // hit.
                                    dates.Add(DateTime.Now);
                                    string catDates = "";
                                    foreach (var date in dates)
                                    {
                                        if (!string.IsNullOrEmpty(catDates))
                                        {
                                            catDates += ";";
                                        }
                                        catDates += SWUtil.getDateTimeToISOStr(date);
                                    }
                                    writeToRegistry(regPath, regKey, catDates);
                                    log.Debug(string.Format("New Occurrance is stored in {0} {1}.", regPath, regKey));
                                }
                                else
                                {
                                    // When the limit is 0, nothing is stored. The count then
                                    // depends only on entries that earlier settings wrote.
                                    log.Debug(string.Format("New Occurrance is not stored for NoOfOccsInTimerange is not set."));
                                }
                            }
                        }
                        else
                        {
                            ErrorCode = LOGCHECK_OCCS_IN_TIMERANGE_REACHED;
                            log.Debug(string.Format("At LogCheck, there are more than {0} occurences in {1} minutes, no restarting!", noOfOccsInTimerange, timerangeInMins));
                            foreach (var d in dates)
                            {
                                log.Debug(string.Format("Occurence at {0}", d));
                            }
                        }
                    }
                    else
                    {
                        ErrorCode = LOGCHECK_SEARCH_NOT_DUE_YET;  //No Check needed
                    }
                }
                else
                {
                    log.Debug(string.Format("LogChecker is not active (Code {0})", ErrorCode));
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from the registry or from parsing stored dates,
                // ends the call with false and LOGCHECK_FAILED.
                log.Error(string.Format("Checking if App has to restart failed"), ex);
                ErrorCode = LOGCHECK_FAILED;
                res = false;
            }


            // The placeholders are out of order on purpose: {3} is ErrorCode and {1}, {2} describe
            // the scan.
            log.Debug(string.Format("checkIfAppHasToRestart returns {0} (Error/StatusCode is {3}, {1}({2} lines))", res,
                LogHasBeenAnalyzed ? "Log has been analyzed" : "No Log was read", ProcessedLines, ErrorCode));

            return res;
        }

        private bool isActive()
        {
            // All three tests run, so when several fail, ErrorCode keeps the last one set: nothing
            // to search for overrides switched off, which overrides a missing file.
            bool res = true;
            if (!File.Exists(pathOfLogfile))
            {
                ErrorCode = LOGCHECK_LOGFILE_DOES_NOT_EXIST;
                res = false;
            }
            if (noOfSecsToCheck <= 0)
            {
                ErrorCode = LOGCHECK_CHECK_IS_SWITCHED_OFF;  //Check is switched OFF
                res = false;
            }
            if (phrasesToSearchFor.Count == 0)
            {
                ErrorCode = LOGCHECK_NOTHING_TO_SEARCH_FOR;
                res = false;
            }
            return res;
        }

        /// <summary>
        /// Checks if the log file contains one of the phrases not longer after the last analyzed line
        /// </summary>
        /// <returns></returns>
        private bool checkBackToLastLogLine()
        {
            bool res = false;
            // This is set before the copy is tried, so it is true even when no copy could be made.
            LogHasBeenAnalyzed = true;
            string tempFilePath = "";
            try
            {
                string newLastLogLine = "";
                // The log is copied to a temp file and read from the copy, so the writing
                // application keeps its handle. GetTempFileName already creates the file, so only
                // a copy that succeeded is analyzed.
                tempFilePath = Path.GetTempFileName();
                bool copied = false;
                int tries = 0;
                // tries runs from 1 to 4, so the copy gets up to four attempts with a 200 ms pause
                // after each failed one.
                while (tries <= 3)
                {
                    tries++;
                    try
                    {
                        File.Copy(pathOfLogfile, tempFilePath, true);
                        copied = true;
                        break;
                    }
                    catch (Exception ex)
                    {
                        log.Warn(string.Format("Can not provide log copy {0} of to {1}", pathOfLogfile, tempFilePath), ex);
                    }
                    System.Threading.Thread.Sleep(200);
                }

                if (copied)
                {
                    ProcessedLines = 0;
                    // readFile yields the newest line first. Leaving this foreach early disposes
                    // the iterator, which closes the temp file before File.Delete below.
                    foreach (var line in readFile(tempFilePath))
                    {
                        ProcessedLines++;
                        // The newest line with a valid time stamp becomes the stop marker for the
                        // next scan. It is taken before the stop test, so an unchanged log keeps
                        // the same marker.
                        if (string.IsNullOrEmpty(newLastLogLine) && isAValidLogLine(line))  //First valid line is the new last line
                        {
                            newLastLogLine = line;
                        }
                        // A valid line that sorts at or below the stored marker, comparing whole
                        // lines and ignoring case, counts as already checked, and the scan stops
                        // before searching it.
                        if (!string.IsNullOrEmpty(lastLogLine) && (isAValidLogLine(line) && (String.Compare(line, lastLogLine, true) <= 0)))
                        {
                            log.Debug(string.Format("Break the analyzing for Log line '{0}' has been already checked.", lastLogLine));
                            break;
                        }
                        foreach (var phrase in phrasesToSearchFor)
                        {
                            // Matching is case-sensitive and uses the current culture. The first
                            // match ends the scan, and older lines in this pass are not searched.
                            if (line.IndexOf(phrase) >= 0)
                            {
                                log.Debug(string.Format("Phrase '{0}' could be found in logline '{1}'", phrase, line));
                                res = true;
                                break;
                            }
                        }
                        if (res)
                        {
                            break;
                        }
                    }

                    // The marker moves to the newest valid line even when the scan stopped at a
                    // match. If no valid line was found, it becomes empty, and the next scan reads
                    // the whole file.
                    lastLogLine = newLastLogLine;
                    log.Debug(string.Format("Newest processed log line was '{0}'", lastLogLine));
                    try
                    {
                        File.Delete(tempFilePath);
                    }
                    catch (Exception ex)
                    {
                        log.Warn(string.Format("Copied File {0} could not be deleted after analyzing", tempFilePath), ex);
                    }

                }
                else
                {
                    log.Error(string.Format("A copy of the log to analyze could not be made!"));
                    ErrorCode = LOGCHECK_LOGFILE_COULD_NOT_BE_PREPARED;
                    // Path.GetTempFileName has already created an empty file, so it is removed
                    // here as well.
                    File.Delete(tempFilePath);
                }

            }
            catch (Exception ex)
            {
                log.Error(string.Format("Error checking back in Logfile"), ex);
                ErrorCode = LOGCHECK_FAILED;
                if (File.Exists(tempFilePath))
                {
                    File.Delete(tempFilePath);
                }
            }
            return res;
        }

        /// <summary>
        /// Checks if the line starts with a know valid log time
        /// </summary>
        /// <param name="line">Logline</param>
        /// <returns>True if the line is valid to be analyzed</returns>
        private bool isAValidLogLine(string line)
        {
            bool res = false;
            // The line must be longer than posTimeStart + 8 characters. A posTimeStart below 1
            // makes Substring throw.
            if (line.Length > posTimeStart + 8)
            {
                // Example with posTimeStart 12: the 8 characters at indexes 11 to 18 are read.
                // Only their first two and last two characters must give a value of at least 0
                // from SWUtil.strToIntDef, which is passed -1 as its default, as with a pattern
                // such as hh:mm:ss.
                string s = line.Substring(posTimeStart - 1, 8);
                res = (SWUtil.strToIntDef(s.Substring(0, 2), -1) >= 0)
                    && (SWUtil.strToIntDef(s.Substring(6, 2), -1) >= 0);
            }


            return res;
        }

        /// <summary>
        /// Read the registry and get the key value
        /// </summary>
        /// <param name="subKey"></param>
        /// <param name="keyName"></param>
        /// <returns></returns>
        public string readFromRegistry(string subKey, string keyName)
        {
            // The key is opened read-only under HKEY_CURRENT_USER, and the value name is
            // upper-cased to match writeToRegistry.
            RegistryKey rk = Registry.CurrentUser;
            RegistryKey regSubKey = rk.OpenSubKey(subKey);
            if (regSubKey == null)
            {
                return null;
            }
            else
            {
                try
                {
                    // A missing value gives null. A non-string value makes the cast throw, which
                    // is logged and also gives null.
                    return (string)regSubKey.GetValue(keyName.ToUpper());
                }
                catch (Exception ex)
                {
                    log.Error(string.Format("Error reading {0} from Registry path {1}", keyName, subKey), ex);
                    return null;
                }
                finally
                {
                    regSubKey.Close();
                }
            }
        }

        /// <summary>
        /// Write to the registry
        /// </summary>
        /// <param name="subKey"></param>
        /// <param name="keyName"></param>
        /// <param name="theValue"></param>
        /// <returns></returns>
        public bool writeToRegistry(string subKey, string keyName, string theValue)
        {
            try
            {
                RegistryKey rk = Registry.CurrentUser;
                // CreateSubKey opens the key, or creates it if it does not exist, for writing. Any
                // failure is logged and reported as false.
                RegistryKey regSubKey = rk.CreateSubKey(subKey);
                regSubKey.SetValue(keyName.ToUpper(), theValue);
                regSubKey.Close();

                return true;
            }
            catch (Exception ex)
            {
                log.Error(string.Format("Error writing {0} in Registry path {1}", keyName, subKey), ex);
                return false;
            }

        }


        /// <summary>
        /// Reads the lines of a file in reverse order, starting with the last line
        /// </summary>
        /// <param name="filepath"></param>
        /// <returns></returns>

        public static IEnumerable<string> readFile(string filepath)
        {
            // This is an iterator, so the file is opened only on the first MoveNext and closed
            // when enumeration ends or is disposed.
            string line;

            // Open a FileStream to read from our file.
            // The using statement also closes the FileStream.
            using (FileStream fs = new FileStream(filepath, FileMode.Open, FileAccess.Read))
            {
                int i, offsetFromEnd = 0;
                StringBuilder sb = new StringBuilder();

                // When the position is set to offsetFromEnd and filemode is set to Read, 
                // business logic will take us to the last line of the input file.
                for (; -offsetFromEnd < fs.Length; offsetFromEnd--)
                {
                    // The file is read one byte at a time from the end. Each byte is cast straight
                    // to a char, so multi-byte characters are not decoded.
                    fs.Seek(offsetFromEnd - 1, SeekOrigin.End);
                    i = fs.ReadByte();

                    // Moved business login into if block as Environment.NewLine is 2 chars in length.
                    // So logic is now executed only once per line.
                    if (i == Convert.ToInt32(Convert.ToChar(Environment.NewLine.Substring(Environment.NewLine.Length - 1))) && sb.Length > 0)
                    {
                        line = Reverse(sb.ToString());
                        yield return line;
                        sb.Remove(0, sb.Length);
                    }

                    // The break byte is added after the yield, so each emitted line keeps its own
                    // terminator. For example, "ab\ncd\n" yields "cd\n" and then "ab\n".
                    sb.Append((char)i);
                }

                // Yield the last line in the file...
                // No additional check is made to see if line is null as null will not be returned
                // by the loop above.  There will always be at least a single line in a text file.
                line = Reverse(sb.ToString());
                yield return line;
                fs.Close();
            }
        }

        /// <summary>
        /// ReverseFunction of readLinesReverse
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static string Reverse(string str)
        {
            // This reverses the collected characters, which readFile gathered back to front, into
            // reading order.
            char[] rev = new char[str.Length];
            for (int i = 0; i < str.Length; i++)
                rev[i] = str[str.Length - 1 - i];
            return new string(rev);
        }


        #endregion

        #endregion
    }
}
