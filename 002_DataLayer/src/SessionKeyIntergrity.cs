/*
 * Builds the two derived strings of a session key. One is a Base64 HMAC-SHA1 over the "|"-joined
 * session fields, keyed with the UTF8 encryption key. The other is the '#'-joined key text that
 * carries that hash.
 */
namespace DataLayer
{
    using System.Globalization;
    using System.Security.Cryptography;
    using System.Text;

    public static class SessionKeyIntergrity
    {
        public static string CreateSessionKeyHash(string tenantId, string loginId, string currentRole, string sessionId, int dbRevision, string buildVersion, string encryptionKey, SessionPerks perks, bool tempPassword = false)
        {
            // The hash order (session id before revision, role after build version) differs from
            // the order of the '#' string, so the two must not be mixed up.
            var text = string.Join(
                "|",
                tenantId,
                loginId,
                sessionId,
                dbRevision.ToString(),
                buildVersion,
                currentRole,
                ((int)perks).ToString(CultureInfo.InvariantCulture));
            // A false flag adds nothing, so a hash made without the flag equals one made with it
            // false.
            if (tempPassword)
            {
                text += "|" + tempPassword.ToString(CultureInfo.InvariantCulture);
            }
            var hmac = new HMACSHA1(Encoding.UTF8.GetBytes(encryptionKey));
            var hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(text));
            hmac.Dispose();

            return System.Convert.ToBase64String(hash);
        }

        public static string SessionKeyToString(string tenantId, string loginId, string currentRole, string sessionId, int dbVersion, string buildVersion, string hash, SessionPerks perks, bool tempPassword)
        {
            // The role is Base64-encoded here and decoded by SessionKey_.Parse; the login id is
            // written exactly as passed.
            return string.Join(
                "#",
                tenantId,
                loginId,
                sessionId,
                dbVersion.ToString(),
                buildVersion,
                hash,
                CookieEncoding.Encode(currentRole),
                ((int)perks).ToString(CultureInfo.InvariantCulture),
                tempPassword.ToString(CultureInfo.InvariantCulture));
        }
    }
}
