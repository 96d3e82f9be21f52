// Stands in for .NET Framework's System.DirectoryServices.Protocols (LDAP v3 client), which Mono 6.8 ships unimplemented
// (every call throws NotImplementedException): simple bind and search over LDAP/LDAPS (BER-encoded, RFC 4511).
using System.Collections;
using System.Text;

namespace System.DirectoryServices.Protocols
{
	/// <summary>An attribute and its values; values are kept as received and read as strings (UTF-8) or byte arrays.</summary>
	public class DirectoryAttribute : CollectionBase
	{
		public DirectoryAttribute()
		{
		}

		public DirectoryAttribute(string name, params object[] values)
		{
			Name = name;
			if (values != null)
			{
				foreach (var value in values)
				{
					List.Add(value);
				}
			}
		}

		public string Name { get; set; }

		public object this[int index]
		{
			get
			{
				var value = List[index];
				var bytes = value as byte[];
				if (bytes == null)
				{
					return value;
				}
				try
				{
					return new UTF8Encoding(false, true).GetString(bytes);
				}
				catch (ArgumentException)
				{
					return bytes;
				}
			}
			set
			{
				List[index] = value;
			}
		}

		public int Add(byte[] value) => List.Add(value);

		public int Add(string value) => List.Add(value);

		public object[] GetValues(Type valuesType)
		{
			if (valuesType == typeof(byte[]))
			{
				var result = new byte[Count][];
				for (int i = 0; i < Count; i++)
				{
					result[i] = List[i] as byte[] ?? Encoding.UTF8.GetBytes(Convert.ToString(List[i]));
				}
				return result;
			}
			if (valuesType == typeof(string))
			{
				var result = new string[Count];
				for (int i = 0; i < Count; i++)
				{
					result[i] = List[i] is byte[] ? Encoding.UTF8.GetString((byte[])List[i]) : Convert.ToString(List[i]);
				}
				return result;
			}
			throw new ArgumentException("Only string and byte[] values can be read.", nameof(valuesType));
		}
	}
}
