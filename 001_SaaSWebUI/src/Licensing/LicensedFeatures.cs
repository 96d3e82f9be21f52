/*
 * Answers and enforces feature licensing for the current request. A feature counts as licensed
 * only when the active controller is a LicenseServerController and the current HttpContext items
 * hold a session context; otherwise it is unlicensed. The Assert methods throw a ServiceException
 * with status 403 that names the feature.
 */
using System.Web;
using DataLayer;

namespace SaaS.WebUI.Licensing
{
    public static class LicensedFeatures
    {
        private const string ServiceCatalogFeature = "ServiceCatalog";
        private const string KnowledgeFeature = "Knowledge";
        private const string SelfServiceFeature = "SelfService";
        private const string SLMFeature = "SLM";

        /// <summary>
        /// Evaluated on every access; nothing is cached.
        /// </summary>
        public static bool ServiceCatalog => IsLicensed(ServiceCatalogFeature);

        public static bool Knowledge => IsLicensed(KnowledgeFeature);

        public static bool SelfService => IsLicensed(SelfServiceFeature);

        public static bool SLM => IsLicensed(SLMFeature);

        public static void AssertServiceCatalog()
        {
            Assert(ServiceCatalogFeature);
        }

        public static void AssertKnowledge()
        {
            Assert(KnowledgeFeature);
        }

        public static void AssertSLM()
        {
            Assert(SLMFeature);
        }

        public static void AssertSelfServiceServiceCatalog()
        {
            // Both features must be licensed; SelfService is checked first, so its name is the one
            // in the error when both are missing.
            Assert(SelfServiceFeature);
            Assert(ServiceCatalogFeature);
        }

        private static void Assert(string featureName)
        {
            if (!IsLicensed(featureName))
            {
                throw new Services.ServiceException(403, string.Format("Feature {0} is not licensed", featureName));
            }
        }

        private static bool IsLicensed(string featureName)
        {
            var controller = License.Controller as LicenseServerController;
            var sessionContext = HttpContext.Current?.Items[ContextConst.SessionContext] as ISessionContext;
            return controller != null && sessionContext != null && controller.IsFeatureLicensed(featureName, sessionContext);
        }
    }
}
