// Stands in for DotNetOpenAuth (OpenID 2.0 relying party) (no NuGet package here): DotNetOpenAuth.OpenId.Identifier.
using System;

namespace DotNetOpenAuth.OpenId
{
	[Serializable]
	public class Identifier
	{
		public Identifier(string value)
		{
			if (value == null)
			{
				throw new ArgumentNullException("value");
			}

			OriginalString = value;
		}

		public string OriginalString { get; private set; }

		/// <summary>
		/// Keeps the text unchanged; the library parses and normalizes it.
		/// </summary>
		public static implicit operator Identifier(string identifier)
		{
			return identifier == null ? null : new Identifier(identifier);
		}

		public static implicit operator string(Identifier identifier)
		{
			return identifier == null ? null : identifier.OriginalString;
		}

		public override string ToString()
		{
			return OriginalString;
		}
	}
}
