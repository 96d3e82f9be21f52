/*
 * Named character constants plus a letter-or-digit test limited to ASCII.
 */
namespace ServiceManager.Shared
{
    public static class Char
    {
        public const char Comma = ',';
        public const char Dot = '.';
        public const char Slash = '/';
        public const char Backslash = '\\';
        public const char Hash = '#';
        public const char Space = ' ';

        /// <summary>
        /// Unlike char.IsLetterOrDigit, it accepts only a–z, A–Z and 0–9, so 'é' or a full-width
        /// digit returns false.
        /// </summary>
        public static bool IsAsciiLetterOrDigit(char value)
        {
            return (value >= 'a' && value <= 'z') || (value >= 'A' && value <= 'Z') || (value >= '0' && value <= '9');
        }
    }
}
