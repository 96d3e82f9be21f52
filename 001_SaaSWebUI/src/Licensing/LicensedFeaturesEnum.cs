/*
 * Licensed features, each tagged with a display name and a license key attribute.
 */
namespace SaaS.WebUI.Licensing
{
	public enum LicensedFeaturesEnum
	{
		[FeatureName("Service Catalog")]
		[LicenseKey("ServiceCatalog")]
		ServiceCatalog,

		[FeatureName("Knowledge")]
		[LicenseKey("Knowledge")]
		Knowledge,

		[FeatureName("Self Service")]
		[LicenseKey("SelfService")]
		SelfService,

		[FeatureName("Service Level Management")]
		[LicenseKey("SLM")]
		SLM
	}
}
