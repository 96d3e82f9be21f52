/*
 * Result codes: zero for success and minus two for failure.
 */
namespace SaaS.WebUI.Services
{
    public enum ErrorCodes
    {
        SUCCESS = 0,
        UNSUCCESS = -2
    }
}
