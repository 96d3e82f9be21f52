using System.Configuration;

namespace SaaS.WebUI.MetadataValidation
{
    /// <summary>
    /// Default implementation to fetch the Meta compatibility version from WebConfig in SM web application
    /// </summary>
    public class AppServerMetaCompatibilityImplementer : MetaDataDefinition.AbstractBaseMetaCompatibilityImpl
    {
        private static int GetMetaCompatibilityLevel()
        {
            int outValue;
            int.TryParse(ConfigurationManager.AppSettings["MetaCompatibilityLevel"] ?? "", out outValue);
            return outValue <= 0 ? -1 : outValue;
        }

        /// <summary>
        /// gets meta revision
        /// </summary>
        /// <param name="tenantId">tenant id</param>
        /// <returns>revision</returns>
        public override int GetMetaRevision(string tenantId)
        {
            int outValue = MetaDataDefinition.TenantUtility.GetMetaRevision(tenantId);
            return outValue <= 0 ? GetMetaCompatibilityLevel() : outValue;
        }
    }
}
