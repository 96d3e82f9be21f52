/*
 * Acts as a singleton adapter: it satisfies ILocalizationController by forwarding each call, with
 * its arguments unchanged, to the static LocalizationController.
 */
using DataLayer;
using HEAT.ObjectMatching.Controllers;
using HEAT.ObjectMatching.Localization;

namespace SaaS.WebUI.localization.src
{
    public class ObjectMatchingLocalizationHelper : ILocalizationController
    {
        /// <summary>
        /// The private constructor leaves this field as the only instance created inside the class,
        /// and callers reach the interface through it.
        /// </summary>
        public static ObjectMatchingLocalizationHelper Instance = new ObjectMatchingLocalizationHelper();

        public FieldTranslation GetCachedTranslationsByField(string objectType, string objectName, string propertyName, bool includeEnglish,
            DataLayer.ISessionContext context)
        {
            return LocalizationController.GetCachedTranslationsByField(objectType, objectName, propertyName, includeEnglish, context);
        }

        public void DeletePropertyTranslation(PropertySpecifier p, DataLayer.ISessionContext context)
        {
            LocalizationController.DeletePropertyTranslation(p, context);
        }

        public void AddPropertyTranslation(PropertySpecifier value, string packageId, DataLayer.ISessionContext context)
        {
            LocalizationController.AddPropertyTranslation(value, packageId, context);
        }

        private ObjectMatchingLocalizationHelper()
        {
        }
    }
}
