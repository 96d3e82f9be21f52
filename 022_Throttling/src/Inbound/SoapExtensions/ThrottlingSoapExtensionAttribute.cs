/*
 * Marks a web method for ThrottlingSoapExtension and says which input parameter holds the tenant
 * id; the default of -1 leaves the method unthrottled.
 */
using System;
using System.Web.Services.Protocols;

namespace Throttling.Inbound.SoapExtensions
{
    [AttributeUsage(AttributeTargets.Method)]
    public class ThrottlingSoapExtensionAttribute : SoapExtensionAttribute
    {
        private int _priority;

        public int IndexTenantIdParameter { get; set; } = -1;

        public override Type ExtensionType
        {
            get { return typeof(ThrottlingSoapExtension); }
        }

        public override int Priority
        {
            get { return _priority; }
            set { _priority = value; }
        }
    }
}
