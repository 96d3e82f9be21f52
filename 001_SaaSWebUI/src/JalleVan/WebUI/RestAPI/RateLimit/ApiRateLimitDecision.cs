/*
 * Allows a call while the key's count is below the per-user limit; with a limit of 5, counts 0 to
 * 4 pass and the sixth call in a window is refused.
 */
using System.Web;

namespace JalleVan.WebUI.RestAPI.RateLimit
{
    public class ApiRateLimitDecision
    {
        public static bool Decide(string key)
        {
            return ApiHitCounter.Instance.GetCount(key) < ApiHitCounter.Instance.GetAllowedApiCountPerUser();
        }
    }
}
