/*
 * Static helpers for the configuration management screens. They check whether a table has a
 * baseline relationship and wrap baseline lookup and comparison in BaseLineComparison. They also
 * build the clickable list of variance records joined to their CIs. Small private helpers convert
 * times to the client's zone, format labels and decide whether baseline errors are present.
 */
namespace SaaS.WebUI.ConfigurationManagement
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Web;
    using SaaS.WebUI.ControlInfo;
    using HEAT.Cache;
    using HEAT.SelfService.Models.Services;
    using SaaS.WebUI.Dashboard;

    using DataLayer;

    using MetaDataDefinition;
    using MetaDataDefinition.Revisions.R1.ReadOnly;

    using SaaS.WebUI.Services;
    using HEAT.ServiceHelpers.ConfigurationManagement;

    public partial class CMController
    {
        /// <summary>
        /// V4SP-123530; 17-May-23; Added this function to help prevent showing Baseline tab.
        /// </summary>
        public static bool IsBaseLineDefined(string tableRef, DataLayer.ISessionContext context)
        {
            // Resolves the table's read-only metadata and passes its related tables to the
            // overload below.
            return IsBaseLineDefined(Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData>(tableRef, context).GetAllRelatedTableInfo(context));
        }

        /// <summary>
        /// V4SP-123530; 17-May-23; Added this function to help prevent showing Baseline tab.
        /// </summary>
        public static bool IsBaseLineDefined(List<RelatedTableInfo> relatedTableLst)
        {
            bool isDefined = false;
            foreach(var relatedTable in relatedTableLst)
            {
                // Case-insensitive because both sides are upper-cased, and the loop stops at the
                // first match. An empty list gives false.
                if(relatedTable.Table.TableName.ToUpper() == "Frs_Baseline".ToUpper())
                {
                    isDefined = true;
                    break;
                }
            }

            return isDefined;
        }

        #region private functions
        private static string ConvertToClient(System.DateTime dt, ISessionContext context)
        {
            System.DateTime dateTime;
            // Converts to UTC first so ToLocal always gets a UTC value. A value of unspecified
            // kind is treated as local by ToUniversalTime.
            dt = dt.ToUniversalTime();
            dateTime = DataLayer.DateTimeConversions.ToLocal(dt, context, null);
            return dateTime.ToString();
        }

        /// <summary>
        /// Reports an error when errors exist but no baseline does, or when the latest baseline's
        /// id is lower than the first error's BaselineID. The baseline id is the fifth column of
        /// the first row. For example, baseline "12" and error "15" give true. Both are parsed as
        /// decimals, so non-numeric text throws.
        /// </summary>
        private static bool HasBaselineError(List<string[]> baselineInfo, List<BaselineErrorItem> bslError)
        {
            bool isBaseLineError = false;
            if (baselineInfo.Count == 0 && bslError.Count() > 0)
            {
                return true;
            }

            if (bslError.Count() > 0)
            {
                if (Convert.ToDecimal(baselineInfo[0][4]) < Convert.ToDecimal(bslError[0].BaselineID))
                {
                    isBaseLineError = true;
                }
            }

            return isBaseLineError;
        }

        /// <summary>
        /// True whenever the error list is non-empty.
        /// </summary>
        private static bool HasHistoryError(bool isBaseLineError, List<BaselineErrorItem> bslError)
        {
            if (bslError.Count() > 0)
            {
                return true;
            }
            return false;
        }
        #endregion

        public static GenericResult GetBaselineInfo(string fromId, string ObjectId, string objectRef, DataLayer.ISessionContext context)
        {
            // Built with an empty target id and the flag set to true, unlike the two-baseline
            // comparison below.
            BaseLineComparison baselineComparison = new BaseLineComparison(fromId, "", ObjectId, objectRef, true, context);
            return baselineComparison.GetBaselineInfo();
        }

        public static GenericResult GetBaselineComparison(string fromId, string toId, string ObjectId, string objectRef, DataLayer.ISessionContext context)
        {
            BaseLineComparison baselineComparison = new BaseLineComparison(fromId, toId, ObjectId, objectRef, false, context);
            return baselineComparison.GetBaselineComparisonTree();
        }

        /// <summary>
        /// Queries every variance record inner-joined to its CI, so variances without a matching CI
        /// are left out. Each record becomes a RunVariance command carrying the variance id, the CI
        /// RecId, the display label, and an object id made of "CI#" plus the CI's type selector
        /// value. An empty result gets a single all-null command.
        /// </summary>
        public static CommandList GetVaianceList(string displayField, ISessionContext SessionContext)
        {
            ObjectTable varianceTable;
            ObjectQuery objectQuery = new ObjectQuery(SessionContext, false, PasswordFieldBehavior.None);
            varianceTable = objectQuery.AddTable("Frs_data_Variance#");
            // The join alias "CITable" is reused in every field reference. The join's type
            // selector field name is kept so that each row's CI type can be read.
            string CILink_RecID = objectQuery.AddJoin("CITable", "CI#", varianceTable, QueryJoinKind.Inner, (DataLayer.Record r) => r["CITable", "RecId"] == r[varianceTable, "CILink_RecID"]).Table.TypeSelectorFieldRef;
            objectQuery.AddField(varianceTable.TableKey, varianceTable.Table.PrimaryKeyFieldRef, null);
            objectQuery.AddField("CITable", displayField, null);
            objectQuery.AddField("CITable", CILink_RecID, null);
            objectQuery.AddField("CITable", "RecId", null);

            CommandList varianceList = new CommandList();
            string objectId = "CI#";
            using (IConnection connection = objectQuery.Connection = new Connection(SessionContext))
            {
                foreach (Record rec in objectQuery)
                {
                    // A type value of "Server" gives "CI#Server".
                    string recordObjectId = objectId + rec["CITable", CILink_RecID].GetString();
                    // Produces a label such as "Name ( Server )".
                    string objectName = FormatDashboardField(rec["CITable", displayField].GetString(), rec["CITable", CILink_RecID].GetString());
                    varianceList.AddCommand(objectName, "",
                                         new ClientCommand
                                         {
                                             CommandId = "RunVariance",
                                             Confirmation = null,
                                             Scope = "CurrentTab:RunVariance():Run",
                                             CommandData = new JSObject
                                              {
                                                  {"varianceId", rec[varianceTable.TableKey, varianceTable.Table.PrimaryKeyFieldRef].GetString()},
                                                  {"objectRecId", rec["CITable", "RecId"].GetString()},
                                                  {"objectName", objectName},
                                                  {"objectId", recordObjectId}
                                              }

                                         },
              new JSObject()
                {
                        {"RecId", rec[varianceTable.TableKey, varianceTable.Table.PrimaryKeyFieldRef].GetString()}
                }

                );
                }
            }
            if (varianceList.Count == 0)
            {
                // Placeholder entry so the returned list is never empty.
                varianceList.AddCommand(null, null, null, null);
            }
            return varianceList;
        }

        private static string FormatDashboardField(string objName, string objType)
        {
            string formattedString = String.Empty;
            return formattedString = objName + " ( " + objType + " )";
        }
    }
}
