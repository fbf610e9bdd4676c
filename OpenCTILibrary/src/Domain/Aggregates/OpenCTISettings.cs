/*
 * Holds key–value settings, finds one by key (the first match, or null) and writes all of them to
 * the debug log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using System.Reflection;
using OpenCTILibrary.Domain.Entities;
using PelteLin.NET;

namespace OpenCTILibrary.Domain.Aggregates {

	[Serializable]
	public class OpenCTISettings : List<OpenCTISetting> {
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		public OpenCTISettings() {

		}

		public OpenCTISettings(IEnumerable<OpenCTISetting> collection) {
			this.AddRange(collection);
		}

		public OpenCTISetting this[String key] {
			get { return (from o in this where o.Key == key select o).FirstOrDefault(); }
		}

		public void logMe(string txt) {
			log.Debug(txt);
			// len is the digit count of Count and is passed as the width to SWUtil.intTo0Str. For
			// example, 9 settings give ceil(log10 10)=1 and 10 settings give ceil(log10 11)=2.
			int len = Convert.ToInt16(Math.Ceiling(Math.Log10(Count + 1)));
			for (int cnt = 0; cnt < Count; cnt++) {
				log.Debug(SWUtil.intTo0Str(cnt + 1, len) + " - " + this[cnt].Key + "-->" + this[cnt].Value);
			}
			log.Debug("---- end of " + Count + " settings ----");
		}

	}
}
