/*
 * Exposes a deactivation entry point that forwards to DeactivateListItem without a parent id.
 */
using DataLayer;

namespace SaaS.WebUI.AdminUI.Controllers.ApplicationSetup
{
	internal static partial class ApplicationSetupGenericController
	{
		public static T RecoverableDeactivateListItem<T>(ISessionContext ctx, string id) where T : SetupListItem, new()
		{
			return DeactivateListItem<T>(ctx, id);
		}
	}
}
