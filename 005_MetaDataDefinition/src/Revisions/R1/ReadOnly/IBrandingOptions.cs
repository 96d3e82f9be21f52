/*
 * Read-only branding settings: an identifier, a logo, skin CSS, a string-keyed bag of UI options,
 * top and bottom link lists, selector and system-menu options, switches for new UI pages and for
 * roles, and who last changed them and when.
 */
using System;
using System.Collections.Generic;
using MetaDataDefinition.Attributes;

namespace MetaDataDefinition.Revisions.R1.ReadOnly
{
	[MetaDataInterface]
	public interface IBrandingOptions : IReadOnlyMetaData
	{
		string BrandingID { get; }
		string LogoImage { get; }
		string SkinCssName { get; }
		IReadOnlyDictionary<string, object> UiOptions { get; }
		IReadOnlyList<ExternalLink> TopLinks { get; }
		IReadOnlyList<ExternalLink> BottomLinks { get; }
		SelectorOptions SelectorOptions { get; }
		SystemMenuOptions SystemMenuOptions { get; }
		bool EnableNewUI { get; }
		bool EnableNewSSLandingPage { get; }
		bool EnableMobileAnalystUI { get; }
		bool SelfServiceRole { get; }
		bool SSExtendedRole { get; }
		DateTime LastModified { get; }
		string ModifiedBy { get; }
	}
}
