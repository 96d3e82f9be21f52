// Stands in for .NET Framework's System.DirectoryServices.Protocols (LDAP v3 client), which Mono 6.8 ships unimplemented
// (every call throws NotImplementedException): simple bind and search over LDAP/LDAPS (BER-encoded, RFC 4511).
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace System.DirectoryServices.Protocols
{
	/// <summary>BER (X.690) pieces: tag-length-value elements in definite length form.</summary>
	internal static class Ber
	{
		public const int Boolean = 0x01, Integer = 0x02, OctetString = 0x04, Null = 0x05, Enumerated = 0x0A, Sequence = 0x30, Set = 0x31;

		public static byte[] Tlv(int tag, byte[] content)
		{
			var output = new MemoryStream();
			output.WriteByte((byte)tag);
			int length = content.Length;
			if (length < 0x80)
			{
				output.WriteByte((byte)length);
			}
			else
			{
				var bytes = new List<byte>();
				for (int n = length; n > 0; n >>= 8)
				{
					bytes.Insert(0, (byte)(n & 0xFF));
				}
				output.WriteByte((byte)(0x80 | bytes.Count));
				output.Write(bytes.ToArray(), 0, bytes.Count);
			}
			output.Write(content, 0, content.Length);
			return output.ToArray();
		}

		public static byte[] Tlv(int tag, params byte[][] elements)
		{
			return Tlv(tag, Concat(elements));
		}

		public static byte[] Concat(IEnumerable<byte[]> elements)
		{
			var output = new MemoryStream();
			foreach (var element in elements)
			{
				output.Write(element, 0, element.Length);
			}
			return output.ToArray();
		}

		public static byte[] Int(long value, int tag = Integer)
		{
			var bytes = new List<byte>();
			do
			{
				bytes.Insert(0, (byte)(value & 0xFF));
				value >>= 8;
			}
			while (!((value == 0 && (bytes[0] & 0x80) == 0) || (value == -1 && (bytes[0] & 0x80) != 0)));
			return Tlv(tag, bytes.ToArray());
		}

		public static byte[] Bool(bool value) => Tlv(Boolean, new[] { value ? (byte)0xFF : (byte)0x00 });

		public static byte[] Octets(byte[] value, int tag = OctetString) => Tlv(tag, value ?? new byte[0]);

		public static byte[] String(string value, int tag = OctetString) => Tlv(tag, Encoding.UTF8.GetBytes(value ?? string.Empty));

		public static long ReadInt(byte[] content)
		{
			long value = content.Length > 0 && (content[0] & 0x80) != 0 ? -1 : 0;
			foreach (var b in content)
			{
				value = (value << 8) | b;
			}
			return value;
		}

		/// <summary>The elements (tag, content) one after another in a buffer.</summary>
		public static List<KeyValuePair<int, byte[]>> Read(byte[] buffer)
		{
			var elements = new List<KeyValuePair<int, byte[]>>();
			int position = 0;
			while (position < buffer.Length)
			{
				int tag = buffer[position++];
				int length = buffer[position++];
				if ((length & 0x80) != 0)
				{
					int count = length & 0x7F;
					length = 0;
					for (int i = 0; i < count; i++)
					{
						length = (length << 8) | buffer[position++];
					}
				}
				var content = new byte[length];
				Array.Copy(buffer, position, content, 0, length);
				position += length;
				elements.Add(new KeyValuePair<int, byte[]>(tag, content));
			}
			return elements;
		}

		/// <summary>One whole element from a stream (null at its end).</summary>
		public static byte[] ReadElement(Stream stream)
		{
			int tag = stream.ReadByte();
			if (tag < 0)
			{
				return null;
			}
			var header = new List<byte> { (byte)tag };
			int first = ReadByte(stream);
			header.Add((byte)first);
			int length = first;
			if ((first & 0x80) != 0)
			{
				length = 0;
				for (int i = 0; i < (first & 0x7F); i++)
				{
					int b = ReadByte(stream);
					header.Add((byte)b);
					length = (length << 8) | b;
				}
			}
			var element = new byte[header.Count + length];
			header.CopyTo(element);
			for (int read = 0; read < length;)
			{
				int n = stream.Read(element, header.Count + read, length - read);
				if (n <= 0)
				{
					throw new IOException("The LDAP server closed the connection.");
				}
				read += n;
			}
			return element;
		}

		private static int ReadByte(Stream stream)
		{
			int b = stream.ReadByte();
			if (b < 0)
			{
				throw new IOException("The LDAP server closed the connection.");
			}
			return b;
		}
	}
}
