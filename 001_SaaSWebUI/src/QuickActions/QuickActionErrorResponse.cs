using ServiceManager.Logging;
using System;

namespace SaaS.WebUI.QuickActions
{
    /// <summary>
    /// [Serializable] and Public properties is needed to preserve the objet state
    /// </summary>
    [Serializable]
    public class QuickActionErrorResponse
    {
        public ErrorCode ErrorCode
        {
            get;set;
        }
        public string Message
        {
            get;set;
        }
    }
}
