/*
 * Pairs a call id string with the time that call ended; both properties are set by callers after
 * the empty constructor.
 */
using System;
using log4net;

namespace PelreRel.Domain.Entities
{
    /// <summary>
    /// Representation eines beednetes Gespraeches.
    /// </summary>
    public class EndedCall
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public string callId { get; set; }
        public DateTime callEnded { get; set; }

        public EndedCall()
        {

        }
    }
}
