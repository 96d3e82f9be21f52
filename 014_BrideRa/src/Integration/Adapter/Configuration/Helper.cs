/*
 * Lists the full names of the known connection definition types, leaving out the base
 * ConnectionDef; ResolveConnectionDefType accepts these names.
 */
using System.Collections.Generic;
using System.Linq;

namespace BrideRa.Integration.Adapter.Configuration
{
	public class Helper : HelperBase
	{
		public static IEnumerable<string> GetConnectionTypes()
		{
			return ConnectionDefTypes.Where(t => t != typeof(ConnectionDef)).Select(t => t.FullName);
		}
	}
}
