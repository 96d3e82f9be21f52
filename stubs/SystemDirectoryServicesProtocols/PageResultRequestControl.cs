// Stands in for .NET Framework's System.DirectoryServices.Protocols (LDAP v3 client), which Mono 6.8 ships unimplemented
// (every call throws NotImplementedException): simple bind and search over LDAP/LDAPS (BER-encoded, RFC 4511).
namespace System.DirectoryServices.Protocols
{
	/// <summary>Simple paged results (RFC 2696): realSearchControlValue ::= SEQUENCE { size INTEGER, cookie OCTET STRING }.</summary>
	public class PageResultRequestControl : DirectoryControl
	{
		public PageResultRequestControl() : this(512)
		{
		}

		public PageResultRequestControl(int pageSize) : base("1.2.840.113556.1.4.319", null, true, true)
		{
			PageSize = pageSize;
		}

		public PageResultRequestControl(byte[] cookie) : this(512)
		{
			Cookie = cookie;
		}

		public int PageSize { get; set; }

		public byte[] Cookie { get; set; } = new byte[0];

		public override byte[] GetValue()
		{
			return BerConverter.Encode("{io}", PageSize, Cookie ?? new byte[0]);
		}
	}
}
