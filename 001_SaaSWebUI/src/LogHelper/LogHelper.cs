using System.Linq;
using log4net;

namespace SaaS.WebUI.LogHelper
{
    public static class LogHelper
    {
        /// <summary>
        /// True when log4net has been configured and at least one appender is attached.
        /// </summary>
        public static bool IsLoggingEnabled
        {
            get
            {
                var repository = LogManager.GetRepository();
                return repository != null && repository.Configured && repository.GetAppenders().Any();
            }
        }
    }
}
