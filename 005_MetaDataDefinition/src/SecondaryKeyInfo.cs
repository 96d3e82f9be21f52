/*
 * Holds one session key value with its expiry and renewal start, its keys, revision, build, time
 * zone, role, flags, single-sign-on ids, provider name, hash and version.
 */
using System;

namespace MetaDataDefinition
{
	public class SecondaryKeyInfo
	{
		public string Value { get; set; }
		public DateTime Expiration { get; set; }
		public DateTime RenewStart { get; set; }
		public string IPCMKey1 { get; set; }
		public string IPCMKey2 { get; set; }
		public int DBRevision { get; set; }
		public string BuildVersion { get; set; }
		public int TZOffset { get; set; }
		public string Timezone { get; set; }
		public string Role { get; set; }
		public int Perks { get; set; }
		public bool IsAnonymous { get; set; }
		public bool IsSelfService { get; set; }
		public bool IsTempPassword { get; set; }
		public string SsoLoginId { get; set; }
		public string SsoSessionIndex { get; set; }
		public string AuthProviderName { get; set; }
		public string Hash { get; set; }
		public int Version { get; set; }

		/// <summary>
		/// Every member is a string, DateTime, int or bool, so this MemberwiseClone copy can be
		/// changed without affecting the original.
		/// </summary>
		public SecondaryKeyInfo Clone()
		{
			return (SecondaryKeyInfo)MemberwiseClone();
		}
	}
}
