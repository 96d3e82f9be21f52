/*
 * Entry point and reference data for a patch over quick action integration record ids. Apply sets
 * the transaction id in the session context, then passes a fresh SimpleLogger to
 * FixQaScriptIntegrationRecIds and returns its pair of string lists unchanged. GetOtbData builds a
 * fixed set of seven quick action entries. Each entry pairs a quick action name and a table ref
 * with three record ids held in its Otb fields. MigrateData also has Target fields and an updated
 * quick action slot, which are not filled anywhere in this code.
 */
using System;
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1;

namespace DataLayer.MetadataPatches
{
    /// <summary>
    /// We can't know if a client has changed the default ids, but are not expected to.
    /// Most of the times, QAScripts are renamed or additional scripts are added which is something that we don't need to be
    /// concerned about in this patch. If the scripts (quickactions) are renamed post-upgrade, then they would end up having
    /// random Guids for the IntegrationRecIds until/unless they run the patch again.
    /// </summary>
    internal static partial class SynchronizeQAScriptIntegrationRecIds
    {
        public static Tuple<List<string>, List<string>> Apply(ISessionContext sessionContext)
        {
            // The transaction id is set before the fix runs, so it is present for every metadata
            // write that follows.
            ChangeLogger.SetTxIdInSessionContext(sessionContext as ISessionContextEx);
            return FixQaScriptIntegrationRecIds(sessionContext, new SimpleLogger());
        }

        /// <summary>
        /// Builds a new set on each call, so a caller can fill the Target fields of the entries
        /// without affecting later calls. MigrateData does not override Equals or GetHashCode, so
        /// the set compares entries by reference and would not merge two entries with equal
        /// content.
        /// </summary>
        private static HashSet<MigrateData> GetOtbData()
        {
            return new HashSet<MigrateData>()
            {
                new()
                {
                    // Each entry ties a quick action name and the table ref it belongs to (ending
                    // in '#') to its Otb integration, integration connection and common connection
                    // record ids. Several entries share a table ref, so the name is what tells
                    // them apart.
                    QuickAactionName = "DSM-CreateMultipleDSMRequest",
                    TableRef = "ServiceReq#",
                    OtbIntegrationRecId = "7740cd7de9444bb59a740571ae4123a9",
                    OtbIntegrationConnectionRecId = "b78c8b0c05384f438e34be4d0b7b723f",
                    OtbCommonConnectionRecId = "4330c1ef540a42b195b1a8df5313d31c",

                },
                new()
                {
                    QuickAactionName = "DSM-CreateSingleDSMRequest",
                    TableRef = "ServiceReq#",
                    OtbIntegrationRecId = "d77427cd9e494f3cb5f20555208ad63d",
                    OtbIntegrationConnectionRecId = "651ddc19675347a3af4ecf7fc9e8fa79",
                    OtbCommonConnectionRecId = "b4348481eae149a686ae16b19cb00927",

                },
                new()
                {
                    QuickAactionName = "DSM-SetApprovalRequired",
                    TableRef = "ServiceReq#",
                    OtbIntegrationRecId = "a835b3bd30c04effb87b15f8636d92a0",
                    OtbIntegrationConnectionRecId = "645921d9c0a742ed8be312306b32ae2b",
                    OtbCommonConnectionRecId = "55a34d2e01674c7d81101ee0c868cf36",

                },
                new()
                {
                    QuickAactionName = "Hidden Reinstall Script",
                    TableRef = "BRADALIN_WS_DSM_PolicyInstance#",
                    OtbIntegrationRecId = "7ac2a834df984ca4a6376d3801cb40ac",
                    OtbIntegrationConnectionRecId = "1a1aadac87564498a81ab6948c1bf0cf",
                    OtbCommonConnectionRecId = "32365b2b19f54ee68cb7f3d48f0aebad",

                },
                new()
                {
                    QuickAactionName = "Hidden Uninstall Script",
                    TableRef = "BRADALIN_WS_DSM_PolicyInstance#",
                    OtbIntegrationRecId = "5ab3d52946814e43aabb7a0d15435cf6",
                    OtbIntegrationConnectionRecId = "dfaaeae15fba4d478c50e2bb8bc608d5",
                    OtbCommonConnectionRecId = "a9c47a9a3fab48a7aceca7c26a748a42",

                },
                new()
                {
                    QuickAactionName = "Optional Software Request",
                    TableRef = "DSM_Request#",
                    OtbIntegrationRecId = "2babba52dc26496eae069fe2f808bcd4",
                    OtbIntegrationConnectionRecId = "2caf5bc321e1427fae143e76fa8e4a4e",
                    OtbCommonConnectionRecId = "5f5bcd016eca4e03963dcf75cf7b3bd2",

                },
                new()
                {
                    QuickAactionName = "Request to Make Optional Software",
                    TableRef = "BRADALIN_WS_DSM_Software#",
                    OtbIntegrationRecId = "2adb12d3033b4c6d8b47480b8922d547",
                    OtbIntegrationConnectionRecId = "40ecb0203e01448e8f2850122c93a66a",
                    OtbCommonConnectionRecId = "55da5df0d43f4fd0bd358a3ecd0fa3e3",

                },
            };
        }

        /// <summary>
        /// Per-quick-action working record: the Otb fields come from GetOtbData, while the Target
        /// fields and UpdatedQuickActionMetaData start out null.
        /// </summary>
        private class MigrateData
        {
            public string QuickAactionName;
            public string TableRef;
            public string OtbIntegrationRecId;
            public string OtbIntegrationConnectionRecId;
            public string OtbCommonConnectionRecId;
            /// <summary>
            /// Target counterparts of the three Otb ids, one for one.
            /// </summary>
            public string TargetIntegrationRecId;
            public string TargetIntegrationConnectionRecId;
            public string TargetCommonConnectionRecId;
            /// <summary>
            /// Slot for the quick action metadata after it has been changed; it is null until
            /// something assigns it.
            /// </summary>
            public QuickActionMetaData UpdatedQuickActionMetaData;
        }
    }
}
