/*
 * Keeps a list of commands whose size AddToList caps. When the list reaches MAX_IN_COMMANDLIST
 * entries, AddToList drops the oldest ones down to AFTER_PURGE_IN_COMMANDLIST and then appends the
 * new command.
 */
using System.Collections.Generic;
using OpenCTILibrary.Domain.Entities;
namespace OpenCTILibrary.Domain.Aggregates
{
    public class OpenCTICommands:List<OpenCTILibrary.Domain.Entities.OpenCTICommand>
    {
		public OpenCTICommands()
		{
		}
		
		public OpenCTICommands(IEnumerable<OpenCTICommand> collection)
		{
		    AddRange(collection);
		}

		public bool ExistsByCommandId(int commandId)
		{
			foreach (OpenCTICommand command in this)
			{
				if (command.CommandId == commandId)
				{
					return true;
				}
			}
			return false;
		}
		
		public void AddToList(OpenCTICommand command)
		{
			// With the defaults, a list of 50 loses its first 5 items, leaving 45, and then grows
			// to 46. Add and AddRange do not apply this cap.
			if (this.Count >= OpenCTICommands.MAX_IN_COMMANDLIST)
			{
				// remove first from list
				this.RemoveRange(0, (this.Count - OpenCTICommands.AFTER_PURGE_IN_COMMANDLIST));
			}
			this.Add(command);
		}
		
		public static int MAX_IN_COMMANDLIST = 50;
		
		public static int AFTER_PURGE_IN_COMMANDLIST = 45;
    }
}
