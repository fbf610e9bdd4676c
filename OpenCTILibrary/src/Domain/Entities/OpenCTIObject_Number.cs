/*
 * Holds a phone number both as separate country code, area code and local number and as one Number
 * string, plus extra parameters. The parts and the full string are set independently, and nothing
 * here derives one from the other.
 */
using System;
using System.Collections.Generic;
using log4net;
using System.Reflection;

namespace OpenCTILibrary.Domain.Entities
{
    [Serializable]
    public class OpenCTIObject_Number
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private String countryCode;
        private String areaCode;
        private String localNumber;
        private String number;
        private Dictionary<String, String> parameters;

        public String CountryCode
        {
            get { return countryCode; }
            set { countryCode = value; }
        }

        public String AreaCode
        {
            get { return areaCode; }
            set { areaCode = value; }
        }

        public String LocalNumber
        {
            get { return localNumber; }
            set { localNumber = value; }
        }

        public String Number
        {
            get { return number; }
            set { number = value; }
        }

        public Dictionary<String, String> Params
        {
            get { return parameters; }
            set { parameters = value; }
        }

        /// <summary>
        /// Only Params is initialised; the string parts stay null until they are set.
        /// </summary>
        public OpenCTIObject_Number()
        {
            this.Params = new Dictionary<String, String>();
        }

        /// <summary>
        /// Writes three debug lines, the first one prefixed with txt. String concatenation turns a
        /// null part into empty text, so unset parts print as blanks.
        /// </summary>
        public void logMe(string txt)
        {
            log.Debug(txt + " - CountryCode " + this.CountryCode + ", AreaCode " + this.AreaCode);
            log.Debug("  LocalNumber " + this.LocalNumber);
            log.Debug("  Number " + this.Number);
        }
    }
}
