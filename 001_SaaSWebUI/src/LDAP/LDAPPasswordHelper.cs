/*
 * Reads, encrypts, decrypts and blanks the password held in an LDAP wizard's JSON settings. The
 * public EnsurePassword loads the wizard JSON for the credentials' RecId, but only when a session
 * exists, no password is set, the password is not marked user supplied and a RecId is present. It
 * copies the stored "password" value into the credentials and, by default, decrypts it when the
 * JSON flags it as encrypted. EncryptPassword writes the encrypted value and its flag, while
 * ScrubPassword and RemovePasswordFromJson blank the value in XML or JSON.
 */
using System.Collections.Generic;
using System.Web;
using System.Xml.Linq;
using DataLayer.Extensions;
using JsonReadWrite;
using ServiceManager.DirectoryService.LdapConnectionService;

namespace SaaS.WebUI.src.LDAP
{
    public static partial class LDAPPasswordHelper
    {
        private const string JsonSettingPassword = "password";
        private const string JsonSettingIsPasswordCrypted = "isPasswordCrypted";
        private const string JsonSettingUserSuppliedPassword = "userSuppliedPassword";

        /// <summary>
        /// Passing decryptPassword as false leaves the copied password exactly as stored in the
        /// JSON, which may be the encrypted form.
        /// </summary>
        public static void EnsurePassword(LdapCredentials ldapCredentials, DataLayer.ISessionContext sessionContext, bool decryptPassword = true)
        {
            // All four conditions must hold, so a password already present or supplied by the user
            // is never overwritten from stored settings.
            if (!string.IsNullOrEmpty(sessionContext.SessionId()) && string.IsNullOrEmpty(ldapCredentials.Password) && !ldapCredentials.UserSuppliedPassword && !string.IsNullOrEmpty(ldapCredentials.RecId))
            {
                var data = JsonObject.JsonToDictionary(LoadWizardJson(ldapCredentials.RecId, sessionContext));
                EnsurePassword(ldapCredentials, data);

                if (decryptPassword)
                {
                    // The same dictionary is passed on, so the crypted and user-supplied flags are
                    // read from the JSON that supplied the password.
                    EnsurePasswordDecrypted(ldapCredentials, data);
                }
            }
        }

        /// <summary>
        /// This overload repeats the outer checks, so it changes nothing unless the password is
        /// empty and the "password" key exists. Convert.ToString turns a non-string JSON value into
        /// text.
        /// </summary>
        private static void EnsurePassword(LdapCredentials ldapCredentials, Dictionary<string, object> wizardOptions)
        {
            object password;
            if (string.IsNullOrEmpty(ldapCredentials.Password) && !ldapCredentials.UserSuppliedPassword && !string.IsNullOrEmpty(ldapCredentials.RecId) && wizardOptions.TryGetValue(JsonSettingPassword, out password))
            {
                ldapCredentials.Password = System.Convert.ToString(password);
            }
        }

        /// <summary>
        /// Builds the session context from HttpContext.Current, so it only works while a web
        /// request is being handled.
        /// </summary>
        public static string LoadWizardJson(string recId)
        {
            DataLayer.ISessionContext sessionContext = new SessionContext(Context.ContextConverter.Convert(System.Web.HttpContext.Current));
            return LoadWizardJson(recId, sessionContext);
        }

        public static void EncryptPassword(SaaS.Shared.SaasDictionary<string, object> data, string password)
        {
            data[JsonSettingPassword] = password.Encrypt();
            // This flag is what EnsurePasswordDecrypted reads later to decide whether to decrypt.
            data[JsonSettingIsPasswordCrypted] = true;
        }

        public static void ScrubPassword(XElement xml)
        {
            var dataElt = xml.Element("Data");
            if (dataElt != null && !string.IsNullOrEmpty(dataElt.Value))
            {
                var data = dataElt.Value.JsonToDictionary();
                // The key is set even when it was absent. The element's text must parse as JSON.
                data[JsonSettingPassword] = "";
                var scrubbedValue = data.DictionaryToJson();
                dataElt.SetValue(scrubbedValue);
            }
        }

        public static string RemovePasswordFromJson(string wizardJson, string recId)
        {
            var data = JsonObject.JsonToDictionary(wizardJson);

            // RecId is added only when a password key exists; otherwise the JSON is just parsed
            // and re-serialized.
            if (data.ContainsKey(JsonSettingPassword))
            {
                //don't save the password in json
                data[JsonSettingPassword] = "";
                data["RecId"] = recId;
            }

            return JsonObject.DictionaryToJson(data);
        }

        public static void EnsurePasswordDecrypted(LdapCredentials ldapCredentials, IDictionary<string, object> wizardOptions)
        {
            bool isCrypted = false;
            if (wizardOptions.ContainsKey(JsonSettingIsPasswordCrypted))
            {
                // ToString lets both a boolean true and the text "True" parse. A missing key or an
                // unparseable value leaves the flag false.
                bool.TryParse(wizardOptions[JsonSettingIsPasswordCrypted].ToString(), out isCrypted);
            }
            bool isUserSupplied = false;
            if (wizardOptions.ContainsKey(JsonSettingUserSuppliedPassword))
            {
                bool.TryParse(wizardOptions[JsonSettingUserSuppliedPassword].ToString(), out isUserSupplied);
            }
            // For example, isPasswordCrypted true with userSuppliedPassword true leaves the
            // password untouched, because a user-typed value is plain text.
            if (isCrypted && !isUserSupplied)
            {
                ldapCredentials.Password = ldapCredentials.Password.Decrypt();
            }
        }

        
    }
}
