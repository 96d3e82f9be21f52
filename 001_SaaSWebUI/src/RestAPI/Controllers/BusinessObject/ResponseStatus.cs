/*
 * Two outcomes a business-object response can report: success or error.
 */
namespace SaaS.WebUI.RestAPI.Controllers.BusinessObject
{
    public enum ResponseStatus
    {
        Success,
        Error
    }
}
