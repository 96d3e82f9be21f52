/*
 * Integer result codes: 0 means success and 1 means failure.
 */
namespace SaaS.WebUI.Services
{
    public static class ResultCodes
    {
        public const int SUCCESS = 0;
        public const int FAIL = 1;
    }
}
