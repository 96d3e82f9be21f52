// Stands in for .NET Framework's System.DirectoryServices.Protocols (LDAP v3 client), which Mono 6.8 ships unimplemented
// (every call throws NotImplementedException): simple bind and search over LDAP/LDAPS (BER-encoded, RFC 4511).
using System.Collections.Generic;
using System.Text;

namespace System.DirectoryServices.Protocols
{
	/// <summary>
	/// BER encoding and decoding by format string: { } a sequence, i and e an integer and enumerated, b a boolean,
	/// o and O an octet string (byte[]), s a string (UTF-8), n a null; in decoding also a (string), m and O (byte[]), x (skip).
	/// </summary>
	public static class BerConverter
	{
		public static byte[] Encode(string format, params object[] value)
		{
			var stack = new Stack<List<byte[]>>();
			var current = new List<byte[]>();
			int next = 0;
			foreach (char ch in format)
			{
				switch (ch)
				{
					case '{':
						stack.Push(current);
						current = new List<byte[]>();
						break;
					case '}':
						var sequence = Ber.Tlv(Ber.Sequence, current.ToArray());
						current = stack.Pop();
						current.Add(sequence);
						break;
					case 'i':
						current.Add(Ber.Int(Convert.ToInt64(value[next++])));
						break;
					case 'e':
						current.Add(Ber.Int(Convert.ToInt64(value[next++]), Ber.Enumerated));
						break;
					case 'b':
						current.Add(Ber.Bool(Convert.ToBoolean(value[next++])));
						break;
					case 'o':
					case 'O':
					case 'X':
						current.Add(Ber.Octets(value[next++] as byte[]));
						break;
					case 's':
						current.Add(Ber.String(value[next++] as string));
						break;
					case 'n':
						current.Add(Ber.Tlv(Ber.Null, new byte[0]));
						break;
					case 't':
					case ' ':
						break;
					default:
						throw new ArgumentException("Format character '" + ch + "' is not supported.", nameof(format));
				}
			}
			return Ber.Concat(current);
		}

		public static object[] Decode(string format, byte[] value)
		{
			var result = new List<object>();
			var stack = new Stack<Tuple<List<KeyValuePair<int, byte[]>>, int>>();
			var elements = Ber.Read(value ?? new byte[0]);
			int position = 0;
			foreach (char ch in format)
			{
				if (ch == '{')
				{
					var inner = Ber.Read(elements[position].Value);
					stack.Push(Tuple.Create(elements, position + 1));
					elements = inner;
					position = 0;
					continue;
				}
				if (ch == '}')
				{
					var outer = stack.Pop();
					elements = outer.Item1;
					position = outer.Item2;
					continue;
				}
				if (ch == ' ' || ch == 't')
				{
					continue;
				}
				var element = position < elements.Count ? elements[position++].Value : null;
				switch (ch)
				{
					case 'i':
					case 'e':
						result.Add(element == null ? 0 : (int)Ber.ReadInt(element));
						break;
					case 'b':
						result.Add(element != null && element.Length > 0 && element[0] != 0);
						break;
					case 'a':
						result.Add(element == null ? null : Encoding.UTF8.GetString(element));
						break;
					case 'O':
					case 'o':
					case 'm':
						result.Add(element);
						break;
					case 'x':
						break;
					default:
						throw new ArgumentException("Format character '" + ch + "' is not supported.", nameof(format));
				}
			}
			return result.ToArray();
		}
	}
}
