// Stands in for MailBee.NET (commercial mail library) (no NuGet package here): MailBee.AuthenticationMethods.
using System;

namespace MailBee
{
	[Flags]
	public enum AuthenticationMethods
	{
		None = 0,
		Regular = 1,
		Apop = 2,
		AuthLogin = 4,
		CramMd5 = 8,
		DigestMd5 = 16,
		Ntlm = 32,
		Msn = 64,
		Gssapi = 128,
		Plain = 256,
		SaslOAuth2 = 512,
		Auto = 1024
	}
}
