/*
 * RemoveObsolete deletes from the list, in place, every command whose parameterless isObsolete
 * returns true, and logs each removal.
 */
using OpenCTILibrary.Domain.Entities;
using OpenCTILibrary.Domain.Values;
using OpenCTILibrary.Domain.Aggregates;
using log4net;
using System.Reflection;

namespace OpenCTILibrary.Domain.Services {
	public class OpenCTICommandService {
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		public static void RemoveObsolete(OpenCTICommands commands) {
			// Walking backwards keeps the indexes of items not yet visited valid after RemoveAt
			// shifts later items down.
			for (int i = commands.Count - 1; i >= 0; i--) {
				if (commands[i].isObsolete()) {
					log.Debug("Command " + commands[i].CommandId + " for call " + commands[i].CallId + " is obsolete and will be removed.");
					commands.RemoveAt(i);
				}
			}
		}
	}
}
