/*
 * Pairs the text of a dialed number with the time it was dialed; callers set both properties after
 * the empty constructor.
 */
using System;
using log4net;

namespace PelreRel.Domain.Entities
{
    /// <summary>
    /// Representation eine angewaheltne Telefonnummer.
    /// </summary>
    public class DialedNumber
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public string theDialedNumber { get; set; }
        public DateTime dialedAt { get; set; }

        public DialedNumber()
        {

        }
    }
}
