/*
 * Picks a name for a request offering template that is not yet taken.
 */
using DataLayer;
using HEAT.ServiceCatalog.Controllers;

namespace SaaS.WebUI.ServiceCatalog
{
    public static class RequestOfferingMetadataUpdate
    {
        /// <summary>
        /// Caps the numbered tries at 1000; after that a GUID suffix is used.
        /// </summary>
        private const int MaxCopies = 1000;

        /// <summary>
        /// A null or empty name becomes the localized "Request Offering", and any other name is
        /// trimmed. A free name is returned as it is, and so is a taken one unless appendCopyNumber
        /// is set. Otherwise numbered names are tried in order, so if "Laptop" and "Laptop (1)" are
        /// taken the result is "Laptop (2)".
        /// </summary>
        public static string GetNewTemplateName(string templateName, bool appendCopyNumber, ISessionContext sessionContext, IConnection connection)
        {
            string baseName = string.IsNullOrEmpty(templateName) ? S._S("Request Offering") : templateName.Trim();
            if (ServiceReqTemplateController.IsTemplateNameUnique(baseName, sessionContext))
            {
                return baseName;
            }

            if (!appendCopyNumber)
            {
                return baseName;
            }

            for (int i = 1; i <= MaxCopies; i++)
            {
                string candidate = string.Format("{0} ({1})", baseName, i);
                if (ServiceReqTemplateController.IsTemplateNameUnique(candidate, sessionContext))
                {
                    return candidate;
                }
            }

            return baseName + " " + ODB.NewGuid(sessionContext.ApplicationID());
        }
    }
}
