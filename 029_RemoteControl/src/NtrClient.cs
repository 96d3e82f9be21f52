/*
 * Calls a remote-control gateway web service: each public method builds a path and query, and the
 * private Get sends it with Basic authentication and returns the response text. GetSession then
 * turns that text into an NtrSession through Json.NET.
 */
using System;
using System.Net;
using System.Text;
using Newtonsoft.Json;

namespace RemoteControl
{
    public class NtrClient
    {
        public NtrClient(string serviceUrl, string userName, string password)
        {
            ServiceUrl = serviceUrl;
            UserName = userName;
            Password = password;
        }

        public string ServiceUrl { get; }

        public string UserName { get; }

        protected string Password { get; }

        // The gateway opens a pending session on the unattended computer and answers the operator's URL to join it.
        public string GetUnattendedOperatorUrl(string computerId, bool useHtml5)
        {
            // A null computerId is sent as an empty value, and the flag is written as lower-case
            // true or false.
            return Get("unattended?computerId=" + Uri.EscapeDataString(computerId ?? string.Empty) + "&html5=" + (useHtml5 ? "true" : "false"));
        }

        // The gateway's session; null when the gateway does not know it.
        public NtrSession GetSession(string sessionId)
        {
            string json = Get("session?id=" + Uri.EscapeDataString(sessionId ?? string.Empty));
            // Get returns null only for a 404 answer, which becomes a null session without any
            // parsing.
            return json == null ? null : JsonConvert.DeserializeObject<NtrSession>(json);
        }

        private string Get(string pathAndQuery)
        {
            if (string.IsNullOrEmpty(ServiceUrl))
            {
                throw new InvalidOperationException("The remote control web service URL is not set.");
            }

            using (var client = new WebClient())
            {
                client.Encoding = Encoding.UTF8;
                // The header carries UserName and Password joined by a colon, UTF-8 encoded and
                // then Base64, as Basic authentication requires.
                client.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(UserName + ":" + Password));
                try
                {
                    // A trailing slash on ServiceUrl is trimmed so exactly one slash joins it to
                    // the path.
                    return client.DownloadString(ServiceUrl.TrimEnd('/') + "/" + pathAndQuery);
                }
                catch (WebException ex) when ((ex.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.NotFound)
                {
                    // Only a 404 becomes null; any other WebException reaches the caller.
                    return null;
                }
            }
        }
    }
}
