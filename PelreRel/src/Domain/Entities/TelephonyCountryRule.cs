using log4net;

namespace PelreRel.Domain.Entities
{
    /// <summary>
    /// Representation einer "Laendernummernregel" - sie beinhaltet Dinge wie z.B. symbolischen
    /// Namen, i.e. welches Land, Kennung der Internationalen Regel, Kennung innerhalb des Landes
    /// etc.
    /// </summary>
    public class TelephonyCountryRule
    {
        /// <summary>
        /// Dialing rules of one country. Every string field starts as "" rather than null, which
        /// lets DALRIVIKPhoneNumber call StartsWith and IsNullOrEmpty on these rules without null
        /// checks.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private string _CountryCode = "";

        private string _InternationalRule = "";

        private string _LongDistanceRule = "";

        private string _Name = "";

        /// <summary>
        /// Not initialised, so it is 0 unless set.
        /// </summary>
        private int _NameResourceId;

        private string _SameAreaRule = "";

        public string CountryCode
        {
            get
            {
                return this._CountryCode;
            }
            set
            {
                this._CountryCode = value;
            }
        }

        public string InternationalRule
        {
            get
            {
                return this._InternationalRule;
            }
            set
            {
                this._InternationalRule = value;
            }
        }

        public string LongDistanceRule
        {
            get
            {
                return this._LongDistanceRule;
            }
            set
            {
                this._LongDistanceRule = value;
            }
        }

        public string Name
        {
            get
            {
                return this._Name;
            }
            set
            {
                this._Name = value;
            }
        }

        public int NameResourceId
        {
            get
            {
                return this._NameResourceId;
            }
            set
            {
                this._NameResourceId = value;
            }
        }

        public string SameAreaRule
        {
            get
            {
                return this._SameAreaRule;
            }
            set
            {
                this._SameAreaRule = value;
            }
        }

        public TelephonyCountryRule()
        {

        }

        /// <summary>
        /// Writes all fields at Debug level, for checking which rule was loaded.
        /// </summary>
        public void LogMe()
        {
            log.Debug("CountryCode       " + this.CountryCode);
            log.Debug("Name              " + this.Name);
            log.Debug("InternationalRule " + this.InternationalRule);
            log.Debug("LongDistanceRule  " + this.LongDistanceRule);
            log.Debug("SameAreaRule      " + this.SameAreaRule);
            log.Debug("NameResourceId    " + this.NameResourceId);
        }
    }
}
