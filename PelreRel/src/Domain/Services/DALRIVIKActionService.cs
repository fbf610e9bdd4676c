using log4net;

using OpenCTILibrary;
using PelteLin.NET;

using PelreRel.Domain.Entities;


namespace PelreRel.Domain.Services
{
    /// <summary>
    /// Implementation eines Service Layers zum Verarbeiten von Aktionen
    /// </summary>
    public class DALRIVIKActionService
    {
        /// <summary>
        /// Service layer for processing actions; at present it holds only the logger and a default
        /// constructor.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public DALRIVIKActionService()
        {

        }
    }
}
