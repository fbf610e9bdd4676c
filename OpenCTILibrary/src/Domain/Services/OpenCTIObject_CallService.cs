/*
 * Groups static operations on a single call, AnswerCall and EndCall, alongside a class logger.
 */
using OpenCTILibrary.Domain.Entities;
using log4net;
using System.Reflection;

namespace OpenCTILibrary.Domain.Services
{
    public class OpenCTIObject_CallService
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static void AnswerCall(OpenCTIObject_Call call)
        {

        }

        public static void EndCall(OpenCTIObject_Call call)
        {

        }
    }
}
