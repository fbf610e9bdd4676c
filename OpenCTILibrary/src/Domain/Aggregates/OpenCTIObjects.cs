/*
 * A list type for OpenCTIObject items that adds only a static logger.
 */
using System.Collections.Generic;
using OpenCTILibrary.Domain.Entities;
using log4net;
using System.Reflection;

namespace OpenCTILibrary.Domain.Aggregates {
	public class OpenCTIObjects : List<OpenCTIObject> {
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
	}
}
