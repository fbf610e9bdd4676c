/*
 * Loads the Windows telephony country list from the local machine registry into
 * TelephonyCountryRule entries and looks them up by country code. LoadGlobalTelephonyRules reads
 * one entry per country subkey. It trims each dialing rule to its first run of digits with
 * GetStrippedNumber and appends the entry. Lookups return the first entry whose code matches, so
 * they find nothing until a load has run. A second load appends another copy of every entry, and
 * lookups still return the first one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PelreRel.Domain.Entities;
using System.Reflection;

using Microsoft.Win32;
using log4net;

namespace PelreRel.Domain.Aggregates
{
    public class TelephonyCountryRules : List<TelephonyCountryRule>
    {
        private static ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType); //Logger

        public TelephonyCountryRules()
            : base()
        {

        }

        public TelephonyCountryRules(IEnumerable<TelephonyCountryRule> collection)
            : base()
        {
            this.AddRange(collection);
        }

        /// <summary>
        /// The comparison is an exact, case-sensitive string match against the stored code text.
        /// </summary>
        public TelephonyCountryRule GetTelephonyCountryRule(string sCountryCode)
        {
            TelephonyCountryRule ctry = null;
            foreach (TelephonyCountryRule ctryRule in this)
                if (ctryRule.CountryCode == sCountryCode)
                {
                    ctry = ctryRule;
                    break;
                }
            return ctry;
        }

        public bool IsCountryCodeValid(string sCountryCode)
        {
            return (GetTelephonyCountryRule(sCountryCode) != null);
        }

        public bool LoadGlobalTelephonyRules()
        {
            bool reval = false;
            try
            {
                // The 64-bit view is requested first so that a 32-bit process still reads the
                // native key instead of the redirected one.
                RegistryKey regLocalMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                if (regLocalMachine == null)
                {
                    regLocalMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                    log.Debug("TelephonyCountryRules.LoadGlobalTelephonyRules read from 32bit registry");
                }
                else
                    log.Debug("TelephonyCountryRules.LoadGlobalTelephonyRules read from 64bit registry");
                RegistryKey regCountry = regLocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Telephony\Country List");
                if (regCountry == null)
                {
                    // This second key name is tried only when the first does not exist.
                    regCountry = regLocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Telephony\Country/region List");
                }
                // When neither key exists, nothing is added and the method returns false after
                // closing the base key.
                if (regCountry != null)
                {
                    String[] arSubKeys = regCountry.GetSubKeyNames();
                    foreach (String subKeyName in arSubKeys)
                    {
                        using (RegistryKey regCountryId = regCountry.OpenSubKey(subKeyName))
                        {
                            TelephonyCountryRule ctry = new TelephonyCountryRule();
                            // Missing values default to an empty string. The code value is kept as
                            // its ToString text whatever its registry type, so lookups must pass
                            // that text. The other values are cast to string and throw if stored
                            // as another type.
                            ctry.CountryCode = regCountryId.GetValue("CountryCode","").ToString();
                            ctry.InternationalRule = (string)regCountryId.GetValue("InternationalRule","");
                            ctry.LongDistanceRule = (string)regCountryId.GetValue("LongDistanceRule","");
                            ctry.Name = (string)regCountryId.GetValue("Name","");
                            ctry.SameAreaRule = (string)regCountryId.GetValue("SameAreaRule","");

                            // Each rule keeps only its first run of digits, for example "x12-34"
                            // becomes "12" and a rule with no digits becomes "".
                            ctry.InternationalRule = TelephonyCountryRules.GetStrippedNumber(ctry.InternationalRule);
                            ctry.LongDistanceRule = TelephonyCountryRules.GetStrippedNumber(ctry.LongDistanceRule);
                            ctry.SameAreaRule = TelephonyCountryRules.GetStrippedNumber(ctry.SameAreaRule);

                            this.Add(ctry);
                        }
                    }
                    regCountry.Close();
                    reval = true;
                }
                regLocalMachine.Close();
            }
            catch(Exception e)
            {
                // Entries added before the failure stay in the list even though false is returned.
                log.Error("Error loading Country Lists from Registry",e);
                reval = false;
            }
            return reval;
        }

        public void logAll()
        {
            log.Debug("All TelephonyCountryRules:");

            foreach (TelephonyCountryRule ctryRule in this)
            {
                // Each rule writes its own log lines through LogMe, in list order.
                ctryRule.LogMe();
            }
        }

        /// <summary>
        /// Skips leading non-digits, collects the first contiguous run of digits and stops at the
        /// next non-digit. Empty input gives "", and null input throws when foreach reads it.
        /// </summary>
        public static string GetStrippedNumber(string original)
        {
            string reval = "";
            bool inNum = false;
            foreach (char ch in original)
            {
                if (Char.IsDigit(ch))
                {
                    reval += ch;
                    inNum = true;
                }
                else if (inNum)
                    break;
            }
            return reval;
        }


    }
}
