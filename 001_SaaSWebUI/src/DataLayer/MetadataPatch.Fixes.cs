using System;
using System.Collections.Generic;

namespace DataLayer
{
    public static partial class MetadataPatch
    {
        private static string[] ApplyFix_AppendWorkspace(ISessionContext sessionContext, List<string> args)
        {
            throw new NotImplementedException();
        }

        private static string[] ApplyFix_RemoveWorkspace(ISessionContext sessionContext, List<string> args)
        {
            throw new NotImplementedException();
        }

        private static string[] ApplyFix_RM_166378(ISessionContext sessionContext)
        {
            throw new NotImplementedException();
        }

        private static string[] ApplyFix_AddSocialBoardWorkspace(ISessionContext sessionContext, List<string> args)
        {
            throw new NotImplementedException();
        }

        private static string[] ApplyFix_RepairEmployeeRegionLink(ISessionContext sessionContext)
        {
            throw new NotImplementedException();
        }

        private static string[] ApplyFix_PopulateEmptyGridColumnName(ISessionContext sessionContext)
        {
            throw new NotImplementedException();
        }

        private static string[] ApplyFix_Sync_CI_Fields(ISessionContext sessionContext, List<string> args)
        {
            throw new NotImplementedException();
        }

        private static string[] ApplyFix_Promote_CI_Fields(ISessionContext sessionContext, List<string> args)
        {
            throw new NotImplementedException();
        }

        private static Tuple<List<string>, List<string>> ApplyFix_CorrectCompositeViewIndexes(ISessionContext sessionContext)
        {
            throw new NotImplementedException();
        }

        private static Tuple<List<string>, List<string>> ApplyFix_CorrectIndexKeyOrdinal(ISessionContext sessionContext)
        {
            throw new NotImplementedException();
        }
    }
}
