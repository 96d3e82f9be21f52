/*
 * Attaches ExceptionHandlingSoapExtension to web methods only; Priority is a plain stored value, 0
 * unless set, which ASP.NET uses to order extensions.
 */
using System;
using System.Web.Services.Protocols;

namespace ServiceManager.Logging
{
    [AttributeUsage(AttributeTargets.Method)]
    public class ExceptionHandlingSoapExtensionAttribute : SoapExtensionAttribute
    {
        private int _priority;

        public override Type ExtensionType
        {
            get { return typeof(ExceptionHandlingSoapExtension); }
        }

        public override int Priority
        {
            get { return _priority; }
            set { _priority = value; }
        }
    }
}
