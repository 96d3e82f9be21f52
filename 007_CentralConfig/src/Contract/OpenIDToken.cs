/*
 * Serializable stored token with key, short token type, subject, client, expiry time and a
 * JsonCode string.
 */
using System;

namespace CentralConfig.Contract
{
	[Serializable]
	public class OpenIDToken
	{
		public string Key { get; set; }

		public short TokenType { get; set; }

		public string SubjectId { get; set; }

		public string ClientId { get; set; }

		public DateTime Expiry { get; set; }

		public string JsonCode { get; set; }
	}
}
