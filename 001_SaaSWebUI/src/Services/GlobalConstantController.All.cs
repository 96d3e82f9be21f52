/*
 * Returns all global constants as a new list, which is empty rather than null when the underlying
 * lookup returns null.
 */
using System.Collections.Generic;
using System.Linq;
using DataLayer;

namespace SaaS.WebUI.Services
{
	public partial class GlobalConstantController
	{
		public static List<DataLayer.GlobalConstant> getAllGlobalConstants(ISessionContext context)
		{
			return (GlobalConstants.getAllGlobalConstants(context) ?? new List<DataLayer.GlobalConstant>()).ToList();
		}
	}
}
