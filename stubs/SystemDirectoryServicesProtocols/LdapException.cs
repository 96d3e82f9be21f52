// Stands in for .NET Framework's System.DirectoryServices.Protocols (LDAP v3 client), which Mono 6.8 ships unimplemented
// (every call throws NotImplementedException): simple bind and search over LDAP/LDAPS (BER-encoded, RFC 4511).
namespace System.DirectoryServices.Protocols
{
	public class LdapException : DirectoryException
	{
		public LdapException()
		{
		}

		public LdapException(string message) : base(message)
		{
		}

		public LdapException(int errorCode, string message) : base(message)
		{
			ErrorCode = errorCode;
		}

		public LdapException(int errorCode, string message, Exception inner) : base(message, inner)
		{
			ErrorCode = errorCode;
		}

		public int ErrorCode { get; }

		public string ServerErrorMessage { get; internal set; }
	}
}
