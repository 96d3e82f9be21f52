namespace SaaS.WebUI.RestAPI.Interfaces
{
    /// <summary>
    /// Make Decision whether an API should accept the request or return rate limit error
    /// </summary>
    public interface IApiRateLimitDecision
    {
        /// <summary>
        /// Decide whether the API should be blocked due to rate limit
        /// </summary>
        /// <param name="key">name to be used to save count in the cache, should be unique for counter per user, per API </param>
        /// <returns> True, if rate limit exceeded else false</returns>
        bool Decide(string key);
    }
}
