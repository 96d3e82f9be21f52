/*
 * Read-only URIs and a signature-verification certificate for one landscape.
 */
namespace ServiceManager.DataLayer.Contract
{
    public interface IUnoLandscape
    {
        string HubWebAppURI { get; }

        string APIBaseURI { get; }

        string JWTSignatureVerificationCertificate { get; }
    }
}
