// Stands in for .NET Framework's System.DirectoryServices.Protocols (LDAP v3 client), which Mono 6.8 ships unimplemented
// (every call throws NotImplementedException): simple bind and search over LDAP/LDAPS (BER-encoded, RFC 4511).
namespace System.DirectoryServices.Protocols
{
	public abstract class DirectoryResponse
	{
		internal DirectoryResponse(ResultCode resultCode, string matchedDN, string errorMessage, DirectoryControl[] controls)
		{
			ResultCode = resultCode;
			MatchedDN = matchedDN;
			ErrorMessage = errorMessage;
			Controls = controls ?? new DirectoryControl[0];
		}

		public ResultCode ResultCode { get; }

		public string MatchedDN { get; }

		public string ErrorMessage { get; }

		public virtual DirectoryControl[] Controls { get; }

		public string RequestId { get; internal set; }
	}
}
