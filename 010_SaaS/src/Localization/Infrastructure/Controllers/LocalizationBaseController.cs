/*
 * Implements ILocalizationController by forwarding each of its three calls, with unchanged
 * arguments, to the static methods of SaaS.WebUI.LocalizationController. All behavior, including
 * caching and error handling, therefore comes from that class. This instance holds no state.
 */
using DataLayer;
using DataLayer.Localization;
using HEAT.ObjectMatching.Localization;

namespace SaaS.Localization.Infrastructure.Controllers
{
    public class LocalizationBaseController : ILocalizationController
    {
        public FieldTranslation GetCachedTranslationsByField(string objectType, string objectName, string propertyName, bool includeEnglish, ISessionContext context)
        {
            return SaaS.WebUI.LocalizationController.GetCachedTranslationsByField(objectType, objectName, propertyName, includeEnglish, context);
        }

        public void DeletePropertyTranslation(PropertySpecifier p, ISessionContext context)
        {
            SaaS.WebUI.LocalizationController.DeletePropertyTranslation(p, context);
        }

        public void AddPropertyTranslation(PropertySpecifier value, string packageId, ISessionContext context)
        {
            SaaS.WebUI.LocalizationController.AddPropertyTranslation(value, packageId, context);
        }
    }
}
