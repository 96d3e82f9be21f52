/*
 * Contract for getting a tenant's access token, optionally with its refresh token or a forced
 * renewal, and for storing token data encrypted under a client registration.
 */
using System.Threading.Tasks;
using BrideRa.Integration.Adapter.UnoServiceAccessToken;

namespace BrideRa.Integration.Adapter.Manager
{
    public interface ITokenRequestManager
    {
        Task<NeuronsAccessTokenResponse> GetAccessTokenAsync(string tenantId, bool getRefreshToken, bool forceRenew);

        void UpdateTokenDataToEncrypted(NeuronsAccessTokenResponse tokenResponse, string clientRegistrationId);
    }
}
