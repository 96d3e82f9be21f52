// Stands in for .NET Framework's System.DirectoryServices.Protocols (LDAP v3 client), which Mono 6.8 ships unimplemented
// (every call throws NotImplementedException): simple bind and search over LDAP/LDAPS (BER-encoded, RFC 4511).
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace System.DirectoryServices.Protocols
{
	/// <summary>A string filter (RFC 4515) encoded as the search request's Filter (RFC 4511 4.5.1.7).</summary>
	internal static class LdapFilter
	{
		public static byte[] Encode(string filter)
		{
			filter = string.IsNullOrWhiteSpace(filter) ? "(objectClass=*)" : filter.Trim();
			if (!filter.StartsWith("("))
			{
				filter = "(" + filter + ")";
			}
			int position = 0;
			var result = Parse(filter, ref position);
			if (position != filter.Length)
			{
				throw new LdapException(87, "The search filter is invalid.");
			}
			return result;
		}

		private static byte[] Parse(string f, ref int p)
		{
			if (p >= f.Length || f[p] != '(')
			{
				throw new LdapException(87, "The search filter is invalid.");
			}
			p++;
			byte[] result;
			char op = f[p];
			if (op == '&' || op == '|')
			{
				p++;
				var items = new List<byte[]>();
				while (p < f.Length && f[p] == '(')
				{
					items.Add(Parse(f, ref p));
				}
				result = Ber.Tlv(op == '&' ? 0xA0 : 0xA1, items.ToArray());
			}
			else if (op == '!')
			{
				p++;
				result = Ber.Tlv(0xA2, Parse(f, ref p));
			}
			else
			{
				int end = f.IndexOf(')', p);
				if (end < 0)
				{
					throw new LdapException(87, "The search filter is invalid.");
				}
				result = Item(f.Substring(p, end - p));
				p = end;
			}
			if (p >= f.Length || f[p] != ')')
			{
				throw new LdapException(87, "The search filter is invalid.");
			}
			p++;
			return result;
		}

		private static byte[] Item(string item)
		{
			int eq = item.IndexOf('=');
			if (eq <= 0)
			{
				throw new LdapException(87, "The search filter is invalid.");
			}
			string attribute = item.Substring(0, eq);
			string value = item.Substring(eq + 1);
			// Extensible-match items such as attr:rule:=value are not recognised: the whole text
			// before '=' becomes the attribute of an equality, presence or substring item, unlike
			// the .NET class, which encodes them as extensible matches.
			int tag = 0xA3;
			if (attribute.EndsWith(">")) { tag = 0xA5; attribute = attribute.TrimEnd('>'); }
			else if (attribute.EndsWith("<")) { tag = 0xA6; attribute = attribute.TrimEnd('<'); }
			else if (attribute.EndsWith("~")) { tag = 0xA8; attribute = attribute.TrimEnd('~'); }
			else if (value == "*") { return Ber.String(attribute, 0x87); }
			else if (value.Contains("*"))
			{
				var parts = value.Split('*');
				var subs = new List<byte[]>();
				for (int i = 0; i < parts.Length; i++)
				{
					if (parts[i].Length == 0) continue;
					int subTag = i == 0 ? 0x80 : i == parts.Length - 1 ? 0x82 : 0x81;
					subs.Add(Ber.Octets(Unescape(parts[i]), subTag));
				}
				return Ber.Tlv(0xA4, Ber.String(attribute), Ber.Tlv(Ber.Sequence, subs.ToArray()));
			}
			return Ber.Tlv(tag, Ber.String(attribute), Ber.Octets(Unescape(value)));
		}

		private static byte[] Unescape(string value)
		{
			var output = new MemoryStream();
			for (int i = 0; i < value.Length; i++)
			{
				if (value[i] == '\\' && i + 2 < value.Length && Uri.IsHexDigit(value[i + 1]) && Uri.IsHexDigit(value[i + 2]))
				{
					output.WriteByte(Convert.ToByte(value.Substring(i + 1, 2), 16));
					i += 2;
				}
				else
				{
					var bytes = Encoding.UTF8.GetBytes(value[i].ToString());
					output.Write(bytes, 0, bytes.Length);
				}
			}
			return output.ToArray();
		}
	}
}
