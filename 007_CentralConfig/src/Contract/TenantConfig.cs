/*
 * Serializable per-tenant configuration: identity and URLs, status, mode flags, anonymous access,
 * attachment and password-hash settings, revision and key timeout numbers, and nested Uno
 * landscape, saved-search and database settings.
 */
using System;
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1;

namespace CentralConfig.Contract
{
	[Serializable]
	public class TenantConfig
	{
		public string TenantRecordID { get; set; }

		public string TenantUrl { get; set; }

		public string DisplayName { get; set; }

		public string Status { get; set; }

		/// <summary>
		/// AlternateUrls and CorsUrls are arrays with no initialiser, so they are null until set.
		/// </summary>
		public string[] AlternateUrls { get; set; }

		public string[] CorsUrls { get; set; }

		public bool IsConfigDB { get; set; }

		public bool IsInMaintenanceMode { get; set; }

		public bool IsStagingEnvironment { get; set; }

		public bool IsFedRamp { get; set; }

		public bool IsMetaReadOnly { get; set; }

		/// <summary>
		/// Exclusions are plain strings, not MetaReadOnlyExclusionComponentKey values.
		/// </summary>
		public List<string> MetaReadOnlyExclusionList { get; set; }

		public bool AnonymousAccess { get; set; }

		public string AnonymousLoginID { get; set; }

		public string AttachmentPath { get; set; }

		public string AttachmentSaveType { get; set; }

		public string PasswordHashAlgorithm { get; set; }

		public bool RequireEulaAcceptance { get; set; }

		public bool EnhancedSearchIndexButton { get; set; }

		public bool UpgradeRecId { get; set; }

		public int MetaRevision { get; set; }

		public int SecondaryKeyExpirationTimeoutMinutes { get; set; }

		public string UNOTenantURL { get; set; }

		/// <summary>
		/// Nested objects are not initialised and may be null.
		/// </summary>
		public UnoLandscape UnoLandscape { get; set; }

		public SavedSearchSettings SavedSearchSettingsData { get; set; }

		public TenantDbConfiguration TenantDbConfiguration { get; set; }
	}
}
