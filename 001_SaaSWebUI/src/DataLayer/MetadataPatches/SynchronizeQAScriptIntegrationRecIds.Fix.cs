using System;
using System.Collections.Generic;

namespace DataLayer.MetadataPatches
{
    internal static partial class SynchronizeQAScriptIntegrationRecIds
    {
        private static Tuple<List<string>, List<string>> FixQaScriptIntegrationRecIds(ISessionContext sessionContext, SimpleLogger logger)
        {
            throw new NotImplementedException();
        }
    }
}
