using System;
using System.Text;
using SharedLocalization;

namespace DataLayer.Expressions.TextFunctions
{
	/// <summary>
	/// DecodeString(text, encodingOption)
	/// <para>Decodes the string value passed in using the given decoding format.</para>
	/// </summary>
	internal class DecodeStringFunction : BaseEncodeStringFunction
	{
		public override string Name => "DecodeString";

		protected override string EncodeOrDecode(string text, string encodingOption)
		{
			switch (encodingOption)
			{
				case StringEncodingOptions.Base64:
					return DecodeFromBase64(text);
				case StringEncodingOptions.BackslashCRLF:
					return text.Replace(@"\n", "\n").Replace(@"\r", "\r");
				case StringEncodingOptions.BackslashQuote:
					return text.Replace(@"\""", @"""");
				case StringEncodingOptions.DoubleQuote:
					return text.Replace(@"""""", @"""");
				default:
					return text;
			}
		}

		private static string DecodeFromBase64(string text)
		{
			var utf8encoding = Encoding.UTF8;
			try
			{
				var decoded = Convert.FromBase64String(text);
				return utf8encoding.GetString(decoded);
			}
			catch (FormatException)
			{
				// Since the text argument is not a well-formed base-64 string, return the original text.
				return text;
			}
		}
	}
}
