using System;
using OpenCTILibrary;
using PelteLin.NET;
using PelreRel.Domain.Services;
using log4net;

namespace PelreRel.Domain.Entities
{
    /// <summary>
    /// Representation einer von DALRIVIK gelieferte Telefonnummer, welche je
    /// nach Einstellung von einem der von DALRIVIK selbst ermittelten Formaten
    /// abweichen kann. Wird z.B. in der Apothekensoftware die Telephonieengine
    /// des Anlagengloebus verwendet, dann kann die von DALRIVIK ermittelte
    /// Telefonnummer eines externen Anrufes nur als Teilnehmernummer ohne
    /// Vorwahl vorliegen. Allerdings benoetigt die Telefonanlage, welche den
    /// Anruf durchstellen soll, die Telefonnummer mit vorangestellter Vorwahl
    /// und der Dynamics-CRM-Server liest aus DALRIVIK natuerlich entweder die eine oder
    /// die andere Nummernform, je nach Einstellung der Telephonieengine aus.
    /// 
    /// Deshalb benoetigen wir Methoden, eine einmal gelesene Nummer in beliebigen
    /// Formaten fuer beliebige Land und Gebiete zuverlassig darzustellen, bzw. die
    /// Nummer in ihre einzelnen Komponenten zu zerlegen, sprich in:
    /// 
    /// internationale Prefix, Laendervorwahl, Ortskennzahl, Teilnehemernummer
    /// </summary>
    public class DALRIVIKPhoneNumber
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Process-wide dialing rules of the local site, shared by every instance and set through
        /// setLocalData. Until that runs they are "", which turns off the rule-prefix checks in the
        /// constructor.
        /// </summary>
        public static string LocalInterRule = "";
        public static string LocalLongDistRule = "";
        public static string LocalCountryCode = "";
        public static string LocalAreaCode = "";
        public static string LocalSameAreaRule = "";

        /// <summary>
        /// Type codes used by the constructor.
        /// </summary>
        public const int NUMBER_FORMAT_TYPE_UNDEFINED = 0;
        public const int NUMBER_FORMAT_TYPE_INTERNATIONAL = 1;
        public const int NUMBER_FORMAT_TYPE_LONGDISTANCE = 2;
        public const int NUMBER_FORMAT_TYPE_SAMEAREA = 3;
        public const int NUMBER_FORMAT_TYPE_INTERNAL = 4;

        public string theNumber { get; set; }
        public string InternationalRule { get; set; }
        public string LongDistanceRule { get; set; }
        public string CountryCode { get; set; }
        public string AreaCode { get; set; }
        public string LocalNumber { get; set; }
        public string InternalNumber { get; set; }

        /// <summary>
        /// Splits sPhoneNumber into InternationalRule, CountryCode, LongDistanceRule and
        /// LocalNumber, based on the static local rules and the country rule looked up by
        /// DALRIVIKBaseService. AreaCode always stays "", so LocalNumber keeps the area code. A null
        /// sPhoneNumber throws on the first StartsWith.
        /// </summary>
        public DALRIVIKPhoneNumber(string sPhoneNumber)
        {
            // A local copy is trimmed step by step while the property keeps the input unchanged.
            string theNumber = sPhoneNumber;
            this.theNumber = sPhoneNumber;

            /* 
            * At first we have to find out the type of the phonenumber, because
            * we can only start splitting the number into single parts when we know
            * the type of the number ... we know at least four types of telephone-
            * numbers : 
            * 
            * * international numbers:  usually these numbers start with a + or the
            *                           local international rule which can vary
            *                           depending on the country of the dialing place
            *                           where our local computer "stands".
            *                           
            * * long-distance numbers:  usually these numbers start with the long-
            *                           distance rule which is defined for some 
            *                           countries, so not all countries offer it and
            *                           thats the reason why not all numbers are 
            *                           bound to be a long-distance-number
            * 
            * * same-area numbers:      these numbers usually are some kind of own
            *                           numbers (that does NOT mean at any case that
            *                           they are extension-numbers or numbers that
            *                           don't need the area-code)
            *
            * * internal / "extension-numbers": some numbers might be too short at
            *                                      least in comparison with all the other
            *                                      numbers - so they've got to be a different
            *                                      kind of numbers e.g. internal / "extension
            *                                      numbers"
            * 
            */

            int iPhoneNumberType = NUMBER_FORMAT_TYPE_UNDEFINED;

            string sLocalInterRule = DALRIVIKPhoneNumber.LocalInterRule;
            string sLocalLongDistRule = DALRIVIKPhoneNumber.LocalLongDistRule;
            string sLocalSameAreaRule = DALRIVIKPhoneNumber.LocalSameAreaRule;

            // The checks run in a fixed order: "+" before the local international rule, and both
            // before the long-distance rule, since these prefixes can overlap (for example "00"
            // begins with "0").
            if (
                theNumber.StartsWith("+") &&
                (!String.IsNullOrEmpty("+"))
               )
            {
                iPhoneNumberType = NUMBER_FORMAT_TYPE_INTERNATIONAL;
            }
            else if (
                     theNumber.StartsWith(sLocalInterRule) &&
                     (!String.IsNullOrEmpty(sLocalInterRule))
                    )
            {
                iPhoneNumberType = NUMBER_FORMAT_TYPE_INTERNATIONAL;
            }
            else if (
                     theNumber.StartsWith(sLocalLongDistRule) &&
                     (!String.IsNullOrEmpty(sLocalLongDistRule))
                    )
            {
                iPhoneNumberType = NUMBER_FORMAT_TYPE_LONGDISTANCE;
            }
            else if (
                    !String.IsNullOrEmpty(sLocalSameAreaRule) &&
                    theNumber.StartsWith(sLocalSameAreaRule)
                    )
            {
                iPhoneNumberType = NUMBER_FORMAT_TYPE_SAMEAREA;
            }
            else
            {
                // Anything without a known prefix is treated as internal and passes through with
                // the local country code.
                iPhoneNumberType = NUMBER_FORMAT_TYPE_INTERNAL;
            }

            /*
             * We must also check if there's an international rule in the phone number -
             * that means we rebuild the phone-number but without the international rule
             */

            if (iPhoneNumberType == NUMBER_FORMAT_TYPE_INTERNATIONAL)
            {
                if(
                    theNumber.StartsWith("+") &&
                    (!String.IsNullOrEmpty("+"))
                  )
                {
                    // Example: "+4930123" becomes "4930123".
                    theNumber = theNumber.Substring("+".Length, theNumber.Length - "+".Length);
                }
                else if (
                         theNumber.StartsWith(sLocalInterRule) &&
                         (!String.IsNullOrEmpty(sLocalInterRule))
                        )
                {
                    theNumber = theNumber.Substring(sLocalInterRule.Length, theNumber.Length - sLocalInterRule.Length);
                }
            }

            /*
             * At this point we need to find out which country the number we have
             * belongs to...
             * 
             * - if the detected type for "number" is an international number, we need
             *   to look for the country code
             * - otherwise we can assume that the country is the same where we are
             */

            InternationalRule = sLocalInterRule;

            string sCountryCode = "";

            int i;

            if (iPhoneNumberType == NUMBER_FORMAT_TYPE_INTERNATIONAL)
            {
                // Tries prefixes of length 1 to 4 and keeps the shortest one DALRIVIKBaseService
                // accepts as a country code. If none is accepted, sCountryCode ends up "" and the
                // rule lookup below gets "".
                for (i = 1; i <= 4; i++)
                {
                    if (theNumber.Length >= i)
                    {
                        sCountryCode = theNumber.Substring(0, i);

                        if (
                            DALRIVIKBaseService.IsCountryCodeValid(sCountryCode)
                            )
                        {
                            break;
                        }
                    }

                    // Reset so that a rejected prefix does not survive as the country code after
                    // the loop.
                    sCountryCode = "";
                }
            }
            else
            {
                sCountryCode = DALRIVIKPhoneNumber.LocalCountryCode;
            }

            CountryCode = sCountryCode;

            /*
             * RemoveCountryCode from the number ... but this code should only be called,
             * if the iPhoneNumberType is set to international, because if the iPhoneNumberType
             * is other than that the number doesn't begin with a country-code, otherwise
             * it really would had been an international number!
             */

            TelephonyCountryRule pcr = DALRIVIKBaseService.GetTelephonyCountryRule(sCountryCode);

            // Without a rule the number is left as it stands after the prefix removal, and
            // LongDistanceRule stays unset on this instance.
            if (pcr != null)
            {
                if (iPhoneNumberType == NUMBER_FORMAT_TYPE_INTERNATIONAL)
                {
                    theNumber = theNumber.Remove(0, pcr.CountryCode.Length);
                }

                sLocalLongDistRule = pcr.LongDistanceRule;

                if (iPhoneNumberType == NUMBER_FORMAT_TYPE_INTERNATIONAL)
                {
                    // Drops a long-distance prefix written after the country code, such as the "0"
                    // in "+49 030...".
                    if (
                        theNumber.StartsWith(sLocalLongDistRule) && 
                        !String.IsNullOrEmpty(sLocalLongDistRule)
                       )
                    {
                        theNumber = theNumber.Remove(0, sLocalLongDistRule.Length);
                    }
                }
                else if (iPhoneNumberType == NUMBER_FORMAT_TYPE_LONGDISTANCE)
                {
                    // For long-distance numbers the prefix is cut by length only; the rule used
                    // here is the one of the number's own country, which for this type is the
                    // local country.
                    theNumber = theNumber.Substring(sLocalLongDistRule.Length, theNumber.Length - sLocalLongDistRule.Length);
                }

                LongDistanceRule = sLocalLongDistRule;

                sLocalSameAreaRule = pcr.SameAreaRule;

                if (
                    iPhoneNumberType == NUMBER_FORMAT_TYPE_SAMEAREA &&
                    !String.IsNullOrEmpty(sLocalSameAreaRule)
                    )
                {
                    theNumber = theNumber.Substring(sLocalSameAreaRule.Length, theNumber.Length - sLocalSameAreaRule.Length);
                }
            }
            else
            {
                log.Error("Can not find a rule for country code " + sCountryCode);
            }

            /*
             * theNumber now should only contain contain the area and telephone-number
             * of our number.
             */

            AreaCode = "";

            /*
             * The currently last parameter we can grab from the number will be the 
             * TelephoneNumber, that will be the last leftover from that group, and
             * our final return-value!
             */

            LocalNumber = theNumber;

            log.Debug("Phone number parsed: " + sPhoneNumber);
            log.Debug("  LocalAreaCode: " + LocalAreaCode);
            log.Debug("  LocalCountryCode: " + LocalCountryCode);
            log.Debug("  LocalInternationalRule: " + LocalInterRule);
            log.Debug("  LocalLongDistanceRule: " + LocalLongDistRule);
            log.Debug("  LocalSameAreaRule: " + LocalSameAreaRule);
            log.Debug("  AreaCode: " + AreaCode);
            log.Debug("  CountryCode: " + CountryCode);
            log.Debug("  InternationalRule: " + InternationalRule);
            log.Debug("  LocalNumber: " + LocalNumber);
            log.Debug("  LongDistanceRule: " + LongDistanceRule);
        }

        /// <summary>
        /// Local international rule, country code, then the number, for example "00" + "49" +
        /// "30123" = "004930123".
        /// </summary>
        public string getFormat1()
        {
            string sRet = DALRIVIKPhoneNumber.LocalInterRule;

            sRet += CountryCode;
            sRet += AreaCode;
            sRet += LocalNumber;

            return sRet;
        }

        public string getFormat2()
        {
            // The "+" is stored with a leading backslash, giving "\+4930123", so callers receive
            // the escaped form.
            string sRet = "\\+";

            sRet += CountryCode;
            sRet += AreaCode;
            sRet += LocalNumber;

            return sRet;
        }

        /// <summary>
        /// Dialable form: a foreign number gets the international rule and country code, a domestic
        /// one gets the long-distance rule instead.
        /// </summary>
        public string getFormat3()
        {
            string sRet = "";

            if (CountryCode != DALRIVIKPhoneNumber.LocalCountryCode)
            {
                sRet += DALRIVIKPhoneNumber.LocalInterRule;
                sRet += CountryCode;
            }
            else
            {
                sRet += DALRIVIKPhoneNumber.LocalLongDistRule;
            }

            sRet += AreaCode;
            sRet += LocalNumber;

            return sRet;
        }

        /// <summary>
        /// Same as getFormat1, but keeps the country's long-distance prefix after the country code
        /// when the rule has one.
        /// </summary>
        public string getFormat4()
        {
            string sRet = DALRIVIKPhoneNumber.LocalInterRule;

            sRet += CountryCode;

            if(!String.IsNullOrEmpty(LongDistanceRule))
            {
                sRet += LongDistanceRule;
            }

            sRet += AreaCode;
            sRet += LocalNumber;

            return sRet;
        }

        /// <summary>
        /// Display variant of getFormat4 with the long-distance prefix in parentheses, for example
        /// "0049 (0) 30123".
        /// </summary>
        public string getFormat5()
        {
            string sRet = DALRIVIKPhoneNumber.LocalInterRule;

            sRet += CountryCode;

            if (!String.IsNullOrEmpty(LongDistanceRule))
            {
                sRet += " (";
                sRet += LongDistanceRule;
                sRet += ") ";
            }

            sRet += AreaCode;
            sRet += LocalNumber;

            return sRet;
        }

        public string getFormat6()
        {
            string sRet = "\\+";

            sRet += CountryCode;

            if (!String.IsNullOrEmpty(LongDistanceRule))
            {
                sRet += LongDistanceRule;
            }

            sRet += AreaCode;
            sRet += LocalNumber;

            return sRet;
        }

        public string getFormat7()
        {
            string sRet = "\\+";

            sRet += CountryCode;

            if (!String.IsNullOrEmpty(LongDistanceRule))
            {
                sRet += " (";
                sRet += LongDistanceRule;
                sRet += ") ";
            }

            sRet += AreaCode;
            sRet += LocalNumber;

            return sRet;
        }

        /// <summary>
        /// Returns the remaining number only, without any prefix.
        /// </summary>
        public string getFormat8()
        {
            return LocalNumber;
        }

        /// <summary>
        /// Like getFormat3, but a domestic number gets no prefix at all.
        /// </summary>
        public string getFormat9()
        {
            string sRet = "";

            if (CountryCode != DALRIVIKPhoneNumber.LocalCountryCode)
            {
                sRet += DALRIVIKPhoneNumber.LocalInterRule;
                sRet += CountryCode;
            }

            sRet += AreaCode;
            sRet += LocalNumber;

            return sRet;
        }

        /// <summary>
        /// Loads the local site's dialing rules from the country rule for countryCode. If no rule
        /// is found, the previous static values stay untouched and only an error is logged.
        /// </summary>
        public static void setLocalData(string countryCode)
        {
            TelephonyCountryRule tcr = DALRIVIKBaseService.GetTelephonyCountryRule(countryCode);

            if (tcr != null)
            {
                log.Debug("Found and using country rule for " + countryCode + "...");
                LocalInterRule = tcr.InternationalRule;
                LocalCountryCode = tcr.CountryCode;
                LocalLongDistRule = tcr.LongDistanceRule;
                LocalAreaCode = "";
                LocalSameAreaRule = tcr.SameAreaRule;
            }
            else
            {
                log.Error("No country rule for " + countryCode + " can be found!!!");
            }
        }
    }
}
