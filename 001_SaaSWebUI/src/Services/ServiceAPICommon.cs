using DataLayer;
using HEAT.BrandingSettings;
using MetaDataDefinition;
using MetaDataDefinition.Entities;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using Newtonsoft.Json;
using SaaS.WebUI.MetaObject;
using SaaS.WebUI.Models;
using ServiceManager.AppServer.Contract;
using ServiceManager.EDM.Helper;
using ServiceManager.EDM.Interfaces;
using ServiceManager.EDM.ObjectReader;
using ServiceManager.Logging;
using ServiceManager.Platform.EDM.Contracts.Components.ObjectMatching.Entities;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml;
using System.Xml.XPath;

namespace SaaS.WebUI.Services
{
    public static class ServiceAPICommon
    {
        /// <summary>
        /// Gets a value of HTTP_X_FORWARDED_FOR header,
        /// If it is not set, it gets a value of REMOTE_ADDR header
        /// </summary>
        /// <returns></returns>
        public static string GetIpValue(HttpRequest Request)
        {
            string remoteAdd = Request.ServerVariables["HTTP_X_FORWARDED_FOR"];
            if (string.IsNullOrEmpty(remoteAdd) || string.Equals(remoteAdd, "unknown", StringComparison.OrdinalIgnoreCase))
            {
                remoteAdd = Request.ServerVariables["REMOTE_ADDR"];
            }
            else
            {
                int iCommaPosition = remoteAdd.IndexOf(',');
                if (iCommaPosition > 0)
                {
                    remoteAdd = remoteAdd.Substring(0, iCommaPosition);
                }
            }
            return remoteAdd;
        }

        /// <summary>
        /// Validate Incoming IP address
        /// </summary>
        /// <param name="context">Session context</param>
        /// <param name="Request">Request from httpRequest</param>
        /// <returns></returns>
        public static bool IsValidIP(ISessionContext context, HttpRequest Request)
        {
            try
            {
                if (Request.IsLocal)
                {
                    return true;
                }

                string apiWhiteListingEnable = new HEAT.Cache.HeatCacheKey(HEAT.Cache.HeatCacheItemType.ActiveAPIWhiteListing, context.ApplicationID(), new string[] { "API_White_Listing_Enable" }).ToString();
                if (HEAT.Cache.HeatCacheController.Cache.GetValue<string>(apiWhiteListingEnable) == null)
                {
                    GlobalConstant enableAPIWhiteListingConstant = GlobalConstants.getGlobalConstantByName("API_White_Listing_Enable", context, false);
                    if (enableAPIWhiteListingConstant != null && enableAPIWhiteListingConstant.Value.Equals("True", StringComparison.OrdinalIgnoreCase))
                    {
                        HEAT.Cache.HeatCacheController.Cache.Insert(apiWhiteListingEnable, enableAPIWhiteListingConstant.Value, new HEAT.Cache.HeatCacheExpirationSetting() { Expiration = TimeSpan.MaxValue });
                    }
                    else
                    {
                        HEAT.Cache.HeatCacheController.Cache.Insert(apiWhiteListingEnable, "False", new HEAT.Cache.HeatCacheExpirationSetting() { Expiration = TimeSpan.MaxValue });
                        return true;
                    }
                }
                if (HEAT.Cache.HeatCacheController.Cache.GetValue<string>(apiWhiteListingEnable).Equals("True", StringComparison.OrdinalIgnoreCase))
                {
                    using (var conn = new Connection(context))
                    {
                        var q = new Query() { Connection = conn };  //execute query and get data from db

                        q.AddTable(new QuerySyntax.Table("APITrustedHost", "t", null, null, null));
                        q.AddFields(new string[] { "StartIP", "EndIP" });

                        //an empty list of trusted hosts allows every address
                        if (q.Count() > 0)
                        {
                            foreach (Record r in q)
                            {
                                //Map single item to fields
                                string startIP = string.Empty;
                                string endIP = string.Empty;

                                if (r.tf["StartIP"]?.GetDBValue() != null)
                                {
                                    startIP = r.tf["StartIP"].GetDBValue().ToString();
                                }

                                if (r.tf["EndIP"]?.GetDBValue() != null)
                                {
                                    endIP = r.tf["EndIP"].GetDBValue().ToString();
                                }

                                IPAddressRange range = new IPAddressRange(IPAddress.Parse(startIP), IPAddress.Parse(endIP));
                                if (range.IsInRange(IPAddress.Parse(GetIpValue(Request).Trim())))
                                {
                                    return true;
                                }
                            }
                        }
                        else
                        {
                            return true;
                        }

                        return false;
                    }
                }
                else
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("Table not found"))
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Builds an object query reader from a query definition
        /// </summary>
        /// <param name="context"></param>
        /// <param name="queryDefinition"></param>
        /// <returns></returns>
        public static ObjectQueryReader BuildObjectQuery(ISessionContext context, ObjectQueryDefinition queryDefinition)
        {
            ObjectQueryReader xq = new ObjectQueryReader(context, queryDefinition, null);

            if (xq.Errors.Count > 0)
            {
                throw new SoapException(string.Join("\r\n", xq.Errors), new XmlQualifiedName("QuerySyntaxError"));
            }
            return xq;
        }

        private static HashSet<DBDataType> s_encryptedFieldTypes = new HashSet<DBDataType> { DBDataType.HashSaltPassword, DBDataType.HashSHA512Password, DBDataType.HashSpacedSaltPassword, DBDataType.HashSpacedSaltPBKDF2Password };

        /// <summary>
        /// Creates a List of WebServiceBusinessObject instances
        /// from a Record as retrieved by the ObjectQuery class.
        ///  
        /// </summary>
        /// <param name="r"></param>
        /// <param name="q"></param>
        /// <param name="xq"></param>
        /// <param name="context"></param>
        /// <param name="includeEncryptedFields"></param>
        /// <returns></returns>
        public static List<WebServiceBusinessObject> BuildWebServiceResultRecord(Record r, ObjectQuery q, ObjectQueryReader xq, ISessionContext context, bool includeEncryptedFields)
        {
            List<WebServiceBusinessObject> objects = new List<WebServiceBusinessObject>();
            foreach (ObjectQueryReader.ResultFieldMap.TableFieldMap tfm in xq.m_resultFieldMap.ObjectTables.Values)
            {
                ObjectTable ot = q.FindObjectTable(tfm.TableKey);
                var bo = new WebServiceBusinessObject { Alias = tfm.Name, BusinessObjectName = ot.Table.DesignerName, TableRef = ot.Table.TableRef, FieldValues = new List<WebServiceFieldValue>() };

                // If the system table is a group base also determine the correct business object (group) name 
                if (ot.Table.IsGroupBase())
                {
                    // The group Ref can differ between objects, so we need the TypeSelectorValue for the object
                    string groupRef = r.of[ot.TableKey, ot.Table.TypeSelectorFieldRef].GetString();
                    ITableMetaData groupType = Meta.Readonly.Get<ITableMetaData>(ot.Table.TableRef + groupRef, context);
                    bo.TableRef = groupType.TableRef;
                    bo.BusinessObjectName = groupType.DesignerName;
                }

                if (ot.Fields.ContainsKey(ot.Table.PrimaryKeyFieldRef))
                {
                    bo.RecID = r.of[ot.TableKey, ot.Table.PrimaryKeyFieldRef].GetString();
                };

                foreach (var pair in tfm.Fields)
                {
                    if (includeEncryptedFields || !s_encryptedFieldTypes.Contains(pair.Value.Field.DataType))
                    {
                        object value = r.of[pair.Value].GetValue();
                        bo.FieldValues.Add(new WebServiceFieldValue { Name = pair.Key, Value = value });
                    }
                }
                objects.Add(bo);
            }

            // Are there any functions in the object query? if yes add those to a WebServiceFieldValue
            if (xq.m_resultFieldMap.FunctionFields.Count > 0)
            {
                WebServiceBusinessObject bo = new WebServiceBusinessObject { Alias = null, BusinessObjectName = null, TableRef = null, RecID = null, FieldValues = new List<WebServiceFieldValue>() };

                foreach (var pair in xq.m_resultFieldMap.FunctionFields)
                {
                    bo.FieldValues.Add(new WebServiceFieldValue { Name = pair.Key, Value = r.of[pair.Value].GetValue() });
                }

                objects.Add(bo);
            }

            return objects;
        }

        /// <summary>
        /// Perform a query based on a query definition.  This function is internal and
        /// automatically applies table security based on the provided context.
        /// </summary>
        /// <param name="query">The query to perform</param>
        /// <param name="context">The session information</param>
        /// <param name="searchQuery">The Saved search query condition</param>
        /// <param name="skip">The skip amount for paginated data</param>
        /// <returns></returns>
        public static List<List<WebServiceBusinessObject>> Select(ObjectQueryDefinition query, ISessionContext context, string searchQuery = null, int skip = 0, bool includeEncryptedFields = true)
        {
            return Select(query, null, context, searchQuery, skip, null, includeEncryptedFields);
        }

        public static long GetCountofNumberOfRowsBasedOnQuery(ObjectQueryDefinition query, string savedSearchId, ISessionContext context, string searchQuery = null, int skip = 0, HEAT.ObjectMatching.Models.SearchDefinition def = null)
        {
            long totalRows = 0;
            ObjectQueryReader xq;
            ObjectQuery q = GetObjectQueryFromDefinition(query, savedSearchId, context,out xq, searchQuery, skip, def);
            using (var conn = new Connection(context))
            {
                conn.Open();

                var pageQuery = q.BuildPagingQuery(skip, query.Top);

                //override our connection with the one we just obtain in this method and
                //no other connections can be made until we finish our query and set the connection
                //back to null.
                pageQuery.Connection = conn;

                //get total count based on selected criteria in query
                totalRows = pageQuery.TotalRows;
            }

            return totalRows;
        }

        public static string SavedSearchAggregationAPI(ObjectQueryDefinition query, string savedSearchId, string Operator, string AggregationField, ISessionContext context, string searchQuery = null, int skip = 0, HEAT.ObjectMatching.Models.SearchDefinition def = null)
        {
            ObjectQueryReader xq;
            ObjectQuery q = GetObjectQueryFromDefinition(query, savedSearchId, context, out xq, searchQuery, skip, def);
            string tableKey = string.Empty; ;
            if(q is not null && q.Tables is not null)
            {
                tableKey = ProvideTableKey(q.Tables.Select(x => x.Table), AggregationField); 
                removeFields(q.Tables.Select(x=>x.Table), q);
                q.ClearOrderBy();
                Operator = Operator.ToLower();

                if (!string.IsNullOrEmpty(tableKey))
                {
                    if (Operator == "sum")
                    {
                        var sf1 = q.AddExpressionField(r => SQLFunctions.Sum(r.tf[tableKey + "." + AggregationField]));
                        using (var conn = new Connection(context))
                        {
                            q.Connection = conn;
                            foreach (Record r in q)
                            {
                                decimal? sumOfNumberOfRecords = 0;
                                sumOfNumberOfRecords = r.of[sf1].FetchDecimal();
                                return sumOfNumberOfRecords.ToString();
                            }
                        }
                    }
                    else if (Operator == "average")
                    {
                        var sf1 = q.AddExpressionField(r => SQLFunctions.Avg(r.tf[tableKey + "." + AggregationField]));
                        using (var conn = new Connection(context))
                        {
                            q.Connection = conn;
                            foreach (Record r in q)
                            {
                                decimal? average = 0;
                                average = r.of[sf1].FetchDecimal();
                                return average.ToString();
                            }
                        }
                    }
                }
            }
            return null;
        }

        private static void removeFields(IEnumerable<ITableMetaData> tables, ObjectQuery q)
        {
            foreach (var table in tables)
            {
                q.RemoveFields(table.TableName);
            }
        }

        private static string ProvideTableKey(IEnumerable<ITableMetaData> tables, string AggregationField)
        {
            var viewModelData = tables
                .FirstOrDefault(table => table.Fields.ContainsKey(AggregationField));
            if (viewModelData != null)
            {
                return viewModelData?.TableName;
            }
            return null;
        }

        /// <summary>
        /// Perform a query based on a query definition.  This function is internal and
        /// automatically applies table security based on the provided context.
        /// </summary>
        /// <param name="query">The query to perform</param>
        /// <param name="context">The session information</param>
        /// <returns>A list of business object records</returns>
        public static List<List<WebServiceBusinessObject>> Select(ObjectQueryDefinition query, string savedSearchId, ISessionContext context, string searchQuery = null, int skip = 0, HEAT.ObjectMatching.Models.SearchDefinition def = null, bool includeEncryptedFields = true)
        {
            var results = new List<List<WebServiceBusinessObject>>();

            // Find and include any search definitions into the query
            ObjectQueryReader xq;
            ObjectQuery q = GetObjectQueryFromDefinition(query, savedSearchId, context, out xq, searchQuery, skip, def);
            if (skip != 0)
            {
                q.Pagination = new PaginationStruct() { PaginationRowBegin = skip + 1, PaginationNumberOfRows = query.Top };
            }
            using (var conn = new Connection(context))
            {
                q.Connection = conn;
                foreach (Record r in q)
                {
                    var fields = BuildWebServiceResultRecord(r, q, xq, context, includeEncryptedFields);

                    results.Add(fields);
                }
            }

            return results;
        }

        public static List<List<WebServiceBusinessObject>> Select(ObjectQueryDefinition query, string savedSearchId, ISessionContext context, Expression<System.Func<Record, bool>> where, string searchQuery = null, int skip = 0, bool includeEncryptedFields = true)
        {
            var results = new List<List<WebServiceBusinessObject>>();

            // Find and include any search definitions into the query
            ObjectQueryReader xq;
            ObjectQuery q = GetObjectQueryFromDefinition(query, savedSearchId, context, out xq, searchQuery, skip);
            if (where != null)
            {
                q.AddWhere(where);
            }
            if (skip != 0)
            {
                q.Pagination = new PaginationStruct() { PaginationRowBegin = skip + 1, PaginationNumberOfRows = query.Top };
            }
            using (var conn = new Connection(context))
            {
                q.Connection = conn;
                foreach (Record r in q)
                {
                    var fields = BuildWebServiceResultRecord(r, q, xq, context, includeEncryptedFields);
                    results.Add(fields);
                }
            }

            return results;
        }

        private static ObjectQuery GetObjectQueryFromDefinition(ObjectQueryDefinition query, string savedSearchId, ISessionContext context, out ObjectQueryReader xq, string searchQuery = null, int skip = 0, HEAT.ObjectMatching.Models.SearchDefinition def = null)
        {
            if (query.OrderBy == null || query.OrderBy.Count() == 0)
            {
                if (query.OrderBy == null)
                {
                    query.OrderBy = new List<ObjectQueryDefinition.OrderByClass>();
                }
                query.OrderBy.Add(
                    new ObjectQueryDefinition.OrderByClass
                    {
                        Direction = "ASC",
                        Name = "RecId"
                    });
            }
            xq = BuildObjectQuery(context, query);

            ObjectQuery q = xq.GetQuery();

            if (!string.IsNullOrWhiteSpace(savedSearchId))
            {
                HEAT.ObjectMatching.Models.SearchDefinition d = def == null ? HEAT.ObjectMatching.Controllers.SearchController.GetSearchDefinitionWithConditions(savedSearchId, context) : def;

                if (d != null)
                {
                    var searchConditions = def == null ? JsonReadWrite.JsonObject.JsonToTypedList<SearchCondition>(d.Query) : def.Conditions;
                    if (searchConditions != null)
                    {
                        //filterBackField should be in the form of (RecordPageView.RecordId) no space between "field" subclass
                        //must also be concatanate with {parent class}.{field}
                        string filterBackField = TableExtension.TableRefFromRelationshipKey(d.ObjectId);

                        q.AddSearchConditionWhere(filterBackField, d.ObjectId, null, searchConditions, q.FirstTable, context, null, null, null, null, null);
                    }
                }
            }

            if (!string.IsNullOrWhiteSpace(searchQuery))
            {
                var tableMetaData = new TableMetaDataHelper().GetTableMetaData(query.From.Object,context);
                if (xq.m_resultFieldMap.ObjectTables != null && xq.m_resultFieldMap.ObjectTables.Values.FirstOrDefault() != null)
                {
                    var tbl = q.FindObjectTable(xq.m_resultFieldMap.ObjectTables.Values.FirstOrDefault()?.TableKey);
                    char last = searchQuery[searchQuery.Length - 1];
                    if (last != '*' && last != '(' && last != ')')
                    {
                        searchQuery += '*';
                    }
                    if (FullTextSearchSettings.IsRelevanceRankingFeatureEnabled(context))
                    {
                        SearchConditionParser.MakeFreeOrFullTextQuery(searchQuery, tableMetaData, context, string.Empty, q, tbl, true, false);
                    }
                    else
                    {
                        SearchConditionParser.MakeFullTextQuery(searchQuery, tableMetaData, context, string.Empty, q, tbl, true);
                    }
                }
            }

            return q;
        }

        /// <summary>
        /// Attempt to find an an existing unique object using the supplied query.
        /// This will search all serach fields in the query (assuming there are any) and will
        /// also check for all of the unique fields defined by the table data.  If an 
        /// ObjectId is provided any unique field check will specifically exclude an
        /// object that matches that object id, however will return other objects that
        /// match unique fields.
        /// 
        /// Note that a commandData of ObjectCommandData.Action "modify" must consider all 
        /// fields as matching fields.  This is especially in case there are multiple unique 
        /// fields.  In this situation if a field is missed from the query (ie multiple
        /// fields are unique however only an email field is present) then the API
        /// will allow the creation of a duplicate object.  If supplying more than 1 field
        /// as a unique field then the other fields must also be present. 
        /// </summary>
        /// <param name="commandData">The object command containing the possible object fields</param>
        /// <param name="searchFields">The fields to search on</param>
        /// <param name="context">The session information</param>
        /// <returns></returns>
        public static List<List<WebServiceBusinessObject>> FindExistingUniqueObject(ObjectCommandData commandData, string[] searchFields, ISessionContext context)
        {
            ObjectQueryDefinition queryCriteria = new ObjectQueryDefinition
            {
                Select = new ObjectQueryDefinition.SelectClass
                {
                    All = true
                },
                From = new ObjectQueryDefinition.FromClass
                {
                    Object = commandData.ObjectType
                },
                Where = new List<ObjectQueryDefinition.RuleClass>()
            };

            if (searchFields != null && searchFields.Any())
            {
                foreach (string sf in searchFields)
                {
                    var searchFieldData = commandData.Fields.Where(f => f.Name == sf).SingleOrDefault();
                    if (searchFieldData == null)
                    {
                        throw new ApplicationException(string.Format("Search field {0} does not have a value specified", sf));
                    }
                    if (string.IsNullOrEmpty(searchFieldData.Value))
                    {
                        throw new ApplicationException(string.Format("Search field {0} cannot be null or empty", sf));
                    }
                    var rule = new ObjectQueryDefinition.RuleClass
                    {
                        Join = "AND",
                        Condition = "=",
                        Field = sf,
                        Value = searchFieldData.Value
                    };
                    queryCriteria.Where.Add(rule);
                }
            }
            else
            {

                ITableMetaData od = Meta.Readonly.Get<ITableMetaData>(commandData.ObjectType, context);

                Dictionary<string, IFieldMetaData> uniqueFields = od.Fields.Where(f => f.Value.Unique).ToDictionary(k => k.Key, v => v.Value);

                var uniqueFieldData = commandData.Fields.Where(f => uniqueFields.Keys.Contains(f.Name));
                if (!uniqueFieldData.Any() && commandData.ObjectId == null)
                {
                    // No unique fields to check, and no objectId to check against
                    // we are not going to find a duplicate so return null
                    return null;
                }

                // If we are specifying an ObjectId make sure to exclude the current object 
                if (commandData.ObjectId != null)
                {
                    var rule = new ObjectQueryDefinition.RuleClass
                    {
                        Condition = "=",
                        Field = od.PrimaryKeyFieldRef,
                        Value = commandData.ObjectId
                    };
                    queryCriteria.Where.Add(rule);
                }

                foreach (var f in uniqueFieldData)
                {
                    // We allow exclusion of the ObjectId as we want to ignore the current object we are modifying from this search
                    if (commandData.ObjectId != null && f.Name == od.PrimaryKeyFieldRef)
                    {
                        continue;
                    }

                    if (string.IsNullOrEmpty(f.Value))
                    {
                        throw new ApplicationException(string.Format("Unique field {0} cannot be null or empty", f.Name));
                    }
                    var rule = new ObjectQueryDefinition.RuleClass
                    {
                        Join = "OR",
                        Condition = "=",
                        Field = f.Name,
                        Value = f.Value
                    };
                    queryCriteria.Where.Add(rule);
                }
            }
            

            return Select(queryCriteria, context, null);
        }
    }
}
