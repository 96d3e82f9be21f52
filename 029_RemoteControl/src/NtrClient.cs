using System;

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

        public string GetUnattendedOperatorUrl(string computerId, bool useHtml5)
        {
            throw new NotImplementedException();
        }

        public NtrSession GetSession(string sessionId)
        {
            throw new NotImplementedException();
        }
    }
}
