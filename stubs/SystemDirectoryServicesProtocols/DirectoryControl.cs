// Stands in for .NET Framework's System.DirectoryServices.Protocols (LDAP v3 client), which Mono 6.8 ships unimplemented
// (every call throws NotImplementedException): simple bind and search over LDAP/LDAPS (BER-encoded, RFC 4511).
namespace System.DirectoryServices.Protocols
{
	public class DirectoryControl
	{
		private readonly byte[] _value;

		public DirectoryControl(string type, byte[] value, bool isCritical, bool serverSide)
		{
			Type = type;
			_value = value;
			IsCritical = isCritical;
			ServerSide = serverSide;
		}

		public string Type { get; }

		public bool IsCritical { get; set; }

		public bool ServerSide { get; set; }

		public virtual byte[] GetValue()
		{
			return _value == null ? new byte[0] : (byte[])_value.Clone();
		}
	}
}
