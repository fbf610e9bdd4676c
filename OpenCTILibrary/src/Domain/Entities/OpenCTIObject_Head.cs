/*
 * Carries header data as a serializable object: a version, a username, a DALRIVIK status code, a
 * last update time, status text and a string-to-string settings map. It provides two text forms
 * for logging. logMe writes these fields, except status text and settings, as one debug line, and
 * getLogStr returns a shorter string.
 */
using System;
using log4net;
using System.Reflection;
using System.Collections.Generic;

namespace OpenCTILibrary.Domain.Entities
{
    [Serializable]
    public class OpenCTIObject_Head
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private String version;
        private String username;
        private int dalrivikStatus;
        private DateTime lastUpdate;
        private String status_text;
        /// <summary>
        /// The constructor sets this to an empty map, but the setter accepts any value, null
        /// included.
        /// </summary>
        private Dictionary<String, String> octiSettings;

        public String Version
        {
            get { return version; }
            set { version = value; }
        }

        public String Username
        {
            get { return username; }
            set { username = value; }
        }

        public int DALRIVIKStatus
        {
            get { return dalrivikStatus; }
            set { dalrivikStatus = value; }
        }

        public DateTime LastUpdate
        {
            get { return lastUpdate; }
            set { lastUpdate = value; }
        }

        public String StatusText
        {
            get { return status_text; }
            set { status_text = value; }
        }

        public Dictionary<String, String> OCTISettings
        {
            get { return octiSettings; }
            set { octiSettings = value; }
        }

        /// <summary>
        /// OCTISettings starts empty rather than null.
        /// </summary>
        public OpenCTIObject_Head()
        {
            this.DALRIVIKStatus = 0;
            this.OCTISettings = new Dictionary<string, string>();
        }

        public void logMe()
        {
            // LastUpdate uses the sortable "s" pattern; if it was never set, it prints
            // DateTime.MinValue as 0001-01-01T00:00:00.
            log.Debug("Version: " + this.Version + " User: " + this.Username + " DALRIVIKStatus: " + this.DALRIVIKStatus + " LastUpdate: " + this.LastUpdate.ToString("s"));
        }

        public string getLogStr()
        {
            // Shorter than logMe: status and last update are left out.
            return "Version: " + this.Version + " User: " + this.Username;
        }
    }
}
