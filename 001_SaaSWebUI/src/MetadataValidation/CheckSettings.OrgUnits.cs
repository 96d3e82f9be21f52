using System;
using System.Collections.Generic;
using DataLayer;

namespace SaaS.WebUI.MetadataValidation
{
    public partial class CheckSettings
    {
        private IEnumerable<MessageLog> CheckUnusedOrgUnits(ISessionContext sessionContext)
        {
            throw new NotImplementedException();
        }
    }
}
