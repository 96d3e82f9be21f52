/*
 * Formats bytes as lowercase hexadecimal with two digits per byte, so { 0x0A, 0xFF } gives "0aff".
 * A null array gives an empty string.
 */
using System.Text;

namespace DataLayer.Extensions
{
    public static class ByteExtensions
    {
        public static string ToHexString(this byte[] bytes)
        {
            if(bytes == null)
            {
                return string.Empty;
            }

            var hexCode = new StringBuilder();
            foreach (byte b in bytes)
                hexCode.Append(b.ToString("x2"));
            return hexCode.ToString();
        }
    }
}
