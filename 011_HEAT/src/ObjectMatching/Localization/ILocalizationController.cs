/*
 * Contract for reading cached translations of one property and for adding or deleting property
 * translations. Each call is scoped by a session context, and adding also takes a package id.
 */
using DataLayer;

namespace HEAT.ObjectMatching.Localization
{
    public interface ILocalizationController
    {
        FieldTranslation GetCachedTranslationsByField(string objectType, string objectName, string propertyName, bool includeEnglish, ISessionContext context);

        void DeletePropertyTranslation(PropertySpecifier p, ISessionContext context);

        void AddPropertyTranslation(PropertySpecifier value, string packageId, ISessionContext context);
    }
}
