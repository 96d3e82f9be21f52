// Stands in for .NET Framework's System.DirectoryServices.Protocols (LDAP v3 client), which Mono 6.8 ships unimplemented
// (every call throws NotImplementedException): simple bind and search over LDAP/LDAPS (BER-encoded, RFC 4511).
namespace System.DirectoryServices.Protocols
{
	public class DirSyncResponseControl : DirectoryControl
	{
		internal DirSyncResponseControl(bool isCritical, byte[] value) : base("1.2.840.113556.1.4.841", value, isCritical, true)
		{
			object[] decoded = value == null || value.Length == 0 ? new object[] { 0, 0, new byte[0] } : BerConverter.Decode("{iiO}", value);
			MoreData = (int)decoded[0] != 0;
			ResultSize = (int)decoded[1];
			Cookie = (byte[])decoded[2] ?? new byte[0];
		}

		public byte[] Cookie { get; }

		public bool MoreData { get; }

		public int ResultSize { get; }
	}
}
