/*
 * Branding settings stored as metadata, with the MetaDataType attribute naming Frs_def_branding
 * and BrandingID. Id reads and writes BrandingID. The read-only interface returns the option
 * dictionary and the link lists as the same objects.
 */
using System;
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	[MetaDataType("Frs_def_branding", "BrandingID")]
	public class BrandingOptions : IMetaData, IBrandingOptions
	{
		public string BrandingID { get; set; }
		public string LogoImage { get; set; }
		public string SkinCssName { get; set; }
		public Dictionary<string, object> UiOptions { get; set; }
		public List<ExternalLink> TopLinks { get; set; }
		public List<ExternalLink> BottomLinks { get; set; }
		public SelectorOptions SelectorOptions { get; set; }
		public SystemMenuOptions SystemMenuOptions { get; set; }
		public bool EnableNewUI { get; set; }
		public bool EnableNewSSLandingPage { get; set; }
		public bool EnableMobileAnalystUI { get; set; }
		public bool SelfServiceRole { get; set; }
		public bool SSExtendedRole { get; set; }
		public DateTime LastModified { get; set; }
		public string ModifiedBy { get; set; }
		/// <summary>
		/// Id and BrandingID are one value, so setting either changes both.
		/// </summary>
		public string Id
		{
			get { return BrandingID; }
			set { BrandingID = value; }
		}
		public int Revision { get; set; }
		public int TenantMetaRevision { get; set; }

		IReadOnlyDictionary<string, object> IBrandingOptions.UiOptions => UiOptions;
		IReadOnlyList<ExternalLink> IBrandingOptions.TopLinks => TopLinks;
		IReadOnlyList<ExternalLink> IBrandingOptions.BottomLinks => BottomLinks;

		/// <summary>
		/// MemberwiseClone is shallow: the clone shares UiOptions, both link lists and the selector
		/// and menu options, so editing one of these through the clone changes the original.
		/// </summary>
		public object Clone()
		{
			return MemberwiseClone();
		}
	}
}
