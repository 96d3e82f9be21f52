/*
 * Builds object query definitions from OData query options, runs them through the common service
 * helper to get row counts, row lists or a single business object, and replaces runs of control
 * characters in string field values with a space before returning rows. For an $apply with groupby
 * and aggregate, GetBusinessObjectList tokenizes the raw $apply text itself, groups the fetched
 * rows in memory and, for COUNT, builds one synthetic object per group through Makenode and
 * FieldValuesHolder. GetExpandedValues resolves expanded navigation items to related objects
 * through the data transaction's foreign-key lookup. Both collaborators are set in a constructor
 * and shared by every call, while the logger and the pattern are static. The count, list and
 * instance methods log failures and return 0 or null instead of throwing.
 */
using ServiceManager.Logging;
using ServiceManager.ODataQueryMapper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using ServiceManager.ODataQueryMapper.Interfaces;
using ServiceManager.AppServer.Contract;
using BOIList = System.Collections.Generic.List<ServiceManager.AppServer.Contract.WebServiceBusinessObject>;
using BOList = System.Collections.Generic.List<System.Collections.Generic.List<ServiceManager.AppServer.Contract.WebServiceBusinessObject>>;
using Microsoft.AspNet.OData.Query;
using SaaS.WebUI.MetaObject;
using Microsoft.OData.UriParser;
using Microsoft.OData.Edm;
using ServiceManager.ProcessEngine.Shared;
using SaaS.WebUI.RestAPI.Interfaces;
using SaaS.WebUI.RestAPI.Model;
using HEAT.ObjectMatching.Models;
using DataLayer;
using HEAT.ObjectMatching;

namespace SaaS.WebUI.RestAPI.Helpers
{
    /// <summary>
    /// IRetrieveBusinessObjectInstance Interface implementation.
    /// </summary>
    public class RetrieveDataHelper : IRetrieveBusinessObjectInstance
    {
        /// <summary>
        /// Static logger shared by all instances and used only in the catch blocks below.
        /// </summary>
        private static readonly LogAccess _logger = new LogAccess();

        /// <summary>
        /// Runs the count and select calls. It is assigned only in the constructors, so every
        /// method on one instance uses the same helper.
        /// </summary>
        private ICommonServiceAPI commonServiceAPIHelper;

        /// <summary>
        /// Used only by GetExpandedValues, for the foreign-key match lookup.
        /// </summary>
        private readonly IODataTransaction dataTransaction;

        /// <summary>
        /// A regex pattern, which defines the invalid XML CDATA characters for exclusion.
        /// Expression: [\u0001-\u0008\u000B-\u000C\u000E-\u001F\u007F-\u0084\u0086-\u009F]+ for match with a set of invalid character
        /// \u0001-\u0008 u represents “character” (special character of 4 bytes), followed by four hex digits 0001-0008 from Start to End
        /// \u000B-\u000C u represents “character” (special character of 4 bytes), followed by four hex digits 000B-000C from Start to End
        /// \u000E-\u001F u represents “character” (special character of 4 bytes), followed by four hex digits 000E-001F from Start to End
        /// \u007F-\u0084 u represents “character” (special character of 4 bytes), followed by four hex digits 007F-0084 from Start to End
        /// \u0086-\u009F u represents “character” (special character of 4 bytes), followed by four hex digits 0086-009F from Start to End
        /// Ref: https://lists.w3.org/Archives/Public/xml-editor/2006JulSep/0005.html
        /// </summary>
        private static Regex _rexInvalidCdataChars = new Regex("[\\u0001-\\u0008\\u000B-\\u000C\\u000E-\\u001F\\u007F-\\u0084\\u0086-\\u009F]+");

        /// <summary>
        /// RetrieveDataHelper Constructor Overload.
        /// </summary>
        public RetrieveDataHelper()
        {
            // The parameterless constructor builds the concrete helpers itself, so callers need
            // not supply collaborators.
            commonServiceAPIHelper = new CommonServiceAPIHelper();
            dataTransaction = new ODataTransactionHelper();
        }

        /// <summary>
        /// RetrieveDataHelper Constructor Overload.
        /// </summary>
        public RetrieveDataHelper(ICommonServiceAPI commonServiceAPI, IODataTransaction oDataTransaction)
        {
            // Neither argument is null-checked. A null shows up only as an exception on first use,
            // which the count, list and instance methods catch and log.
            commonServiceAPIHelper = commonServiceAPI;
            dataTransaction = oDataTransaction;
        }

        /// <summary>
        /// IRetrieveBusinessObjectInstance Interface implementation. Get business object list count.
        /// </summary>
        /// <param name="sessionContext">sessionContext represents ISessionContext</param>
        /// <param name="businessObject">businessObject represents business object name</param>
        /// <param name="oDataQueryOptions">oDataQueryOptions represents ODataQueryOptions passed by customer</param>
        /// <param name="nonNullableProperties">nonNullableProperties represents nonNullableProperties list</param>
        /// <param name="savedSearchId">savedSearchId represents saved search id</param>
        /// <returns>Returns long value of the count of the matched records</returns>
        public long GetBusinessObjectListCount(
            ISessionContext sessionContext,
           string businessObject,
           ODataQueryOptions oDataQueryOptions,
           List<IEdmProperty> nonNullableProperties = null, string savedSearchId = null)
        {
            // Stays 0 when the guard rejects the input or anything inside the try throws.
            long count = 0;
            try
            {
                if (sessionContext == null || string.IsNullOrWhiteSpace(businessObject) ||
                   oDataQueryOptions == null)
                {
                    return 0;
                }


                // Any grouping the mapper produced is cleared, and From is forced to the requested
                // business object, whatever the options contained.
                IODataQueryMapper objectQuery = new ODataQueryMapper();
                var queryDefinition = objectQuery.MapODataQuery(oDataQueryOptions);
                queryDefinition.GroupBy = null;
                queryDefinition.From = new ObjectQueryDefinition.FromClass
                {
                    Object = businessObject
                };

                // $skip travels as a separate argument to the service rather than inside the
                // definition. A missing $skip counts as 0.
                int skip = oDataQueryOptions.Skip != null ? oDataQueryOptions.Skip.Value : 0;

                // With an explicit field list, each non-nullable property is appended unless a
                // field with the same case-sensitive name is already selected. For example,
                // selecting Name with non-nullable RecId and Name gives Name, RecId. Nothing is
                // added when Select.All is set.
                if (nonNullableProperties?.Count > 0 && !queryDefinition.Select.All)
                {
                    foreach (var property in nonNullableProperties)
                    {
                        if (queryDefinition.Select.Fields.Find(s => s.Name.Equals(property.Name)) == null)
                        {
                            queryDefinition.Select.Fields.Add(new ObjectQueryDefinition.FieldClass { Name = property.Name, As = property.Name });
                        }
                    }
                }
                // No search text is passed here, unlike the list method.
                count = commonServiceAPIHelper.GetRowsCountBasedOnQueryDefinition(queryDefinition, sessionContext, null, skip, savedSearchId);
            }
            catch (Exception ex)
            {
                // sessionContext cannot be null here, because the guard returns before any call
                // that can throw.
                _logger.LogError(
                       "APP-ODA-04700",
                       SubSystems.WEBAPI,
                       new LoggingContext(sessionContext.ApplicationID()),
                       ex,
                       $"{typeof(RetrieveDataHelper).Name}- Exception found at {nameof(GetBusinessObjectListCount)}");
            }
            // A logged failure and a rejected input both return 0, so callers cannot tell them
            // apart by value.
            return count;
        }

        /// <summary>
        /// IRetrieveBusinessObjectInstance Interface implementation. Get business object list.
        /// </summary>
        /// <param name="sessionContext">sessionContext represents ISessionContext</param>
        /// <param name="businessObject">businessObject represents business object name</param>
        /// <param name="oDataQueryOptions">oDataQueryOptions represents ODataQueryOptions passed by customer</param>
        /// <param name="count">count represents long value of the count of the matched records</param>
        /// <param name="searchQuery">searchQuery represents search parameters</param>
        /// <param name="nonNullableProperties">nonNullableProperties represents nonNullableProperties list</param>
        /// <param name="savedSearchId">savedSearchId represents saved search id</param>
        /// <returns>Returns List of WebServiceBusinessObject</returns>
        public BOList GetBusinessObjectList(
            ISessionContext sessionContext,
           string businessObject,
           ODataQueryOptions oDataQueryOptions,
           out long count,
           string searchQuery = null,
           List<IEdmProperty> nonNullableProperties = null, string savedSearchId = null, SearchDefinition def = null)
        {
            // The out parameter is set before any return path. It stays 0 on a guard failure or an
            // exception.
            count = 0;
            try
            {
                if (sessionContext == null || string.IsNullOrWhiteSpace(businessObject) ||
                   oDataQueryOptions == null)
                {
                    return null;
                }


                // Same mapping, grouping reset, From override and non-nullable padding as in
                // GetBusinessObjectListCount.
                IODataQueryMapper objectQuery = new ODataQueryMapper();
                var queryDefinition = objectQuery.MapODataQuery(oDataQueryOptions);
                queryDefinition.GroupBy = null;
                queryDefinition.From = new ObjectQueryDefinition.FromClass
                {
                    Object = businessObject
                };

                int skip = oDataQueryOptions.Skip != null ? oDataQueryOptions.Skip.Value : 0;

                if (nonNullableProperties?.Count > 0 && !queryDefinition.Select.All)
                {
                    foreach (var property in nonNullableProperties)
                    {
                        if (queryDefinition.Select.Fields.Find(s => s.Name.Equals(property.Name)) == null)
                        {
                            queryDefinition.Select.Fields.Add(new ObjectQueryDefinition.FieldClass { Name = property.Name, As = property.Name });
                        }
                    }
                }

                // The count is fetched first with the same definition. The overload that carries
                // the search definition is used only when def is given.
                if (def != null)
                {
                    count = commonServiceAPIHelper.GetRowsCountBasedOnQueryDefinition(queryDefinition, sessionContext, searchQuery, skip, savedSearchId, def);
                } 
                else
                {
                    count = commonServiceAPIHelper.GetRowsCountBasedOnQueryDefinition(queryDefinition, sessionContext, searchQuery, skip, savedSearchId);
                }

                // With $apply, Top is replaced by the full count so that every matching row is
                // fetched before in-memory grouping. For example, a count of 250 gives Top 250
                // whatever $top said. A count above int.MaxValue makes Convert.ToInt32 throw,
                // which is caught below.
                if (oDataQueryOptions.Apply != null)
                {
                    queryDefinition.Top = Convert.ToInt32(count);
                }
                BOList boList = null;

                
                // Without def, savedSearchId decides between the plain select and the saved-search
                // select. With def, SelectBySearchDef is always used, even when savedSearchId is
                // null.
                if (def == null)
                {
                    boList = savedSearchId == null ? commonServiceAPIHelper.Select(queryDefinition, sessionContext, searchQuery, skip) :
                    commonServiceAPIHelper.Select(queryDefinition, savedSearchId, sessionContext, searchQuery, skip);
                }
                else
                {

                    boList = commonServiceAPIHelper.SelectBySearchDef(queryDefinition, savedSearchId, sessionContext, searchQuery, skip, def);
                }

                // Each run of matched characters in a string value becomes a single space, and the
                // rows are changed in place. Non-string and null values are left alone.
                boList.ForEach(l =>
                l.ForEach(bo => bo.FieldValues.ForEach(fv =>
                {
                    if (fv.Value != null && fv.Value.GetType() == typeof(string))
                    {
                        fv.Value = _rexInvalidCdataChars.Replace(fv.Value as string, " ");
                    }
                })));

                // An empty result skips this block and reaches the final return null, not an empty
                // list.
                if (boList.Count > 0)
                {
                    if (oDataQueryOptions.Apply != null)
                    {
                        //https://docs.oasis-open.org/odata/odata/v4.02/os/odata-v4.02-os-part1-protocol.html#sec_AggregateTransformation
                        //$apply=groupby((Category),aggregate($count as Total))
                        string applyValue = oDataQueryOptions.Apply.RawValue;
                        // Hand-written tokenizer over the raw $apply text. Single quotes are
                        // dropped, a name before '(' becomes a lower-cased key, and ',' or ')'
                        // inside parentheses ends a token. Tracing
                        // groupby((Status),aggregate(COUNT,Total)) gives groupby = [Status] and
                        // aggregate = [COUNT, Total, ""], where the last entry comes from the
                        // outer ')'. A ')' or ',' before any key is opened throws
                        // KeyNotFoundException and ends in null.
                        string temp = string.Empty;
                        string applyKeyName = string.Empty;
                        Dictionary<string, dynamic> applyKeyValue = new Dictionary<string, dynamic>();

                        bool flag = false;
                        for (int i = 0; i < applyValue.Length; i++)
                        {
                            char a = applyValue[i];
                            switch (a)
                            {
                                case '\'':
                                    continue;
                                case '(':
                                    if (temp.Length == 0 && flag) { continue; }
                                    applyKeyName = temp.ToLower();
                                    applyKeyValue[applyKeyName] = new List<string>();
                                    flag = true; temp = string.Empty; continue;
                                case ')':
                                    applyKeyValue[applyKeyName].Add(temp); temp = string.Empty; flag = false; continue;
                                case ',':
                                    if (flag) { applyKeyValue[applyKeyName].Add(temp); temp = string.Empty; }
                                    else { applyKeyName = string.Empty; temp = string.Empty; }
                                    continue;
                            }
                            temp += a;
                        }

                        //If applyKeyValue is not containing grouping and aggregation, return the response
                        if (!applyKeyValue.ContainsKey("groupby"))
                        {
                            // Without a groupby key, the rows are returned ungrouped, still
                            // fetched with Top set to the count.
                            return boList;
                        }
                        if (!applyKeyValue.ContainsKey("aggregate"))
                        {
                            // Likewise, without an aggregate key, the fetched rows are returned as
                            // they are.
                            return boList;
                        }

                        //Single boList variable has one List<WebserviceBusinessObject> and in single List has only one WebserviceBusinessObject. become [ [ { } ] ]
                        //Other list's has many list.

                        BOList finalList = new BOList();
                        // Only the first groupby token is used, Status in the trace above. Spaces
                        // inside tokens are kept, so the match against field names must be exact.
                        string groupBy = applyKeyValue["groupby"][0];
                        var groupedList = new Dictionary<string, BOList>();
                        // Only the first object of each inner list is read, so an empty inner list
                        // throws and is caught. A row joins the group of each field whose name
                        // equals groupBy case-sensitively. Null values group under the text "null"
                        // and others by ToString, so the number 5 and the string "5" share a
                        // group.
                        for (int i = 0; i < boList.Count; i++)
                        {
                            List<WebServiceFieldValue> fieldsValueList = boList[i][0].FieldValues;
                            for (int x = 0; x < fieldsValueList.Count; x++)
                            {
                                string fieldName = fieldsValueList[x].Name;
                                string fieldValue;
                                if (fieldsValueList[x].Value != null)
                                {
                                    fieldValue = fieldsValueList[x].Value.ToString();
                                }
                                else
                                {
                                    fieldValue = "null";
                                }
                                if (fieldName == groupBy)
                                {
                                    if (groupedList.ContainsKey(fieldValue))
                                    {
                                        groupedList[fieldValue].Add(boList[i]);
                                    }
                                    else
                                    {
                                        groupedList[fieldValue] = new BOList();
                                        groupedList[fieldValue].Add(boList[i]);
                                    }
                                }
                            }
                        }
                        // From the trace, the function is COUNT and the output name is Total. An
                        // aggregate with fewer than two tokens throws and is caught. Any function
                        // other than the exact text COUNT leaves finalList empty.
                        string groupFieldName = applyKeyValue["aggregate"][1];
                        string aggFunction = applyKeyValue["aggregate"][0];

                        // The keys are copied to a list so that index i can double as the
                        // synthetic RecID, "0" for the first group.
                        List<string> fieldNameKeys = groupedList.Keys.ToList();
                        for (int i = 0; i < fieldNameKeys.Count; i++)
                        {
                            if (aggFunction == "COUNT")
                            {
                                // Tracing three rows whose Status is Open, with output name Total,
                                // yields an object with Total = "Open" and COUNT = 3. The group
                                // value is stored under the output name, and the count under the
                                // literal name COUNT.
                                int recordsCount = groupedList[fieldNameKeys[i]].Count;
                                BOIList webServiceObjectsList = new BOIList();
                                WebServiceBusinessObject webServiceObject = new WebServiceBusinessObject()
                                {
                                    RecID = i.ToString(),
                                    BusinessObjectName = businessObject,
                                    FieldValues = new List<WebServiceFieldValue>()
                                };

                                FieldValuesHolder fieldValuesHolder = new FieldValuesHolder
                                {
                                    nodeKeyValues = new List<List<dynamic>>()
                                };
                                // Makenode appends [name, value] pairs in call order, and the loop
                                // below copies them into FieldValues in that same order.
                                Makenode(groupFieldName, fieldNameKeys[i], ref fieldValuesHolder);
                                Makenode("COUNT", recordsCount, ref fieldValuesHolder);

                                for (int y = 0; y < fieldValuesHolder.nodeKeyValues.Count; y++)
                                {
                                    WebServiceFieldValue webServiceFieldValue = new WebServiceFieldValue();
                                    // Index 0 holds the name and index 1 the value. Because the
                                    // elements are dynamic, the assignment to the typed properties
                                    // is bound at run time.
                                    webServiceFieldValue.Name = fieldValuesHolder.nodeKeyValues[y][0];
                                    webServiceFieldValue.Value = fieldValuesHolder.nodeKeyValues[y][1];
                                    webServiceObject.FieldValues.Add(webServiceFieldValue);
                                }
                                webServiceObjectsList.Add(webServiceObject);
                                // Each group becomes its own single-element inner list, keeping
                                // the same nesting shape as the fetched rows.
                                finalList.Add(webServiceObjectsList);
                                webServiceObjectsList = new BOIList();
                            }
                        }
                        // The grouped result replaces the fetched rows entirely, and the count out
                        // parameter still holds the ungrouped row count.
                        return finalList;
                    }
                    // Without $apply, the cleaned rows are returned as fetched.
                    return boList;
                }
            }
            catch (Exception ex)
            {
                // Same error code as the count method. sessionContext is again known to be
                // non-null here.
                _logger.LogError(
                       "APP-ODA-04700",
                       SubSystems.WEBAPI,
                       new LoggingContext(sessionContext.ApplicationID()),
                       ex,
                       $"{typeof(RetrieveDataHelper).Name}- Exception found at {nameof(GetBusinessObjectList)}");
            }
            // Reached on a rejected input, an empty result or a logged exception.
            return null;
        }

        /// <summary>
        /// IRetrieveBusinessObjectInstance Interface implementation. Get Expanded values .
        /// </summary>
        /// <param name="selectedItems">selectedItems represents IEnumerable<SelectItem></param>
        /// <param name="sessionContext">sessionContext represents ISessionContext</param>
        /// <param name="parentBoName">parentBoName represents business object name</param>
        /// <param name="recId">recId represents record id of the business object</param>
        /// <returns>Returns List<GetDependentObjectsModel></returns>
        public List<GetDependentObjectsModel> GetExpandedValues(IEnumerable<SelectItem> selectedItems, ISessionContext sessionContext, string parentBoName, string recId)
        {
            // This method has no try block, so exceptions from metadata lookups or casts reach the
            // caller.
            if (selectedItems == null)
            {
                return null;
            }

            List<GetDependentObjectsModel> dpList = new List<GetDependentObjectsModel>();

            foreach (var item in selectedItems)
            {
                // The type check is exact: only ExpandedNavigationSelectItem itself is handled,
                // and all other select items are skipped.
                if (typeof(ExpandedNavigationSelectItem) == item.GetType())
                {
                    // Default link field, used unless the relation metadata supplies an FKField
                    // entry.
                    string linkFieldName = "RecId";
                    {
                        // The item is read through its base ExpandedReferenceSelectItem to reach
                        // NavigationSource.
                        string objectName = ((ExpandedReferenceSelectItem)item).NavigationSource.Name;
                        var linkfldlist = UpdateBusinessObjectHelper.GetLinkFeildNameByRelation(objectName, parentBoName, sessionContext);
                        GetDependentObjectsModel dpObj = new GetDependentObjectsModel
                        {
                            ObjectName = objectName
                        };

                        string entityTypeName = string.Empty;
                        // A collection navigation uses its element type name, and a single entity
                        // uses its own type name. Any other kind makes the whole method return
                        // null, discarding items already collected. The casts assume the concrete
                        // Edm classes and throw InvalidCastException for other implementations.
                        if (((ExpandedReferenceSelectItem)item).NavigationSource.Type.TypeKind == EdmTypeKind.Collection)
                        {
                            entityTypeName = ((EdmEntityType)((EdmTypeReference)((EdmCollectionType)((ExpandedReferenceSelectItem)item).NavigationSource.Type).ElementType).Definition).Name;
                        }
                        else if (((ExpandedReferenceSelectItem)item).NavigationSource.Type.TypeKind == EdmTypeKind.Entity)
                        {
                            entityTypeName = ((EdmEntityType)((ExpandedReferenceSelectItem)item).NavigationSource.Type).Name;
                        }
                        else
                        {
                            return null;
                        }

                        if (linkfldlist.Count > 0)
                        {
                            // If several FKField entries exist, the last one wins. The "(other)"
                            // marker is removed, so "ParentLink(other)" becomes "ParentLink", and
                            // a null value yields a null link field name.
                            foreach (var bolinkval in linkfldlist)
                            {
                                if (bolinkval.Key == "FKField")
                                {
                                    linkFieldName = bolinkval.Value?.Replace("(other)", "");
                                }
                            }
                        }

                        // recId is upper-cased before the match, so a null recId throws here.
                        // Items whose lookup returns null are left out of the result.
                        dpObj.objects = dataTransaction.GetBusinessObjectInstanceListWithFKMatch(sessionContext, entityTypeName, recId.ToUpper(), linkFieldName);
                        if (dpObj.objects != null)
                        {
                            dpList.Add(dpObj);
                        }
                    }
                }
            }

            // Returns an empty list when no item is an expanded navigation, as opposed to null for
            // a null selection.
            return dpList;
        }

        /// <summary>
        /// IRetrieveBusinessObjectInstance Interface implementation. Get business object instance.
        /// </summary>
        /// <param name="sessionContext">sessionContext represents ISessionContext</param>
        /// <param name="businessObject">businessObject represents business object name</param>
        /// <param name="value">value represents field value</param>
        /// <param name="oDataQueryOptions">oDataQueryOptions represents ODataQueryOptions passed by customer</param>
        /// <param name="fieldName">fieldName represents name of the field value, default field name RecId</param>
        /// <returns>WebServiceBusinessObject</returns>
        public WebServiceBusinessObject GetBusinessObjectInstance(
            ISessionContext sessionContext,
           string businessObject,
           string value,
           ODataQueryOptions oDataQueryOptions,
           string fieldName = "RecId", string itemType = "")
        {
            try
            {
                // All four inputs must be present, and fieldName overrides the RecId default.
                if (sessionContext == null || string.IsNullOrWhiteSpace(businessObject) ||
                string.IsNullOrWhiteSpace(value) || string.IsNullOrWhiteSpace(fieldName))
                {
                    return null;
                }

                // All fields are selected, filtered by a single equality rule on fieldName.
                var queryDefinition = new ObjectQueryDefinition
                {
                    Select = new ObjectQueryDefinition.SelectClass
                    {
                        All = true
                    },
                    From = new ObjectQueryDefinition.FromClass
                    {
                        Object = businessObject
                    },
                    Where = new List<ObjectQueryDefinition.RuleClass>()
                };

                // Trim removes every leading and trailing single quote, so 'ABC123' becomes ABC123
                // while inner quotes stay.
                var leftRule = new ObjectQueryDefinition.RuleClass
                {
                    Condition = "=",
                    Field = fieldName,
                    Value = value.Trim(new char[] { '\'' })
                };

                queryDefinition.Where.Add(leftRule);
                // No skip, saved search or search text is applied to this lookup.
                BOList boList = commonServiceAPIHelper.Select(queryDefinition, sessionContext);

                // Same control-character cleanup as in the list method, done before the field
                // comparisons below.
                boList.ForEach(l =>
                l.ForEach(bo => bo.FieldValues.ForEach(fv =>
                {
                    if (fv.Value != null && fv.Value.GetType() == typeof(string))
                    {
                        fv.Value = _rexInvalidCdataChars.Replace(fv.Value as string, " ");
                    }
                })));

                if (boList.Count > 0)
                {
                    // With several matches and an itemType, the result is the first row whose
                    // SecondParentLink_Category equals itemType and whose Owner equals the current
                    // login ID, both compared ignoring case. If no row qualifies, control falls
                    // through to return null, not to the first row. A non-string value in either
                    // field makes the cast throw, which is caught below.
                    if (boList.Count > 1 
                        && !string.IsNullOrEmpty(itemType))
                    {
                        for (int i = 0; i < boList.Count; i++)
                        {
                            List<WebServiceBusinessObject> bo_list = boList[i];
                            if (bo_list.Count > 0)
                            {
                                WebServiceBusinessObject bo = bo_list[0];
                                List<WebServiceFieldValue> fieldValues = bo.FieldValues;
                                int indexOf_SecondParentLinkCategory = fieldValues.FindIndex(webSvcField => webSvcField.Name.Equals("SecondParentLink_Category", StringComparison.InvariantCultureIgnoreCase) && string.Equals((string)webSvcField.Value, itemType, StringComparison.InvariantCultureIgnoreCase));

                                if (indexOf_SecondParentLinkCategory != -1)
                                {
                                    var indexOf_Owner = fieldValues.FindIndex(webSvcField => webSvcField.Name.Equals("Owner", StringComparison.InvariantCultureIgnoreCase) && string.Equals((string)webSvcField.Value, sessionContext.LoginID(), StringComparison.InvariantCultureIgnoreCase));
                                    if (indexOf_Owner != -1)
                                    {
                                        return bo;
                                    }
                                }
                            }
                            
                        }
                    }                    
                    else if (boList[0].Count > 0)
                    {
                        // With a single match, or no itemType, the first object of the first inner
                        // list is returned.
                        return boList[0][0];
                    }
                }
            }
            catch (Exception ex)
            {
                // Logged under its own error code, distinct from the list and count methods.
                _logger.LogError(
                       "APP-ODA-04701",
                       SubSystems.WEBAPI,
                       new LoggingContext(sessionContext.ApplicationID()),
                       ex,
                       $"{typeof(RetrieveDataHelper).Name}- Exception found at {nameof(GetBusinessObjectInstance)}");
            }
            // Returned for a rejected input, no match, an unmatched itemType filter, or a logged
            // exception.
            return null;
        }

        /// <summary>
        /// Holds a reference to the pair list that Makenode appends to. The struct is passed by
        /// ref, but only the shared list is changed.
        /// </summary>
        private struct FieldValuesHolder
        {
            public List<List<dynamic>> nodeKeyValues;
        }

        /// <summary>
        /// Appends a two-element [key, value] list, so nvc.nodeKeyValues must already be created,
        /// as the caller does before its first call.
        /// </summary>
        private static void Makenode(string key, dynamic value, ref FieldValuesHolder nvc)
        {
            List<List<dynamic>> tblKeyValues = nvc.nodeKeyValues;
            List<dynamic> ob = new List<dynamic>();
            ob.Add(key);
            ob.Add(value);
            tblKeyValues.Add(ob);
        }
    }
}
