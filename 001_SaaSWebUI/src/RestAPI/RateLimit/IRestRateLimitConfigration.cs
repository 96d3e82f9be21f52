/*
 * Read-only rate limit settings: per-user call allowance, reset duration and an on/off switch.
 */
namespace SaaS.WebUI.RestAPI.RateLimit
{
    public interface IRestRateLimitConfigration
    {
        int AllowedApiCountPerUser { get; }

        int ResetAllowedApiCountDuration { get; }


        bool EnableApiRateLimit { get; }
    }
}
