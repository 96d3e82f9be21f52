/*
 * String constants for HTML-encoded angle brackets and ampersand, the matching placeholder tokens,
 * a single quote and an escaped double quote.
 */
namespace DataLayer.Conversions;

public static class Constants
{
    public const string LessThanSignEncoded = "&lt;";
    public const string GreaterThanSignEncoded = "&gt;";
    public const string LessThanSignPlaceholder = @"<_encoded_in_input";
    public const string GreaterThanSignPlaceholder = @">_encoded_in_input";
    public const string AmpersandEncoded = "&amp;";
    public const string AmpersandPlaceholder = "&_encoded_in_input";
    public const string SingleQuote = "'";
    /// <summary>
    /// This verbatim literal holds two characters: a backslash followed by a double quote.
    /// </summary>
    public const string EscapedDoubleQuote = @"\""";
}
