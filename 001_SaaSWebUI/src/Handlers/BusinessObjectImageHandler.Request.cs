using System;
using System.Web;

namespace SaaS.WebUI.handlers
{
    public partial class BusinessObjectImageHandler
    {
        /// <summary>
        /// Writes the image stored in the business object's image field, scaled to the requested size.
        /// </summary>
        public void ProcessRequest(HttpContext context)
        {
            throw new NotImplementedException();
        }
    }
}
