/*
 * Declares an empty service class whose only member is a static log4net logger bound to its own
 * type, created once for the class; it has no instance state or behavior.
 */
using log4net;
using PelreRel.Domain.Entities;
using OpenCTILibrary.Domain.Entities;
using PelreRel;
using OpenCTILibrary.Domain.Aggregates;
using OpenCTILibrary.Domain.Services;
using System.Reflection;

namespace PelreRel.Domain.Services
{
    public class DALRIVIKConfigService
    {
        public DALRIVIKConfigService(){}
        
        //Instance of the logger
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
