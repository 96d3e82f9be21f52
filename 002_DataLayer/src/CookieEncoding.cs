using System;
using System.Text;

namespace DataLayer
{
    public static class CookieEncoding
    {
        public static string Encode(string value)
        {
            if(value == null) return ""; 
			return Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
        }

        public static string Decode(string value)
        {
            if (String.IsNullOrEmpty(value))
                return value;// Nothing to decode

            try
            {
                return Encoding.UTF8.GetString(Convert.FromBase64String(value));
            }
            catch(Exception) // could fail at Convert.FromBase64String
            {
                // Assume it was an old uri encoded value            
                return value;
            }
        }
    }
}
