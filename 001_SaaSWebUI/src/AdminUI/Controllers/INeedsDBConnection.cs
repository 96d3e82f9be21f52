/*
 * Lets an object be handed an existing database connection to work with.
 */
using DataLayer;

namespace SaaS.WebUI.AdminUI.Controllers
{
	internal interface INeedsDBConnection
	{
		void SetConnection(IConnection connection);
	}
}
