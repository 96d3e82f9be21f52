/*
 * Static facade over authorization and user lookups. Most members forward to
 * AuthorizationSaaS.Instance, either directly or through the AccessPolicy it returns from
 * GetEffectivePolicy for the session. Object-right checks first turn a composite view plus a
 * composite type into the concrete member table's ref, so the policy is asked about the real
 * table. The user-object readers find the user's business object table and record id, then read
 * fields with one of two query styles. When MspUpgrade reports true, they use a raw Query on the
 * physical table name; otherwise they use an ObjectQuery on the table ref. MspUpgrade reads its
 * flag from the HEAT cache, or on a miss from a settings row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Text.RegularExpressions;
using DataLayer;
using DataLayer.Security.SaaS;
using HEAT.Cache;
using HEAT.Cache.Configuration;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using Newtonsoft.Json;
using SaaS;
using SecurityRight = DataLayer.SecurityRight;

namespace DataLayer.Security
{
    public static partial class Authorization
    {
        /// <summary>
        /// Shared logger, used only by GetAllFieldsOfCurrentUserObject to record the failures it
        /// swallows.
        /// </summary>
        private static readonly ServiceManager.Logging.LogAccess _logger = new ServiceManager.Logging.LogAccess();
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, object> _tenantSyncObject = new System.Collections.Concurrent.ConcurrentDictionary<string, object>();
        private static readonly ICacheConfiguration _cacheConfig = (ICacheConfiguration)new DefaultCacheConfiguration()
        {
            Expiration = TimeSpan.FromMinutes(5.0)
        };

        /// <summary>
        /// Copies the SaaS result into a new List, so the caller gets its own list rather than the
        /// sequence the service returned.
        /// </summary>
        public static List<NameDisplayPair> GetUserRoleNames(ISessionContext context, string userRecId) => new List<NameDisplayPair>((IEnumerable<NameDisplayPair>)AuthorizationSaaS.Instance.GetUserRoleNames(context, userRecId));

        public static List<NameDisplayPair> GetUserRoleRecIdNames(ISessionContext context, string userRecId) => new List<NameDisplayPair>((IEnumerable<NameDisplayPair>)AuthorizationSaaS.Instance.GetUserRoleRecIdNames(context, userRecId));

        public static IEnumerable<RoleDataNameDisplayPair> GetUserRoleIdRecIdNamesByUserRecId(
          ISessionContext context,
          string userRecId)
        {
            return AuthorizationSaaS.Instance.GetUserRoleIdRecIdNamesByUserRecId(context, userRecId);
        }

        public static IEnumerable<RoleDataNameDisplayPair> GetUserRoleIdRecIdNamesByLoginId(
          ISessionContext context,
          string loginId)
        {
            return AuthorizationSaaS.Instance.GetUserRoleIdRecIdNamesByLoginId(context, loginId);
        }

        public static string GetUserAdditionalValue(
          ISessionContext context,
          string userId,
          string fieldName)
        {
            return AuthorizationSaaS.Instance.GetUserAdditionalValue(context, userId, fieldName);
        }

        public static List<NameDisplayPair> GetCurrentUserRoleNames(ISessionContext context) => new List<NameDisplayPair>((IEnumerable<NameDisplayPair>)AuthorizationSaaS.Instance.GetCurrentUserRoleNames(context));

        /// <summary>
        /// Forwards to GetUserRolewithApplication; the method name here says URL, but the call is
        /// the same.
        /// </summary>
        public static List<RoleDataNameDisplayPair> GetCurrentUserRolewithURL(ISessionContext context) => new List<RoleDataNameDisplayPair>((IEnumerable<RoleDataNameDisplayPair>)AuthorizationSaaS.Instance.GetUserRolewithApplication(context));

        /// <summary>
        /// Forwards to GetAllDesktopNames and passes the language pack through unchanged; the
        /// default is used when the caller gives none.
        /// </summary>
        public static List<NameDisplayPair> GetAllRoleNames(ISessionContext context, string languagePack = "") => new List<NameDisplayPair>((IEnumerable<NameDisplayPair>)AuthorizationSaaS.Instance.GetAllDesktopNames(context, languagePack));

        public static List<RoleDataNameDisplayPair> GetAllRoles(ISessionContext context) => new List<RoleDataNameDisplayPair>((IEnumerable<RoleDataNameDisplayPair>)AuthorizationSaaS.Instance.GetAllRoles(context));

        /// <summary>
        /// Matches on Name with ordinary string equality, so the comparison is case-sensitive and
        /// DisplayName plays no part.
        /// </summary>
        public static bool CurrentUserHasRole(ISessionContext context, string role) => AuthorizationSaaS.Instance.GetCurrentUserRoleNames(context).Any<NameDisplayPair>((Func<NameDisplayPair, bool>)(p => p.Name == role));

        /// <summary>
        /// The connection is optional and is passed through as given, null included.
        /// </summary>
        public static IDictionary<string, bool> GetUserTeams(
          string loginId,
          ISessionContext sessionContext,
          IConnection connection = null)
        {
            return AuthorizationSaaS.Instance.GetUserTeams(loginId, sessionContext, connection);
        }

        public static ITableMetaData GetCurrentUserTable(ISessionContext context) => AuthorizationSaaS.Instance.GetCurrentUserTable(context);

        public static ITableMetaData GetUserTable(string userId, ISessionContext context) => AuthorizationSaaS.Instance.GetUserTable(userId, context);

        public static ITableMetaData GetUserTableByRecId(string userRecId, ISessionContext sessionContext) => AuthorizationSaaS.Instance.GetUserTableByRecId(userRecId, sessionContext);

        public static string GetCurrentUserBusinessObjectID(ISessionContext context) => AuthorizationSaaS.Instance.GetCurrentUserBusinessObjectId(context);

        public static string GetCurrentUserEmailAddress(ISessionContext context) => AuthorizationSaaS.Instance.GetCurrentUserEmailAddress(context);

        public static string GetCurrentUserLocation(ISessionContext context) => AuthorizationSaaS.Instance.GetCurrentUserLocation(context);

        public static string GetCurrentUserLocationId(ISessionContext context) => AuthorizationSaaS.Instance.GetCurrentUserLocationId(context);

        public static string GetCurrentUserAdditionalValue(ISessionContext context, string fieldName) => AuthorizationSaaS.Instance.GetCurrentUserAdditionalValue(context, fieldName);

        public static string GetCurrentOrganizationalUnitID(ISessionContext context) => AuthorizationSaaS.Instance.GetCurrentUserOrganizationalUnitId(context);

        public static string GetUserBusinessObjectID(string userId, ISessionContext context) => AuthorizationSaaS.Instance.GetUserBusinessObjectId(userId, context);

        public static string GetUserBusinessObjectType(string userId, ISessionContext context) => AuthorizationSaaS.Instance.GetUserBusinessObjectType(userId, context);

        /// <summary>
        /// Asks only the session's effective policy; the overload below judges each role policy of
        /// a named user separately.
        /// </summary>
        public static bool CanRunAdminTool(ISessionContext context) => AuthorizationSaaS.Instance.GetEffectivePolicy(context).CanRunAdminTool();

        /// <summary>
        /// Builds an AccessPolicy from each role policy of the user and returns true on the first
        /// one that allows the admin tool. A user with no role policies gets false.
        /// </summary>
        public static bool CanRunAdminTool(string userId, IConnection conn)
        {
            foreach (AccessPolicyDefinition policy in AuthorizationSaaS.Instance.GetAllRolePoliciesForUser(userId, conn))
            {
                if (new AccessPolicy(policy).CanRunAdminTool())
                    return true;
            }
            return false;
        }

        public static Dictionary<string, SecurityRight> GetCurrentUserSystemRights(ISessionContext context) => AuthorizationSaaS.Instance.GetEffectivePolicy(context).GetCurrentUserSystemRights();

        /// <summary>
        /// Single-scope check; the module and scope enums and the required rights go to the
        /// effective policy unchanged.
        /// </summary>
        public static bool HasModuleRights(
          ISessionContext context,
          Authorization.SystemModule module,
          global::SaaS.FusionSettings.Scope scope,
          SecurityRight requiredRights)
        {
            return AuthorizationSaaS.Instance.GetEffectivePolicy(context).HasModuleRights(module, scope, requiredRights);
        }

        /// <summary>
        /// True when any one of the scopes grants the rights, so an empty collection yields false.
        /// Unlike the single-scope overload, it passes an explicit false as the fourth argument.
        /// </summary>
        public static bool HasModuleRights(
          ISessionContext context,
          Authorization.SystemModule module,
          ICollection<global::SaaS.FusionSettings.Scope> scopes,
          SecurityRight requiredRights)
        {
            // Fetched once outside the loop, so every scope is checked against the same policy
            // instance.
            AccessPolicy effectivePolicy = AuthorizationSaaS.Instance.GetEffectivePolicy(context);
            foreach (global::SaaS.FusionSettings.Scope scope in (IEnumerable<global::SaaS.FusionSettings.Scope>)scopes)
            {
                if (effectivePolicy.HasModuleRights(module, scope, requiredRights, false))
                    return true;
            }
            return false;
        }

        public static bool HasExportRights(ISessionContext context) => AuthorizationSaaS.Instance.GetEffectivePolicy(context).CanExportSearches();

        public static bool HasEmailSearchRights(ISessionContext context) => AuthorizationSaaS.Instance.GetEffectivePolicy(context).CanEmailSearches();

        /// <summary>
        /// Rights are asked for the concrete table: with a composite type and a composite-view
        /// tableRef, the member table's ref is used instead.
        /// </summary>
        public static SecurityRight GetObjectRights(
          ISessionContext context,
          string tableRef,
          SecurityRight rights,
          string compositeType = null)
        {
            // Returns whatever rights the policy reports for the resolved table; the caller
            // decides how to test them, as HasObjectRight does below.
            return AuthorizationSaaS.Instance.GetEffectivePolicy(context).GetObjectRights(Authorization.GetConcreteTypeTableRef(tableRef, compositeType, context), rights);
        }

        public static SecurityRight GetObjectRights(
          ISessionContext context,
          ITableMetaData tableMeta,
          SecurityRight rights,
          string compositeType = null)
        {
            return AuthorizationSaaS.Instance.GetEffectivePolicy(context).GetObjectRights(Authorization.GetConcreteTypeTableRef(tableMeta, compositeType, context), rights);
        }

        /// <summary>
        /// Requires every bit of right, not just one. For example, asking for Read|Update when only
        /// Read is granted gives (Read &amp; (Read|Update)) == Read, which is not Read|Update, so
        /// the result is false.
        /// </summary>
        public static bool HasObjectRight(
          ISessionContext context,
          string tableRef,
          SecurityRight right,
          string compositeType = null)
        {
            // The table ref is already concrete here, so the inner GetObjectRights call, which
            // gets no composite type, uses it unchanged.
            return (Authorization.GetObjectRights(context, Authorization.GetConcreteTypeTableRef(tableRef, compositeType, context), right) & right) == right;
        }

        public static bool HasObjectRight(
          ISessionContext context,
          ITableMetaData tableMeta,
          SecurityRight right,
          string compositeType = null)
        {
            // Resolves the metadata to a string ref first, so this goes through the string
            // overload of GetObjectRights.
            return (Authorization.GetObjectRights(context, Authorization.GetConcreteTypeTableRef(tableMeta, compositeType, context), right) & right) == right;
        }

        /// <summary>
        /// Maps a composite view plus a composite type to the member table's ref. Without a
        /// composite type, or when the table is not a composite view, the original ref comes back.
        /// Metadata is only loaded when a composite type is given.
        /// </summary>
        private static string GetConcreteTypeTableRef(
          string tableRef,
          string compositeType,
          ISessionContext sessionContext)
        {
            if (compositeType == null)
                return tableRef;
            ITableMetaData tableMeta = DataLayer.Meta.Readonly.Get<ITableMetaData>(tableRef, sessionContext);
            // A non-composite table ignores compositeType entirely, so passing one for an ordinary
            // table is harmless.
            return tableMeta.ObjectType != ObjectType.CompositeView ? tableRef : ((ITableMetaDataBrief)tableMeta.GetCompositeViewTableMetaByCompositeType(compositeType, sessionContext)).TableRef;
        }

        /// <summary>
        /// Same resolution as the string overload, but it starts from loaded metadata, so no
        /// metadata lookup is needed.
        /// </summary>
        private static string GetConcreteTypeTableRef(
          ITableMetaData tableMeta,
          string compositeType,
          ISessionContext sessionContext)
        {
            if (compositeType == null)
                return tableMeta.TableRef;
            return tableMeta.ObjectType != ObjectType.CompositeView ? tableMeta.TableRef : ((ITableMetaDataBrief)tableMeta.GetCompositeViewTableMetaByCompositeType(compositeType, sessionContext)).TableRef;
        }

        public static bool HasFieldRight(
          ISessionContext context,
          string tableRef,
          string fieldName,
          SecurityRight right)
        {
            return AuthorizationSaaS.Instance.GetEffectivePolicy(context).HasFieldRight(tableRef, fieldName, right);
        }

        /// <summary>
        /// Overload that also takes a table-level right; both rights are handed to the policy
        /// together.
        /// </summary>
        public static bool HasFieldRight(
          ISessionContext context,
          string tableRef,
          string fieldName,
          SecurityRight fieldRight,
          SecurityRight tableRight)
        {
            return AuthorizationSaaS.Instance.GetEffectivePolicy(context).HasFieldRight(tableRef, fieldName, fieldRight, tableRight);
        }

        /// <summary>
        /// Looks up the row condition for the table itself first. Only when none exists, and the
        /// table is a group member, and getBaseCondition is true, does it fall back to the
        /// condition of the group table. A null result means neither lookup found one.
        /// </summary>
        public static IRowConditionDefinition GetBusinessObjectRowCondition(
          ISessionContext context,
          TableMetaData table,
          bool getBaseCondition = true)
        {
            IRowConditionDefinition condition = (IRowConditionDefinition)AuthorizationSaaS.Instance.GetEffectivePolicy(context).GetBusinessObjectRowCondition(table.TableRef);
            if (condition == null && table.IsGroupMember() && getBaseCondition)
                condition = (IRowConditionDefinition)AuthorizationSaaS.Instance.GetEffectivePolicy(context).GetBusinessObjectRowCondition(table.GetGroupTableRef());
            return condition;
        }

        /// <summary>
        /// Same lookup for ITableMetaData, but the fallback test here is ObjectType == Group rather
        /// than IsGroupMember.
        /// </summary>
        public static IRowConditionDefinition GetBusinessObjectRowCondition(
          ISessionContext context,
          ITableMetaData table,
          bool getBaseCondition = true)
        {
            IRowConditionDefinition condition = (IRowConditionDefinition)AuthorizationSaaS.Instance.GetEffectivePolicy(context).GetBusinessObjectRowCondition(((ITableMetaDataBrief)table).TableRef);
            if (condition == null && table.ObjectType == ObjectType.Group && getBaseCondition)
                condition = (IRowConditionDefinition)AuthorizationSaaS.Instance.GetEffectivePolicy(context).GetBusinessObjectRowCondition(table.GetGroupTableRef());
            return condition;
        }

        public static bool CanPublishActionsTo(string role, ISessionContext context) => AuthorizationSaaS.Instance.GetEffectivePolicy(context).CanPublishActionsTo(role);

        /// <summary>
        /// Returns, per requested annotation kind, the current user's value for the field that
        /// carries that annotation. It returns def unchanged when the user table or business object
        /// id is missing, or when no requested annotation matches a field.
        /// </summary>
        public static Dictionary<FieldAnnotationKind, string> GetCurrentUserObjectAnnotatedFields(
          ISessionContext sessionContext,
          List<FieldAnnotationKind> annotations,
          Dictionary<FieldAnnotationKind, string> def,
          IConnection connection)
        {
            ITableMetaData tableMeta = Authorization.GetCurrentUserTable(sessionContext);
            string id = Authorization.GetCurrentUserBusinessObjectID(sessionContext);
            if (tableMeta == null || id == null)
                return def;
            // After the upgrade, the physical table is read directly by table name, and each field
            // is read under its plain field name.
            if (Authorization.MspUpgrade(sessionContext))
            {
                using (Query query = new Query((ObjectTableMap)null) { Connection = connection })
                {
                    query.AddTable(tableMeta.TableName);
                    bool flag = false;
                    // Maps field name to annotation kind; it is created on the first match, so it
                    // is never null once flag is true.
                    Dictionary<string, FieldAnnotationKind> dictionary = null;
                    foreach (FieldAnnotationKind annotation in annotations)
                    {
                        FieldAnnotationKind annotationKind = annotation;
                        IFieldMetaData annotatedField = tableMeta.FindAnnotatedField(annotationKind);
                        if (annotatedField != null)
                        {
                            if (dictionary == null)
                                dictionary = new Dictionary<string, FieldAnnotationKind>();
                            // A link field whose annotation has a non-null value cannot be read
                            // this way and aborts the whole call. If the annotation value is null,
                            // the field is skipped but still counts as a match.
                            if (annotatedField.Link != null)
                            {
                                object obj;
                                annotatedField.Annotations.TryGetValue(annotationKind.ToString(), out obj);
                                if (obj != null)
                                    throw new Exception("Cannot reference annotated link fields after application has been upgraded for MSP.");
                            }
                            else
                            {
                                query.AddField(annotatedField.FieldName);
                                // Adding the same field name twice would throw, so each field
                                // should be annotated for only one of the requested kinds here.
                                dictionary.Add(annotatedField.FieldName, annotationKind);
                            }
                            flag = true;
                        }
                    }
                    if (!flag)
                        return def;
                    // If the query finds no row, this empty dictionary is returned instead of def.
                    Dictionary<FieldAnnotationKind, string> dictionary1 = new Dictionary<FieldAnnotationKind, string>();
                    query.AddWhere((Expression<Func<Record, bool>>)(r => r.tf[tableMeta.PrimaryKeyFieldRef] == (DataValue)id));
                    query.Connection = connection;
                    foreach (DataLayer.Record record in query)
                    {
                        foreach (KeyValuePair<string, FieldAnnotationKind> keyValuePair in dictionary)
                        {
                            // A null database value is stored as a null string rather than
                            // skipped.
                            string str = record.tf[keyValuePair.Key].GetValue() != null ? record.tf[keyValuePair.Key].GetValue().ToString() : null;
                            dictionary1.Add(keyValuePair.Value, str);
                        }
                    }
                    return dictionary1;
                }
            }
            // Annotation keys on fields are strings, so the requested kinds are compared by their
            // enum names.
            HashSet<string> annotationSet = new HashSet<string>(annotations.Select<FieldAnnotationKind, string>((Func<FieldAnnotationKind, string>)(a => a.ToString())));
            Dictionary<FieldAnnotationKind, string> annotationFields = new Dictionary<FieldAnnotationKind, string>();
            // Only fields that have annotations are scanned. The first field found for a kind
            // wins, because later fields with the same kind are ignored by the ContainsKey check.
            foreach (IFieldMetaData fieldMetaData in tableMeta.Fields.Values.Where<IFieldMetaData>((Func<IFieldMetaData, bool>)(f => f.Annotations != null)))
            {
                foreach (string s in fieldMetaData.Annotations.Keys.Where<string>((Func<string, bool>)(a => annotationSet.Contains(a))))
                {
                    FieldAnnotationKind result;
                    // Keys that match a requested name but fail to parse as FieldAnnotationKind
                    // are dropped.
                    if (Enum.TryParse<FieldAnnotationKind>(s, out result) && !annotationFields.ContainsKey(result))
                        annotationFields.Add(result, fieldMetaData.FieldName);
                }
            }
            if (!annotationFields.Any<KeyValuePair<FieldAnnotationKind, string>>())
                return def;
            ObjectQuery query1 = new ObjectQuery(sessionContext, false, PasswordFieldBehavior.UI);
            ObjectTable table = query1.AddTable(tableMeta.TableRef);
            // Takes a snapshot of the keys, because the loop below overwrites dictionary values,
            // and enumerating the live Keys while assigning would throw.
            List<FieldAnnotationKind> list = ((IEnumerable<FieldAnnotationKind>)annotationFields.Keys).ToList<FieldAnnotationKind>();
            foreach (FieldAnnotationKind key in list)
            {
                FieldAnnotationKind fieldKey = key;
                string fieldName = annotationFields[fieldKey];
                IFieldMetaData fieldMetaData = tableMeta.Fields[fieldName];
                object obj;
                bool result;
                // A link field is followed only when its annotation value is non-null and is not a
                // boolean literal. For example, a value of "true" keeps the plain link field,
                // while any other text T builds the path "[link:" + field + "]" + T.
                if (fieldMetaData.Link != null && fieldMetaData.Annotations.TryGetValue(fieldKey.ToString(), out obj) && obj != null && !bool.TryParse(obj.ToString(), out result))
                {
                    string fieldName1 = "[link:" + fieldName + "]" + (obj != null ? obj.ToString() : (string)null);
                    ObjectField objectField = query1.AddField(table.TableKey, fieldName1);
                    // The entry now holds the query's own name for the linked field, which is what
                    // the read loop below looks up.
                    annotationFields[fieldKey] = objectField.GetQueryName();
                }
                else
                    query1.AddField(table.TableKey, fieldName);
            }
            // Restricts the query to the current user's record by primary key.
            query1.AddWhere((Expression<Func<Record, bool>>)(r => r.of[table, table.Table.PrimaryKeyFieldRef] == (DataValue)id));
            query1.Connection = connection;
            foreach (DataLayer.Record record in query1)
            {
                foreach (FieldAnnotationKind fieldAnnotationKind in list)
                {
                    FieldAnnotationKind fieldKey = fieldAnnotationKind;
                    string str = annotationFields[fieldKey];
                    // A query name with a dot after its first character is split into two parts
                    // and read through the two-part indexer; plain names are read from the user
                    // table.
                    if (str.IndexOf(".") > 0)
                    {
                        string[] strArray = str.Split('.');
                        annotationFields[fieldKey] = record.of[strArray[0], strArray[1]].GetString();
                    }
                    else
                        annotationFields[fieldKey] = record.of[table, str].GetString();
                }
                // Only the first record is used; each entry's name is replaced with the value read
                // as a string.
                break;
            }
            return annotationFields;
        }

        /// <summary>
        /// Resolves the user table from the record id, finds the field carrying the annotation, and
        /// reads it. The default is returned when there is no table, no id, or no annotated field.
        /// </summary>
        public static object GetUserObjectAnnotatedField(
          string userRecId,
          FieldAnnotationKind fieldAnnotation,
          ISessionContext sessionContext,
          object defaultValue = null)
        {
            ITableMetaData userTableByRecId = Authorization.GetUserTableByRecId(userRecId, sessionContext);
            if (userTableByRecId == null || string.IsNullOrEmpty(userRecId))
                return defaultValue;
            IFieldMetaData annotatedField = userTableByRecId.FindAnnotatedField(fieldAnnotation);
            return annotatedField != null ? Authorization.GetUserObjectField(userRecId, annotatedField.FieldName, sessionContext, defaultValue) : defaultValue;
        }

        public static object GetCurrentUserObjectAnnotatedField(
          ISessionContext sessionContext,
          FieldAnnotationKind fieldAnnotation,
          object defaultValue = null)
        {
            ITableMetaData currentUserTable = Authorization.GetCurrentUserTable(sessionContext);
            if (currentUserTable == null)
                return defaultValue;
            IFieldMetaData annotatedField = currentUserTable.FindAnnotatedField(fieldAnnotation);
            return annotatedField != null ? Authorization.GetCurrentUserObjectField(sessionContext, annotatedField.FieldName, defaultValue) : defaultValue;
        }

        /// <summary>
        /// Tries the first annotation, then the second, but the second only when the first found no
        /// field and the two kinds differ.
        /// </summary>
        public static object GetCurrentUserObjectAnnotatedField(
          ISessionContext sessionContext,
          FieldAnnotationKind fieldAnnotation,
          FieldAnnotationKind fieldAnnotation2,
          object defaultValue = null)
        {
            ITableMetaData currentUserTable = Authorization.GetCurrentUserTable(sessionContext);
            if (currentUserTable == null)
                return defaultValue;
            IFieldMetaData fieldMetaData = currentUserTable.FindAnnotatedField(fieldAnnotation);
            if (fieldMetaData == null && fieldAnnotation != fieldAnnotation2)
                fieldMetaData = currentUserTable.FindAnnotatedField(fieldAnnotation2);
            return fieldMetaData != null ? Authorization.GetCurrentUserObjectField(sessionContext, fieldMetaData.FieldName, defaultValue) : defaultValue;
        }

        /// <summary>
        /// Checks that the field exists on the user table before delegating to the metadata
        /// overload, which repeats the same checks.
        /// </summary>
        public static object GetUserObjectField(
          string userRecId,
          string fieldName,
          ISessionContext sessionContext,
          object defaultValue = null)
        {
            ITableMetaData userTableByRecId = Authorization.GetUserTableByRecId(userRecId, sessionContext);
            return userTableByRecId == null || !userTableByRecId.Fields.ContainsKey(fieldName) ? defaultValue : Authorization.GetUserObjectField(userTableByRecId, userRecId, fieldName, sessionContext, defaultValue);
        }

        /// <summary>
        /// The current user's record is addressed by the business object id, which
        /// GetUserObjectField treats as the record id.
        /// </summary>
        public static object GetCurrentUserObjectField(
          ISessionContext sessionContext,
          string fieldName,
          object defaultValue = null)
        {
            ITableMetaData currentUserTable = Authorization.GetCurrentUserTable(sessionContext);
            if (currentUserTable == null || !currentUserTable.Fields.ContainsKey(fieldName))
                return defaultValue;
            string userId = Authorization.GetCurrentUserBusinessObjectID(sessionContext);
            return Authorization.GetUserObjectField(currentUserTable, userId, fieldName, sessionContext, defaultValue);
        }

        /// <summary>
        /// Reads every readable scalar field of the current user's record into a name-to-value
        /// dictionary. It throws ApplicationException when no user table or id is found; that throw
        /// is outside the try and reaches the caller.
        /// </summary>
        public static Dictionary<string, object> GetAllFieldsOfCurrentUserObject(ISessionContext sessionContext)
        {
            ITableMetaData currentUserTable = Authorization.GetCurrentUserTable(sessionContext);
            string userRecId = Authorization.GetCurrentUserBusinessObjectID(sessionContext);
            Dictionary<string, object> fields = new Dictionary<string, object>();
            if (currentUserTable == null || string.IsNullOrEmpty(userRecId))
                throw new ApplicationException("Unable to find current user");
            // Failures while building or running the query are logged and swallowed, so the caller
            // may receive an empty or partly filled dictionary.
            try
            {
                using (Connection connection = new Connection(sessionContext))
                {
                    ObjectQuery q = new ObjectQuery(sessionContext, false, PasswordFieldBehavior.UI)
                    {
                        Connection = connection
                    };
                    ObjectTable t = q.AddTable(currentUserTable.TableRef);
                    HashSet<string> usedFieldNames = new HashSet<string>();
                    // Component fields are excluded before the data-type filter.
                    foreach (KeyValuePair<string, IFieldMetaData> pair in currentUserTable.Fields.Where<KeyValuePair<string, IFieldMetaData>>((Func<KeyValuePair<string, IFieldMetaData>, bool>)(f => !f.Value.IsComponentField())))
                    {
                        // Only the listed scalar and text types are queried; any other data type
                        // falls to default and is skipped.
                        switch (pair.Value.DataType)
                        {
                            case DBDataType.Byte:
                            case DBDataType.Int16:
                            case DBDataType.Int32:
                            case DBDataType.Int64:
                            case DBDataType.Single:
                            case DBDataType.Double:
                            case DBDataType.Currency:
                            case DBDataType.String:
                            case DBDataType.Memo:
                            case DBDataType.Date:
                            case DBDataType.Time:
                            case DBDataType.DateTime:
                            case DBDataType.TimeSpan:
                            case DBDataType.Boolean:
                            case DBDataType.HTMLText:
                                try
                                {
                                    // The field is added only if the session may view it. A null
                                    // result means it was not added, and the name is not recorded
                                    // for reading.
                                    object objectField = q.AddFieldIfHasViewAccess(t.TableKey, pair.Key, null, true);
                                    if (objectField != null)
                                    {
                                        usedFieldNames.Add(pair.Key);
                                        continue;
                                    }
                                    continue;
                                }
                                catch (ObjectQueryAccessDeniedException)
                                {
                                    continue;
                                }
                                catch (Exception ex)
                                {
                                    Authorization._logger.LogError("DAT-LYR-001700", ServiceManager.Logging.SubSystemID.DST, ServiceManager.Logging.LoggingContext.FromHttpContext(sessionContext.GetHttpContext()), ex, (string)null, (string)null);
                                    continue;
                                }
                            default:
                                continue;
                        }
                    }
                    // Limits the query to the current user's row by primary key.
                    q.AddWhere((Expression<Func<Record, bool>>)(r => r.of[t.TableKey, t.Table.PrimaryKeyFieldRef] == (DataValue)userRecId));
                    foreach (DataLayer.Record record in q)
                    {
                        foreach (string index in usedFieldNames)
                            fields.Add(index, record.original_of[t.TableKey, index].GetValue());
                    }
                }
            }
            catch (Exception ex)
            {
                Authorization._logger.LogError("DAT-LYR-001701", ServiceManager.Logging.SubSystemID.DST, ServiceManager.Logging.LoggingContext.FromHttpContext(sessionContext.GetHttpContext()), ex, (string)null, (string)null);
            }
            return fields;
        }

        /// <summary>
        /// Reads one field of a user record, returning the default when the table, id or field is
        /// missing or the stored value is null.
        /// </summary>
        public static object GetUserObjectField(
          ITableMetaData userTableMeta,
          string userRecId,
          string fieldName,
          ISessionContext sessionContext,
          object defaultValue = null)
        {
            if (userTableMeta == null || string.IsNullOrEmpty(userRecId) || !userTableMeta.Fields.ContainsKey(fieldName))
                return defaultValue;
            using (Connection connection = new Connection(sessionContext))
            {
                // Before opening a query, picks the physical-table Query after the upgrade, and
                // the ObjectQuery path otherwise.
                if (Authorization.MspUpgrade(sessionContext))
                {
                    using (Query query = new Query((ObjectTableMap)null) { Connection = connection })
                    {
                        query.AddTable(userTableMeta.TableName);
                        query.AddField(fieldName);
                        query.AddWhere((Expression<Func<Record, bool>>)(r => r.tf[userTableMeta.PrimaryKeyFieldRef] == (DataValue)userRecId));
                        // SingleOrDefault throws if the key matches more than one row; no row or a
                        // null value falls back to defaultValue.
                        return query.Select<Record, object>((Func<Record, object>)(r => r.tf[fieldName].GetValue())).SingleOrDefault<object>() ?? defaultValue;
                    }
                }
                else
                {
                    // A caller with Read on the user table gets
                    // RowConditionQuery.UncheckedObjectQuery; any other caller gets a standard
                    // ObjectQuery with UI password behavior.
                    ObjectQuery q = Authorization.HasObjectRight(sessionContext, ((ITableMetaDataBrief)userTableMeta).TableRef, SecurityRight.Read) ? new RowConditionQuery.UncheckedObjectQuery(sessionContext) : new ObjectQuery(sessionContext, false, PasswordFieldBehavior.UI);
                    q.Connection = connection;
                    ObjectTable t = q.AddTable(((ITableMetaDataBrief)userTableMeta).TableRef);
                    q.AddField(t.TableKey, fieldName);
                    q.AddWhere((Expression<Func<Record, bool>>)(r => r.of[t.TableKey, t.Table.PrimaryKeyFieldRef] == (DataValue)userRecId));
                    // Reads the original_of value and, as in the other branch, uses the default
                    // for no row or null.
                    return q.Select<Record, object>((Func<Record, object>)(r => r.original_of[t.TableKey, fieldName].GetValue())).SingleOrDefault<object>() ?? defaultValue;
                }
            }
        }

        /// <summary>
        /// Single-annotation form; passing ann as both arguments makes the fallback lookup a repeat
        /// of the first.
        /// </summary>
        public static object GetUserObjectAnnotatedValue(
          ISessionContext context,
          TableAnnotationKind ann,
          string userId = null,
          object defaultValue = null)
        {
            return Authorization.GetUserObjectAnnotatedValue(context, ann, ann, userId, defaultValue);
        }

        /// <summary>
        /// Reads a user-record field whose name is stored as a table annotation value. The user
        /// defaults to the session login, and the default is returned when the table, id or field
        /// name cannot be found.
        /// </summary>
        public static object GetUserObjectAnnotatedValue(
          ISessionContext context,
          TableAnnotationKind ann,
          TableAnnotationKind ann2,
          string userId = null,
          object defaultValue = null)
        {
            if (userId == null)
                userId = context.LoginID();
            string id = Authorization.GetUserBusinessObjectID(userId, context);
            ITableMetaData userObjectTable = Authorization.GetUserTable(userId, context);
            if (userObjectTable == null || id == null)
                return defaultValue;
            object val = (object)null;
            string fieldName;
            // The || short-circuits: if ann exists with an empty or non-string value, ann2 is
            // never tried, and control goes to the else branch.
            if (userObjectTable.Annotations != null && (userObjectTable.Annotations.TryGetValue(ann.ToString(), out val) || userObjectTable.Annotations.TryGetValue(ann2.ToString(), out val)) && !string.IsNullOrEmpty(val as string))
            {
                fieldName = val as string;
            }
            else
            {
                IFieldMetaData fieldMetaData;
                // The only fallback without an annotation is the organizational-unit case, which
                // uses the OrgUnitLink_RecID field if the table has one.
                if (ann != TableAnnotationKind.CurrentUserOrganizationalUnit || !userObjectTable.Fields.TryGetValue("OrgUnitLink_RecID", out fieldMetaData))
                    return defaultValue;
                fieldName = fieldMetaData.FieldName;
            }
            using (Connection connection = new Connection(context))
            {
                if (Authorization.MspUpgrade(context))
                {
                    using (Query query = new Query((ObjectTableMap)null) { Connection = connection })
                    {
                        query.AddTable(userObjectTable.TableName);
                        query.AddField(fieldName);
                        query.AddWhere((Expression<Func<Record, bool>>)(r => r.tf[userObjectTable.PrimaryKeyFieldRef] == (DataValue)id));
                        bool flag = false;
                        object obj = (object)null;
                        // The loop tracks whether a row was already seen, so a second row for the
                        // same id throws, naming the id and table designer name.
                        foreach (DataLayer.Record record in query)
                        {
                            if (flag)
                                throw new Exception(DataLayer.S._S("GetUserObjectAnnotatedValue: more than one object found for id {0} in table {1}", (object)id, (object)((ITableMetaDataBrief)userObjectTable).DesignerName));
                            flag = true;
                            obj = record.tf[fieldName].GetValue();
                        }
                        // No row, or a null value, yields defaultValue.
                        return obj ?? defaultValue;
                    }
                }
                else
                {
                    ObjectQuery q = new ObjectQuery(context, false, PasswordFieldBehavior.UI)
                    {
                        Connection = connection
                    };
                    ObjectTable table = q.AddTable(((ITableMetaDataBrief)userObjectTable).TableRef);
                    ObjectField field = q.AddField(table.TableKey, fieldName);
                    // Filters on the first table of the query, which is the user table added just
                    // above.
                    q.AddWhere((Expression<Func<Record, bool>>)(r => r.of[q.FirstTable, q.FirstTable.Table.PrimaryKeyFieldRef] == (DataValue)id));
                    bool flag = false;
                    object obj = (object)null;
                    foreach (DataLayer.Record record in q)
                    {
                        if (flag)
                            throw new Exception(DataLayer.S._S("GetUserObjectAnnotatedValue: more than one object found for id {0} in table {1}", (object)id, (object)table.Table.DesignerName));
                        flag = true;
                        obj = record.of[(QueryField)field].GetValue();
                    }
                    return obj ?? defaultValue;
                }
            }
        }

        /// <summary>
        /// Returns whether the application has been upgraded for MSP, using the cached MspUpgrade
        /// object for the application ID when present. On a cache miss, the settings row is read
        /// through GetUpgrade.
        /// </summary>
        public static bool MspUpgrade(ISessionContext context)
        {
            string key = new HeatCacheKey(HeatCacheItemType.FusionSettings, context.ApplicationID()).ToString();
            MspUpgrade cachedValue = HeatCacheController.Cache.GetValue<MspUpgrade>(key);
            if (cachedValue == null)
                cachedValue = GetUpgrade(context);
            return cachedValue.Upgraded;
        }

        /// <summary>
        /// Reads the Definition of the first Bradalin_def_settings row whose Type is MspUpgrade and
        /// deserializes it as JSON. Without such a row, it reports Upgraded = false.
        /// </summary>
        private static MspUpgrade GetUpgrade(ISessionContext context)
        {
            using (Connection connection = new Connection(context))
            {
                using (Query query = new Query((ObjectTableMap)null) { Connection = connection })
                {
                    query.AddTable("Bradalin_def_settings");
                    query.AddField("Definition");
                    query.AddWhere((Expression<Func<Record, bool>>)(r => r.tf["Type"] == (DataValue)"MspUpgrade"));
                    foreach (DataLayer.Record fusionSettings in query)
                        return JsonConvert.DeserializeObject<MspUpgrade>(fusionSettings.tf["Definition"].FetchString());
                    return new MspUpgrade() { Upgraded = false };
                }
            }
        }

        /// <summary>
        /// Converts the policy's list to an array; a null list becomes an empty array, so callers
        /// never receive null.
        /// </summary>
        public static string[] GetGrantAllowRoles(ISessionContext sessionContext)
        {
            List<string> grantAllowRoles = AuthorizationSaaS.Instance.GetEffectivePolicy(sessionContext).GetGrantAllowRoles();
            return grantAllowRoles != null ? grantAllowRoles.ToArray() : new string[0];
        }

        /// <summary>
        /// Module identifiers passed to HasModuleRights and on to the effective policy.
        /// </summary>
        public enum SystemModule
        {
            System,
            Dashboards,
            AutoTasks,
            SearchGroups,
            Internal,
            Action,
            QuickAction,
            Searches,
            Dashboard,
            DashboardPart,
        }
    }
}
