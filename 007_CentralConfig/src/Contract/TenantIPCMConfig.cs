/*
 * Serializable connection settings: URL, login id and password, two Click2Talk app names, a HOP
 * string, and message server host and port, all strings.
 */
using System;

namespace CentralConfig.Contract
{
	[Serializable]
	public class TenantIPCMConfig
	{
		public string Url { get; set; }

		public string LoginID { get; set; }

		public string Password { get; set; }

		public string Click2TalkApp { get; set; }

		public string Click2TalkAppAfterHours { get; set; }

		public string HOP { get; set; }

		public string MessageServerHost { get; set; }

		public string MessageServerPort { get; set; }
	}
}
