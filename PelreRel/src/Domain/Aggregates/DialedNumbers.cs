/*
 * Keeps a short-lived list of dialed numbers so that a number dialed again within ten seconds is
 * reported as a repeat. checkAndAddIfNec does all the work in one pass: it drops entries older
 * than the limit and looks for the same number. It then either reports the repeat or records the
 * number with the current time. The list itself is the only state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PelreRel.Domain.Entities;
using System.Reflection;


using log4net;

namespace PelreRel.Domain.Aggregates
{
    public class DialedNumbers : List<DialedNumber>
    {
        private static ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType); //Logger

        /// <summary>
        /// An entry is dropped only when its age is strictly greater than this, so a number dialed
        /// 0 s ago and again at 10 s still counts as a repeat, while one at 12 s is accepted.
        /// </summary>
        private const int MAX_SECONDS_FOR_DIALED_NUMBER = 10;

        public DialedNumbers()
            : base()
        {

        }

        public DialedNumbers(IEnumerable<DialedNumber> collection)
            : base()
        {
            this.AddRange(collection);
        }

        /// <summary>
        /// Check if someone dial that number within during the last MAX_SECONDS_FOR_DIALED_NUMBER seconds
        /// </summary>
        /// <param name="theNumber"></param>
        /// <returns></returns>
        public bool checkAndAddIfNec(string theNumber)
        {
            bool res = true;

            try
            {
                int i = 0;

                // The index advances only when nothing was removed, because RemoveAt shifts the
                // next entry into slot i.
                while (i < this.Count)
                {
                    DialedNumber dn = this[i];
                    TimeSpan ts = DateTime.Now.Subtract(dn.dialedAt);

                    if (ts.TotalSeconds > MAX_SECONDS_FOR_DIALED_NUMBER) //remove dialed number after 10 seconds
                    {
                        log.Debug("The DialedNumber " + dn.theDialedNumber + " (" + ts.TotalSeconds + " seconds ago)  is now removed from the management.");
                        this.RemoveAt(i);
                    }
                    else
                    {
                        //same number
                        if (dn.theDialedNumber == theNumber)
                        {
                            log.Debug("Number " + theNumber + " has been already dialed " + ts.TotalSeconds + " seconds ago");
                            res = false;
                            // Stopping here leaves any expired entries after the match in place
                            // until a later call reaches them.
                            break;
                        }
                        i++;
                    }
                }

                //add if neccessary
                if (res)
                {
                    DialedNumber newdn = new DialedNumber();
                    newdn.dialedAt = DateTime.Now;
                    newdn.theDialedNumber = theNumber;
                    this.Add(newdn);
                }

            }
            catch (Exception ex)
            {
                log.Error("Error checking and adding DialedNumber", ex);
            }

            // True means the number was new and has been stored, false means it is a repeat; if an
            // exception occurs before a match, the result stays true.
            return res;
        }

    }
}//ns
