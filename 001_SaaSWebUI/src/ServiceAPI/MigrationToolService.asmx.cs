/*
 * Read-only metadata service for a migration tool: each public method turns a session key, and
 * sometimes a tenant id, into a context, reads table, validation-list, role or tenant definitions,
 * and flattens them into the small data-contract classes declared here. GetBusinessObjectBriefDefs
 * lists every table with its parent-field relationships and resolves each target's table and group
 * base name against the same table list. GetValidationFields renders each validated field's
 * condition to text, splits it into simple "field operator value" triples, and keeps the ones
 * whose right side is a field of the source table or a quoted literal. The string helpers from
 * RemoveWrapping onward serve only that parsing, and they expect table references written in
 * square brackets.
 */
namespace SaaS.WebUI.ServiceAPI
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Web;
    using System.Web.Services;
    using DataLayer;
    using MetaData = MetaDataDefinition.Revisions.R1.ReadOnly;
    using Action = SaaS.WebUI.Action;
    using System.Xml.Linq;
    using System.Runtime.Serialization;
    using System.ServiceModel.Activation;
    using System.ServiceModel;
    using CentralConfig.Contract;
    using ServiceManager.Service.Common;
    using DataLayer.Expressions;

    /// <summary>
    /// Flattened summary of one table: Name is its designer name and BaseName its group table ref.
    /// Relationships is never null when filled by GetBusinessObjectBriefDefs; it is an empty list
    /// when no relationship qualifies.
    /// </summary>
    [DataContract]
    public class BusinessObjectBriefDef
    {
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string TableName { get; set; }
        [DataMember]
        public string BaseName { get; set; }
        [DataMember]
        public bool IsParentOfGroup { get; set; }
        [DataMember]
        public List<RelationshipBriefDef> Relationships { get; set; }
    }
    /// <summary>
    /// One parent-bound, field-implemented relationship. Name and StorageId both carry the
    /// relationship's designer name, and the target fields are derived from the relationship key.
    /// </summary>
    [DataContract]
    public class RelationshipBriefDef
    {
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string LinkTableName { get; set; }
        [DataMember]
        public string TargetBOName { get; set; }
        [DataMember]
        public string TargetBOTableName { get; set; }
        [DataMember]
        public string TargetBOBaseName { get; set; }
        [DataMember]
        public string StorageId { get; set; }
        [DataMember]
        public bool IsReverse { get; set; }  //whether table is referenced by targt
    }

    [DataContract]
    public class Tenant
    {
        [DataMember]
        public string StoreValue { get; set; }
        [DataMember]
        public string DisplayValue { get; set; }
    }

    [DataContract]
    public class TenantConfigure
    {
        [DataMember]
        public string AttachmentSaveType { get; set; }
        [DataMember]
        public string AttachmentPath { get; set; }

        [DataMember]
        public string TenantUrl { get; set; }
        [DataMember]
        public object DBConnectionString { get; set; }

    }


    /// <summary>
    /// Describes how one field is checked against a validation list: the list's table, its stored
    /// column (always RecId), its display column and any constraints. ValidationConstrainedFields
    /// stays null when no condition term could be parsed, and GetValidationFields never sets
    /// ConstraintClause.
    /// </summary>
    [DataContract]
    public class ValidationField
    {
        [DataMember]
        public string FieldName { get; set; }

        [DataMember]
        public string FieldName_Valid { get; set; }

        [DataMember]
        public string ValidationStoredFieldName { get; set; }

        [DataMember]
        public string ValidationDisplayFieldName { get; set; }

        [DataMember]
        public string ValidationTableName { get; set; }

        [DataMember]
        public List<ValidationConstraintItem> ValidationConstrainedFields { get; set; }

        [DataMember]
        public string ConstraintClause { get; set; }

    }

    /// <summary>
    /// One parsed term of a validation condition. Kind tells whether TargetValue names a
    /// source-table field or is a literal, and a literal keeps its double quotes.
    /// </summary>
    [DataContract]
    public class ValidationConstraintItem
    {
        [DataMember]
        public string TargetValue { get; set; }
        [DataMember]
        public string Operator { get; set; }
        [DataMember]
        public string ValidationFieldName { get; set; }
        [DataMember]
        public MetaDataDefinition.Revisions.R1.ExpressionMetaData.NodeKind Kind { get; set; }
    }

    /// <summary>
    /// This service is made available to the Migration Tool for retrieving object definitions from SM8.
    /// </summary>
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    public class MigrationToolService : ServiceAPIBase, IMigrationToolService
    {
        #region IMigrationToolService Members

        public List<BusinessObjectBriefDef> GetBusinessObjectBriefDefs(string sessionKey, string tenantId)
        {
            var context = this.GetContext(tenantId, sessionKey);
            var tableDefs = DataLayer.Meta.Readonly.GetAll<MetaData.ITableMetaData>(context);
            var to = new List<BusinessObjectBriefDef>();
            foreach (var tableDef in tableDefs)
            {
                // Relationships starts as an empty list so callers never see null, and it is
                // replaced below only when at least one relationship qualifies.
                var result = new BusinessObjectBriefDef
                {
                    Name = tableDef.DesignerName,
                    TableName = tableDef.TableName,
                    Relationships = new List<RelationshipBriefDef>(),
                    BaseName = tableDef.GetGroupTableRef(),
                    IsParentOfGroup = tableDef.IsGroupBase()
                };
                var relationships = new List<RelationshipBriefDef>();
                if (tableDef.Relationships != null)
                {
                    foreach (var relationship in tableDef.Relationships)
                    {
                        // Only parent-side relationships stored as a field are exported; other
                        // bindings and implementations are skipped.
                        if (relationship.Value.Binding == MetaDataDefinition.Revisions.R1.RelationshipBinding.Parent &&
                            relationship.Value.Implementation == MetaDataDefinition.Revisions.R1.RelationshipImplementation.Field)
                        {
                            //SM8 stores relationship & target object ids differently based on whether the table extends __first table (siblings) or not
                            //This is leftover from 6.3 where relationship names are ".teamlink" vs "siblings.teamlink" and "fields.team.RecId", vs "siblings.team.RecId"
                            string targetTableName = relationship.Key.LastIndexOf(".") > -1 ? relationship.Key.Substring(0, relationship.Key.LastIndexOf(".")) : relationship.Key;

                            relationships.Add(new RelationshipBriefDef
                            {
                                Name = relationship.Value.DesignerName,
                                LinkTableName = !string.IsNullOrEmpty(relationship.Value.LinkTableName) ? relationship.Value.LinkTableName : "FusionLink",
                                TargetBOName = targetTableName,
                                TargetBOTableName = GetTableName(tableDefs.ToList<MetaData.ITableMetaData>(), targetTableName),
                                TargetBOBaseName = GetBaseName(tableDefs.ToList<MetaData.ITableMetaData>(), targetTableName),
                                StorageId = relationship.Value.DesignerName, //Workaround to "Relationship" issue RM#241027 - must use DesignerName for StorageId so it can be matched
                                IsReverse = relationship.Value.Direction == MetaDataDefinition.Revisions.R1.RelationshipDirection.Reverse,

                            });
                        }
                    }
                }
                if (relationships.Count > 0)
                {
                    result.Relationships = relationships;
                }
                to.Add(result);
            }

            return to;
        }
        /// <summary>
        /// Finds the first table whose TableRef equals the ref (case-sensitive) and returns its
        /// TableName, or null when none matches. The ref comes back unchanged only when the list
        /// itself is null.
        /// </summary>
        private string GetTableName(IEnumerable<MetaData.ITableMetaData> tableMetaList, string tableRef)
        {
            if (tableMetaList != null)
            {
                return tableMetaList.Where<MetaData.ITableMetaData>(item => item.TableRef.Equals(tableRef)).Select(item => item.TableName).FirstOrDefault();
            }
            return tableRef;
        }
        /// <summary>
        /// Same lookup as GetTableName, but it returns the matched table's group table ref, and the
        /// ref itself when nothing matches or the list is null.
        /// </summary>
        private string GetBaseName(IEnumerable<MetaData.ITableMetaData> tableMetaList, string tableRef)
        {
            if (tableMetaList != null)
            {
                var tableMeta = tableMetaList.Where<MetaData.ITableMetaData>(item => item.TableRef.Equals(tableRef)).FirstOrDefault();
                if (tableMeta != null)
                {
                    return tableMeta.GetGroupTableRef();
                }
                else
                {
                    return tableRef;
                }
            }
            return tableRef;
        }

        /// <summary>
        /// Parses the key into tenant and session ids, loads that session and wraps it with the
        /// current HTTP context. The result is also stored in the request's Items under
        /// ContextConst.SessionContext, so later code in the same request can find it. This
        /// requires a current HTTP request.
        /// </summary>
        private SaaS.WebUI.SessionContext CreateContext(string sessionKeyStr)
        {
            var httpContext = SaaS.WebUI.Context.ContextConverter.Convert(HttpContext.Current);
            var sessionKey = DataLayer.SessionKey.Parse(sessionKeyStr);
            var session = DataLayer.SessionInfo.Get(sessionKey.TenantID, sessionKey.SessionID);
            var context = new SaaS.WebUI.SessionContext(session, httpContext);
            HttpContext.Current.Items[SaaS.WebUI.ContextConst.SessionContext] = context;

            return context;
        }

        /// <summary>
        /// Each application entry is a string array holding the stored value at index 0 and the
        /// display text at index 1. The "configdb" entry is left out (case-insensitive match), and
        /// a null application list yields an empty result.
        /// </summary>
        public List<Tenant> GetTenants()
        {
            System.Collections.ArrayList arrApp = SaaS.WebUI.Services.SessionController.GetAllApplicationsList();
            List<Tenant> listTenants = new List<Tenant>();
            if ((object)arrApp != null)
            {
                foreach (string[] item in arrApp)
                {

                    if (!item[0].Equals("configdb", StringComparison.OrdinalIgnoreCase))
                    {
                        listTenants.Add(new Tenant
                        {
                            StoreValue = item[0],
                            DisplayValue = item[1]
                        });

                    }
                }
            }

            return listTenants;


        }

        /// <summary>
        /// Delegates to SessionManagement and passes the raw session key string as the session
        /// cookie.
        /// </summary>
        public RolesResponse GetRoles(string sessionKeyStr)
        {
            SessionManagement session = new SessionManagement();
            RolesRequest req = new RolesRequest
            {
                SessionCookie = sessionKeyStr
            };
            return session.GetRolesWithInvoke(req);
        }

        /// <summary>
        /// Unlike GetRoles, reads the complete role list through a session context rather than
        /// through SessionManagement.
        /// </summary>
        public RolesResponse GetAllRoles(string sessionKeyStr)
        {
            SessionManagement session = new SessionManagement();
            var roles = new RolesResponse()
            {
                Roles = SaaS.WebUI.Extensions.AuthenticationUtilities.GetAllRoles(GetContext(sessionKeyStr)),
            };
            return roles;
        }

        /// <summary>
        /// Returns null when no rec id is given. Otherwise it loads the read-only validation list
        /// and maps it into the serializable DTO type.
        /// </summary>
        public MetaDataDefinition.Revisions.R1.ValidationListDefinition GetValidationDef(string sessionKeyStr, string validationRecId)
        {
            MetaDataDefinition.Revisions.R1.ValidationListDefinition validationListDef = null;
            if (!string.IsNullOrEmpty(validationRecId))
            {
                validationListDef = MetaDataDefinition.Revisions.R1.DTO.DTOMetaDataMapper.Instance.Map<MetaData.IValidationListDefinition, MetaDataDefinition.Revisions.R1.ValidationListDefinition>(
                    DataLayer.Meta.Readonly.Get<MetaData.IValidationListDefinition>(validationRecId, GetContext(sessionKeyStr)));
            }
            return validationListDef;


        }

        /// <summary>
        /// Returns an empty list when the table name is empty, the table is unknown or it has no
        /// validated fields. A validated field is also skipped when it has no validator ref or its
        /// validator cannot be found.
        /// </summary>
        public List<ValidationField> GetValidationFields(string sessionKeyStr, string tableName)
        {
            List<ValidationField> validationFields = new List<ValidationField>();
            MetaData.ITableMetaData tableMetaData = null;
            if (!string.IsNullOrEmpty(tableName))
            {
                tableMetaData = DataLayer.Meta.Readonly.Get<MetaData.ITableMetaData>(tableName, GetContext(sessionKeyStr));
            }


            if (tableMetaData != null && tableMetaData.ValidatedFields != null && tableMetaData.ValidatedFields.Any())
            {
                foreach (var v in tableMetaData.ValidatedFields)
                {
                    if (!string.IsNullOrEmpty(v.Value.ValidatorRef))
                    {
                        var valDef = DataLayer.Meta.Readonly.Get<MetaData.IValidationListDefinition>(v.Value.ValidatorRef, GetContext(sessionKeyStr));
                        if (valDef != null)
                        {
                            var f = new ValidationField
                            {
                                FieldName = v.Key,
                                FieldName_Valid = v.Value.ValidatedIdFieldRef,
                                ValidationTableName = valDef.TableRef,
                                ValidationStoredFieldName = "RecId",
                                ValidationDisplayFieldName = valDef.DisplayValue.FieldRef
                            };
                            if (v.Value.Condition != null)
                            {

                                // Renders the condition as text relative to the validation list's
                                // table. The steps below expect the form "$( ... )" with terms
                                // joined by " && " or " || ".
                                var constraintClause = ExpressionPrinter.ExpressionToString(v.Value.Condition, this.SessionContext, valDef.TableRef);
                                constraintClause = RemoveWrapping(constraintClause);
                                // Example: "$((A == [T]B) && (C != "x"))" loses its wrapper and
                                // splits into "(A == [T]B)" and "(C != "x")". Each piece is then
                                // unbracketed and split on spaces into three terms.
                                var conditions = SplitConditions(constraintClause);
                                foreach (var condition in conditions)
                                {
                                    var single = RemoveBrackets(condition);
                                    var terms = SplitOnOperators(single);
                                    // Only pieces of exactly three terms are used. A literal
                                    // containing a space, or a nested expression, splits into more
                                    // terms and is ignored.
                                    if (terms.Count == 3)
                                    {
                                        // The left term must name a validation-table field.
                                        // GetField strips "[validationTable]" and returns empty
                                        // for anything still bracketed, such as a reference to
                                        // another table.
                                        var fieldName = GetField(terms[0], valDef.TableRef);
                                        if (!string.IsNullOrWhiteSpace(fieldName))
                                        {
                                            // The right term counts only if, after "[sourceTable]"
                                            // is stripped, it is one of the condition's field refs
                                            // or a double-quoted literal. With source table
                                            // Incident, "[Incident]Team" becomes "Team".
                                            if (IsField(terms[2], tableName, v.Value.Condition.FieldRefs) || IsLiteral(terms[2], tableName))
                                            {
                                                var constraint = new ValidationConstraintItem
                                                {
                                                    TargetValue = GetTargetValue(terms[2], tableName),
                                                    Operator = GetSQLOperator(terms[1]),
                                                    ValidationFieldName = fieldName
                                                };
                                                // IsField is tested first, so a value that matches a
                                                // field ref is marked Field even if it also looks
                                                // like a literal.
                                                constraint.Kind = IsField(terms[2], tableName, v.Value.Condition.FieldRefs)
                                                    ? MetaDataDefinition.Revisions.R1.ExpressionMetaData.NodeKind.Field
                                                    : MetaDataDefinition.Revisions.R1.ExpressionMetaData.NodeKind.Literal;
                                                // The list is created on first use, so it stays null
                                                // when no term qualifies.
                                                if (f.ValidationConstrainedFields == null)
                                                {
                                                    f.ValidationConstrainedFields = new List<ValidationConstraintItem>();
                                                }

                                                f.ValidationConstrainedFields.Add(constraint);
                                            }
                                        }
                                    }
                                }
                            }


                            // The field is added even when its condition produced no constraints.
                            validationFields.Add(f);
                        }
                    }

                }
            }

            return validationFields;

        }

        /// <summary>
        /// Builds its context through CreateContext, which also registers it in the request items.
        /// It then hands conversion of the named definition, with the supplied connection string,
        /// to MetaDataConversionService.
        /// </summary>
        public MetaDataDefinition.Revisions.R1.DTO.TableMetaData ConvertDef(string sessionKeyStr, string type, string boName, string ITSMConnectionString)
        {
            var context = CreateContext(sessionKeyStr);
            var service = new MetaDataConversion.MetaDataConversionService();
            var tableMetaData = service.ConvertDef(context, type, boName, ITSMConnectionString);
            return tableMetaData;

        }

        /// <summary>
        /// Strips a leading "$(" and a trailing ")" only when both are present, so "$(A == B)"
        /// becomes "A == B". Any other string is returned unchanged.
        /// </summary>
        private string RemoveWrapping(string expressionString)
        {

            if (expressionString.StartsWith("$(") && expressionString.EndsWith(")"))
            {
                expressionString = expressionString.Remove(0, 2);
                expressionString = expressionString.Remove(expressionString.Length - 1);
            }
            return expressionString;
        }

        /// <summary>
        /// Removes one outer pair of parentheses only, so "((A))" becomes "(A)".
        /// </summary>
        private string RemoveBrackets(string expressionString)
        {
            if (expressionString.StartsWith("(") && expressionString.EndsWith(")"))
            {
                expressionString = expressionString.Remove(0, 1);
                expressionString = expressionString.Remove(expressionString.Length - 1);
            }
            return expressionString;
        }

        /// <summary>
        /// Splits on " &amp;&amp; " and " || " alike and drops empty pieces, so the connective
        /// between terms is not kept. Separators without surrounding spaces cause no split.
        /// </summary>
        private List<string> SplitConditions(string expressionString)
        {
            var separators = new List<string>
            {
                " && ",
                " || "
            };
            var result = expressionString.Split(separators.ToArray(), StringSplitOptions.RemoveEmptyEntries).ToList<string>();
            return result;
        }

        /// <summary>
        /// Operators are isolated only because they are space-separated: "A == B" gives "A", "==",
        /// "B", while "A==B" stays one term and the caller ignores it.
        /// </summary>
        private List<string> SplitOnOperators(string expressionString)
        {
            return expressionString.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries).ToList<string>();
        }

        /// <summary>
        /// Removes every "[tableName]" occurrence before comparing. The lookup in fieldRefs is an
        /// exact, case-sensitive string match.
        /// </summary>
        private bool IsField(string value, string tableName, IReadOnlyList<string> fieldRefs)
        {
            value = value.Replace(WrapTableName(tableName), "");
            return fieldRefs.Contains(value);
        }

        /// <summary>
        /// Literal means the remaining text starts and ends with a double quote.
        /// </summary>
        private bool IsLiteral(string value, string tableName)
        {
            value = value.Replace(WrapTableName(tableName), "");
            return value.StartsWith("\"") && value.EndsWith("\"");
        }
        /// <summary>
        /// A validation-table field name follows the same stripping rule as a target value.
        /// </summary>
        private string GetField(string value, string tableName)
        {
            return GetTargetValue(value, tableName);
        }
        /// <summary>
        /// Strips "[tableName]" and returns the rest, or an empty string if the rest still begins
        /// with "[". Quotes on literals are kept, so "Open" in quotes stays quoted.
        /// </summary>
        private string GetTargetValue(string value, string tableName)
        {
            string result = string.Empty;
            value = value.Replace(WrapTableName(tableName), "");
            if (!value.StartsWith("["))
            {
                result = value;
            }
            return result;
        }

        /// <summary>
        /// Maps "==" to "=" and "&lt;&gt;" to "!=". Every other operator, such as "&gt;=" or "!=",
        /// passes through unchanged.
        /// </summary>
        private string GetSQLOperator(string expressionOperator)
        {
            switch (expressionOperator)
            {
                case "==": return "=";
                case "!=":
                case "<>": return "!=";
                default:
                    return expressionOperator;
            }

        }

        /// <summary>
        /// Produces the bracketed form that the helpers strip, so "Incident" gives "[Incident]".
        /// </summary>
        private string WrapTableName(string tableName)
        {
            return string.Format("[{0}]", tableName);
        }
        /// <summary>
        /// Looks up the tenant among active tenants that are not the config database, matching
        /// tenantId exactly against TenantUrl, and returns null if none matches. The connection
        /// string then comes from a second lookup by the same id.
        /// </summary>
        public TenantConfigure GetTenant(string sessionKeyStr, string tenantId)
        {
            var httpContext = SaaS.WebUI.Context.ContextConverter.Convert(HttpContext.Current);
            var sessionKey = DataLayer.SessionKey.Parse(sessionKeyStr);
            var session = DataLayer.SessionInfo.Get(sessionKey.TenantID, sessionKey.SessionID);
            var context = new SaaS.WebUI.SessionContext(session, httpContext);

            TenantConfigure tenant = new TenantConfigure();
            IConfigServiceAPI configServiceAPI = ServiceFactory.GetService<IConfigServiceAPI>();
            TenantConfig tenantConfig = configServiceAPI.GetActiveTenants().Where(t => t.IsConfigDB == false && t.TenantUrl == tenantId).FirstOrDefault();
            if (tenantConfig == null)
            {
                return null;
            }
            tenant.TenantUrl = tenantConfig.TenantUrl;
            tenant.AttachmentPath = tenantConfig.AttachmentPath;
            tenant.AttachmentSaveType = tenantConfig.AttachmentSaveType;
            TenantSetting setting = configServiceAPI.GetTenant(tenantId);
            tenant.DBConnectionString = setting.TenantRecord.DBConnectionString;
            return tenant;


        }

        #endregion
    }
}
