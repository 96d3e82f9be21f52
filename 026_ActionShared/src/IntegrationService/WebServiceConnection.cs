/*
 * Describes one web service a script can reach: name, address and credentials. EmptySet is one
 * shared empty array used when no connections are given.
 */
namespace ActionShared.IntegrationService
{
    public class WebServiceConnection
    {
        public static readonly WebServiceConnection[] EmptySet = new WebServiceConnection[0];

        public string Name { get; set; }

        public string Url { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }

        public string Domain { get; set; }
    }
}
