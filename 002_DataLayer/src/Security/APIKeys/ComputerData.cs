/*
 * Describes one computer listed on an API key by id, name and IP address.
 */
namespace DataLayer.Security.APIKeys
{
    public class ComputerData
    {
        public string RecId;
        public string Name;
        public string IPAddress;

        public ComputerData()
        {
        }
    }
}
