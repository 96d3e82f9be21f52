/*
 * Serializable generic result that also carries an error message.
 */
using System;

namespace SaaS.WebUI.Services
{
    [Serializable]
    public class ErrorResult : GenericResult
    {
        public string ErrorMessage { get; set; }
    }
}
