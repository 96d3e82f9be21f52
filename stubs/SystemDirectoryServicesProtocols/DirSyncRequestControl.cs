// Stands in for .NET Framework's System.DirectoryServices.Protocols (LDAP v3 client), which Mono 6.8 ships unimplemented
// (every call throws NotImplementedException): simple bind and search over LDAP/LDAPS (BER-encoded, RFC 4511).
namespace System.DirectoryServices.Protocols
{
	/// <summary>Active Directory's DirSync control: SEQUENCE { flags INTEGER, maxBytes INTEGER, cookie OCTET STRING }.</summary>
	public class DirSyncRequestControl : DirectoryControl
	{
		public DirSyncRequestControl() : this(null, DirectorySynchronizationOptions.None, 1048576)
		{
		}

		public DirSyncRequestControl(byte[] cookie) : this(cookie, DirectorySynchronizationOptions.None, 1048576)
		{
		}

		public DirSyncRequestControl(byte[] cookie, DirectorySynchronizationOptions option) : this(cookie, option, 1048576)
		{
		}

		public DirSyncRequestControl(byte[] cookie, DirectorySynchronizationOptions option, int attributeCount)
			: base("1.2.840.113556.1.4.841", null, true, true)
		{
			Cookie = cookie;
			Option = option;
			AttributeCount = attributeCount;
		}

		public byte[] Cookie { get; set; }

		public DirectorySynchronizationOptions Option { get; set; }

		public int AttributeCount { get; set; }

		public override byte[] GetValue()
		{
			return BerConverter.Encode("{iio}", (int)Option, AttributeCount, Cookie ?? new byte[0]);
		}
	}
}
