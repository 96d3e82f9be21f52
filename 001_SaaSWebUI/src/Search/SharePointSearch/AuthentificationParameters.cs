/*
 * Login data for SharePoint calls; Type decides whether Cookies or Login, Password and Domain are
 * applied.
 */
using System;

namespace SaaS.WebUI.Search.SharePointSearch
{
    [Serializable]
    public class AuthentificationParameters
    {
        public AuthentificationType Type { get; set; }
        public string Login { get; set; }
        public string Password { get; set; }
        public string Domain { get; set; }
        public string Cookies { get; set; }
    }
}
