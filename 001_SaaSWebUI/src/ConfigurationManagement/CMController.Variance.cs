/*
 * Uses objectRecId as the record id, or objectId when objectRecId is null or empty, and passes it
 * to GetBaselineInfo along with the variance id and the object name.
 */
namespace SaaS.WebUI.ConfigurationManagement
{
    using DataLayer;
    using SaaS.WebUI.Services;

    public partial class CMController
    {
        public static GenericResult GetVarianceDashbaordGrid(string varianceId, string objectName, string objectRecId, string objectId, ISessionContext context)
        {
            string recId = string.IsNullOrEmpty(objectRecId) ? objectId : objectRecId;
            return GetBaselineInfo(varianceId, recId, objectName, context);
        }
    }
}
