/*
 * String values reported as an external repository's connection status.
 */
namespace ExternalIntegrationConstants
{
    public static class ConnectionStatus
    {
        public const string Connected = "Connected";
        public const string NotConnected = "NotConnected";
    }
}
