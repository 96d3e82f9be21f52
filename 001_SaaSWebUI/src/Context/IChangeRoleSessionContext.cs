/*
 * A session context that also offers ChangeRole, which takes the role as a string.
 */
using DataLayer;

namespace SaaS.WebUI.Context
{
	public interface IChangeRoleSessionContext : ISessionContext
	{
		void ChangeRole(string role);
	}
}
