/*
 * Checks metadata consistency around relationships and login-ID values.
 * GetAllChildObjectsRelationships gathers a table's relationship keys, adds those of its group
 * table or composite contract tables, and expands keys with an empty middle part into one key per
 * matching table reference. It returns the keys as a sorted list. The field checks compare a
 * field's length and data type with the field its values come from: either the stored field of a
 * validation list, or the current user table's LoginID field when a rule expression yields the
 * current user name or login ID. For autofill on login-linked fields, that source is also an
 * expression that yields a LoginID field. Every mismatch message passes through
 * AddRelatedFieldLengthMessage or AddRelatedFieldTypeMessage, which skip adding when the shared
 * messageLog already holds that kind of message for the same table and field.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1;
using static MetaDataDefinition.Revisions.R1.ExpressionMetaData;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using DataLayer.CompositeObjects;
using DataLayer.Expressions;
using DataLayer.Extensions;

namespace DataLayer
{
    /// <summary>
    /// Validation class for business objects: checks the relationships for displaying of child tables
    /// in the Web UI. If table has relationships which are descendants of the table it will not be displayed/readable 
    /// </summary>
    public partial class DlBusinessObjectCheckValidation : IValidator
    {
        /// <summary>
        /// Returns the table's own reference followed by a dot, the keys of collected relationships
        /// whose related table is found in metadata, and every Rel2 key of the table and its
        /// parents, sorted with the default string comparer. It throws when a group table or
        /// composite contract table cannot be found, or when a contract reference appears twice.
        /// </summary>
        public static List<string> GetAllChildObjectsRelationships(ITableMetaData tableMetaData, ISessionContext session)
        {
            var result = new List<string>();

            // One connection serves every expansion query below and is disposed when the method
            // finishes.
            using (IConnection conn = new Connection(session))
            {
                // Holds the group table or the composite contract tables whose relationships and
                // Rel2 entries are merged in; it stays empty for other object types, which skips
                // both parent passes.
                Dictionary<string, ITableMetaData> parentMetadata = new Dictionary<string, ITableMetaData>();
                if (tableMetaData.ObjectType == ObjectType.Group)
                {
                    var groupTableRef = tableMetaData.GetGroupTableRef();
                    var tableMeta = Meta.Readonly.Get<ITableMetaData>(groupTableRef, session);
                    if (tableMeta == null)
                    {
                        throw new Exception(string.Format(CultureInfo.InvariantCulture, "Table {0} - group object {1} not found", tableMetaData.TableRef, groupTableRef));

                    }

                    parentMetadata.Add(groupTableRef, tableMeta);
                }
                else if (tableMetaData.ObjectType == ObjectType.Contract)
                {
                    foreach (var contractRef in CompositeContractController.GetCompositeContracts(tableMetaData))
                    {
                        var tableMeta = Meta.Readonly.Get<ITableMetaData>(contractRef, session);
                        if (tableMeta == null)
                        {
                            throw new Exception(string.Format(CultureInfo.InvariantCulture, "Table {0} - contract object {1} not found", tableMetaData.TableRef, contractRef));

                        }

                        // Without this check the Add below would throw a generic duplicate-key
                        // error that does not name the table or contract.
                        if (parentMetadata.ContainsKey(contractRef))
                        {
                            throw new Exception(string.Format(CultureInfo.InvariantCulture, "Table {0} - contract object {1} has duplicate reference", tableMetaData.TableRef, contractRef));

                        }

                        parentMetadata.Add(contractRef, tableMeta);
                    }
                }

                // Splits a key into a prefix ending in '#', an optional middle part and the part
                // after the dot. For example, "Abc#Child.Owner" gives "Abc#", "Child" and "Owner",
                // while "Abc#.Owner" gives "Abc#", an empty middle and "Owner". The pattern is not
                // anchored, so Match takes the first occurrence anywhere in the key.
                var rel1NameExpression = new Regex(@"(\w+#)(\w*)\.(\w*)");

                var rels = new Dictionary<string, IRelationshipMetaData>();
                // Relationship keys that do not match the pattern are left out of rels and so
                // never reach the result.
                foreach (var rel in tableMetaData.Relationships)
                {
                    var m = rel1NameExpression.Match(rel.Key);
                    if (m.Success)
                    {
                        rels.Add(rel.Key, rel.Value);
                        // An empty middle part marks a key that names only a prefix; it is
                        // expanded into one key for each table definition whose TableRef matches
                        // the prefix followed by "_%".
                        if (string.IsNullOrEmpty(m.Groups[2].Value))
                        {
                            var relName = m.Groups[3].Value;

                            using (var q = new Query(null))
                            {
                                q.AddTables("Frs_def_tables");
                                // For the prefix "Abc#" the filter value is "Abc#_%".
                                q.AddWhere(r => SQLFunctions.Like(r.tf["TableRef"],
                                    m.Groups[1].Value + "_%"));
                                q.AddFields("TableRef");
                                // The query reuses the method's connection rather than opening its
                                // own.
                                q.Connection = conn;
                                foreach (var r in q)
                                {
                                    // Builds a concrete key from the found table, for example
                                    // "Abc#Child" and "Owner" give "Abc#Child.Owner"; it shares
                                    // the relationship metadata of the prefix key.
                                    string rKey = r.tf["TableRef"].FetchString() + "." +
                                                  relName;
                                    // An expanded key is dropped when it is already collected,
                                    // declared directly on the table, or declared on any parent,
                                    // so explicit declarations take precedence over expansion.
                                    if (!rels.ContainsKey(rKey) &&
                                        !tableMetaData.Relationships.ContainsKey(rKey) &&
                                        !parentMetadata.Any(w => w.Value.Relationships.ContainsKey(rKey)))
                                    {
                                        rels.Add(rKey, rel.Value);
                                    }
                                }
                            }
                        }
                    }
                }

                if (parentMetadata.Count > 0)
                {
                    // Adds parent relationships not already collected, so the table's own entries
                    // win over a parent's. The expansion here only tests rels and this parent's
                    // own relationships, not other parents or the table itself.
                    parentMetadata.ForEach(parent =>
                    {
                        ITableMetaData pMetaData = parent.Value;
                        foreach (var rel in pMetaData.Relationships)
                        {
                            var m = rel1NameExpression.Match(rel.Key);
                            if (m.Success && !rels.ContainsKey(rel.Key))
                            {
                                rels.Add(rel.Key, rel.Value);
                                if (string.IsNullOrEmpty(m.Groups[2].Value))
                                {
                                    var relName = m.Groups[3].Value;

                                    using (var q = new Query(null))
                                    {
                                        q.AddTables("Frs_def_tables");
                                        q.AddWhere(r => SQLFunctions.Like(r.tf["TableRef"],
                                            m.Groups[1].Value + "_%"));
                                        q.AddFields("TableRef");
                                        q.Connection = conn;
                                        foreach (var r in q)
                                        {
                                            string rKey = r.tf["TableRef"].FetchString() + "." +
                                                          relName;
                                            if (!rels.ContainsKey(rKey) &&
                                                !pMetaData.Relationships.ContainsKey(rKey))
                                            {
                                                rels.Add(rKey, rel.Value);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    });
                }
                
                
                // This entry, for example "Abc#Child.", is always present whatever relationships
                // exist.
                result.Add(tableMetaData.TableRef + ".");
                foreach (var rel in rels)
                {
                    var m = rel1NameExpression.Match(rel.Key);
                    // Rebuilds the related table reference from the first two groups.
                    // "Abc#Child.Owner" gives "Abc#Child", and a prefix key such as "Abc#.Owner"
                    // gives just "Abc#". A key is kept only when that reference is found in
                    // metadata.
                    string s = m.Groups[1].Value + m.Groups[2].Value;
                    var relatedTableMetaData = Meta.Readonly.Get<ITableMetaData>(s, session);
                    if (relatedTableMetaData != null)
                    {
                        result.Add(rel.Key);
                    }
                }

                // Rel2 entries are taken as they are, without the pattern match or metadata lookup
                // used for relationships.
                var rels2 = new Dictionary<string, IRel2MetaData>();
                foreach (var rel in tableMetaData.Rel2)
                {
                    rels2.Add(rel.Key, rel.Value);
                }

                if (parentMetadata.Count > 0)
                {
                    parentMetadata.ForEach(parent =>
                    {
                        foreach (var rel in parent.Value.Rel2)
                        {
                            // A parent's Rel2 key is added only when the table or an earlier
                            // parent has not supplied it.
                            if (rels2.ContainsKey(rel.Key) == false)
                            {
                                rels2.Add(rel.Key, rel.Value);
                            }
                        }
                    });
                }

                foreach (var rel2 in rels2)
                {
                    result.Add(rel2.Key);
                }
            }

            return result.OrderBy(t => t).ToList();
        }

        /// <summary>
        /// Looks the table up by reference and passes the result to the overload below.
        /// </summary>
        public static void CheckValidatedFieldLengthAndType(ISessionContext context, string tableRef, bool loginRelatedOnly, List<MessageLog> messageLog)
        {
            var table = Meta.Readonly.Get<ITableMetaData>(tableRef, context);
            CheckValidatedFieldLengthAndType(context, table, loginRelatedOnly, messageLog);
        }

        /// <summary>
        /// For each validated field, compares the field with the stored field of its validation
        /// list in the list's table. It reports a length message when this field is shorter and a
        /// type message when the data types differ. For example, length 50 against 100 is reported,
        /// while 100 against 50 is not.
        /// </summary>
        public static void CheckValidatedFieldLengthAndType(ISessionContext context, ITableMetaData table, bool loginRelatedOnly, List<MessageLog> messageLog)
        {
            if (table.ValidatedFields != null)
            {
                // The current user table reference is read once and reused for every validated
                // field.
                var identityStore = new IdentityStore(context);
                string currentUserTableRef = identityStore.CurrentUserTableRef;
                foreach (var vf in table.ValidatedFields)
                {
                    var validator = Meta.Readonly.Get<IValidationListDefinition>(vf.Value.ValidatorRef, context);
                    // With loginRelatedOnly, only validators whose table is the current user table
                    // and whose stored field is LoginID (compared without regard to case) are
                    // checked.
                    if (loginRelatedOnly &&
                        (validator.TableRef != currentUserTableRef || !validator.StoreValue.FieldRef.Equals("LoginID", StringComparison.InvariantCultureIgnoreCase)))
                    {
                        // skip
                        continue;
                    }

                    // Neither lookup is checked for null here; the list's table and its stored
                    // field must exist in metadata.
                    var validatorLink = Meta.Readonly.Get<ITableMetaData>(validator.TableRef, context).Fields[validator.StoreValue.FieldRef];
                    var vfFieldName = vf.Key;
                    var vfField = table.Fields[vfFieldName];
                    if (vfField.Length < validatorLink.Length)
                    {
                        AddRelatedFieldLengthMessage(vfFieldName, vfField.Length, table.TableRef, validator.StoreValue.FieldRef, validatorLink.Length, validator.TableRef, messageLog);
                    }
                    if (vfField.DataType != validatorLink.DataType)
                    {
                        AddRelatedFieldTypeMessage(vfFieldName, vfField.DataType, table.TableRef, validator.StoreValue.FieldRef, validatorLink.DataType, validator.TableRef, messageLog);
                    }
                }
            }
        }

        /// <summary>
        /// Looks the table up by reference and passes the result to the overload below.
        /// </summary>
        public static void CheckLoginIdRelatedFieldsInBusinessRules(ISessionContext context, string tableRef, IFieldMetaData loginIdFieldMeta, List<MessageLog> messageLog)
        {
            var table = Meta.Readonly.Get<ITableMetaData>(tableRef, context);
            CheckLoginIdRelatedFieldsInBusinessRules(context, table, loginIdFieldMeta, messageLog);
        }

        /// <summary>
        /// Checks enabled default-value rules, before-save rules and autofill rules, in that order,
        /// for expressions that yield the current user name or login ID. Each time one does, the
        /// target field's length and type are compared with loginIdFieldMeta. When the table has no
        /// rule metadata, nothing is checked.
        /// </summary>
        public static void CheckLoginIdRelatedFieldsInBusinessRules(ISessionContext context, ITableMetaData table, IFieldMetaData loginIdFieldMeta, List<MessageLog> messageLog)
        {
            var rules = Meta.Readonly.Get<IRuleMetaData>(table.TableRef, context);
            string currentUserTableRef = new IdentityStore(context).CurrentUserTableRef;
            if (rules == null)
            {
                return;
            }

            if (rules.DefaultValues != null)
            {
                foreach (var fieldRule in rules.DefaultValues)
                {
                    // Disabled rules are skipped and produce no messages.
                    if (!fieldRule.Disable)
                    {
                        CheckCurrentLoginIdInExpression(fieldRule.Expression, fieldRule.FieldName, table, loginIdFieldMeta, messageLog, currentUserTableRef);
                    }
                }
            }

            if (rules.BeforeSaveValues != null)
            {
                foreach (var fieldRule in rules.BeforeSaveValues)
                {
                    if (!fieldRule.Disable)
                    {
                        CheckCurrentLoginIdInExpression(fieldRule.Expression, fieldRule.FieldName, table, loginIdFieldMeta, messageLog, currentUserTableRef);
                    }
                }
            }

            if (rules.AutoFill != null)
            {
                // AutoFill is keyed by a field name, and each entry holds rules keyed by the name
                // of the field they fill. The login link is decided from the outer field, while
                // the checks apply to each inner key's field.
                foreach (var autoFillField in rules.AutoFill)
                {
                    bool isLinkToCurrentLoginIdTable = false;
                    var fieldName = autoFillField.Key;
                    var fieldMeta = table.Fields[fieldName];
                    // Check if autofill expression has CURRENT_USER_NAME or CURRENT_LOGIN_ID and compare length/type to this field
                    // Or if autofill field is a link to the current login id table - then its value's length/type must be not less than login id field meta
                    if (fieldMeta.Link != null && fieldMeta.Link.LinkTableRef != null && fieldMeta.Link.LinkTableRef == currentUserTableRef)
                    {
                        isLinkToCurrentLoginIdTable = true;
                    }

                    IValidatedFieldMetaData vfMeta;
                    // A validated field whose list stores the current user table's LoginID also
                    // counts as a link to the login table.
                    if (table.ValidatedFields != null && table.ValidatedFields.TryGetValue(fieldName, out vfMeta))
                    {
                        var validator = Meta.Readonly.Get<IValidationListDefinition>(vfMeta.ValidatorRef, context);
                        if (validator.TableRef == currentUserTableRef && validator.StoreValue.FieldRef.Equals("LoginID", StringComparison.InvariantCultureIgnoreCase))
                        {
                            isLinkToCurrentLoginIdTable = true;
                        }
                    }

                    foreach (var autoFill in autoFillField.Value)
                    {
                        var autoFillRule = autoFill.Value;
                        // A rule is checked unless Disable is true.
                        if (autoFillRule.Disable != true)
                        {
                            var expression = autoFillRule.AutoFillExpression;
                            // This first pass matches CurrentUserName or CurrentLoginId function
                            // nodes.
                            CheckCurrentLoginIdInExpression(expression, autoFill.Key, table, loginIdFieldMeta, messageLog, currentUserTableRef);
                            if (isLinkToCurrentLoginIdTable)
                            {
                                // This second pass, run only for login-linked fields, matches
                                // field nodes that reference LoginID. Any resulting duplicate
                                // length or type message for the same field is suppressed by
                                // AlreadyHasMessageOfType.
                                CheckCurrentLoginIdInExpression(expression, autoFill.Key, table, loginIdFieldMeta, messageLog,
                                    expressionNode =>
                                    {
                                        if (expressionNode.Kind == NodeKind.Field)
                                        {
                                            var fieldNode = (FieldNode)expressionNode;
                                            // FieldIndex selects the field reference inside
                                            // expression.FieldRefs. The "(other)" marker is
                                            // removed before comparing, so "LoginID(other)" also
                                            // matches.
                                            var expressionFieldName = expression.FieldRefs[fieldNode.FieldIndex].Replace("(other)", string.Empty);
                                            if (expressionFieldName.Equals("LoginID", StringComparison.InvariantCultureIgnoreCase))
                                            {
                                                return true;
                                            }
                                        }

                                        return false;
                                    }, currentUserTableRef);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Uses a filter that matches function nodes named CurrentUserName or CurrentLoginId,
        /// compared without regard to case.
        /// </summary>
        private static void CheckCurrentLoginIdInExpression(IExpressionMetaData expression, string fieldName, ITableMetaData table, IFieldMetaData loginIdFieldMeta, List<MessageLog> messageLog, string currentUserTableRef)
        {
            CheckCurrentLoginIdInExpression(expression, fieldName, table, loginIdFieldMeta, messageLog, 
                expressionNode =>
                {
                    if (expressionNode.Kind == NodeKind.Function)
                    {
                        var functionNode = (FunctionNode)expressionNode;
                        if (functionNode.FunctionName.Equals("CurrentUserName", StringComparison.InvariantCultureIgnoreCase) || functionNode.FunctionName.Equals("CurrentLoginId", StringComparison.InvariantCultureIgnoreCase))
                        {
                            return true;
                        }
                    }

                    return false;
                }, currentUserTableRef);
        }
        /// <summary>
        /// Walks the expression tree, passing each node's parent chain to the callback. A node is
        /// acted on when it passes the filter and IsReturnedExpression accepts it with its parents.
        /// The target field is then compared with the login ID field, or a
        /// FindFieldInTableFieldList message is added when the table has no such field. A null
        /// expression produces no messages.
        /// </summary>
        private static void CheckCurrentLoginIdInExpression(IExpressionMetaData expression, string fieldName, ITableMetaData table, IFieldMetaData loginIdFieldMeta, List<MessageLog> messageLog, Func<IExpressionNode, bool> expressionNodeFilter, string currentUserTableRef)
        {
            if (expression != null)
            {
                ExpressionUtils.TraverseWithParents(expression.Tree, new List<IExpressionNode>(),
                (expressionNode, parentNodes) =>
                {
                    if (expressionNodeFilter(expressionNode))
                    {
                        if (IsReturnedExpression(expressionNode, parentNodes))
                        {
                            IFieldMetaData meta;
                            if (table.Fields.TryGetValue(fieldName, out meta))
                            {
                                // The field must be at least as long as the login ID field: 50
                                // against 100 is reported, while 100 or more is not.
                                if (meta.Length < loginIdFieldMeta.Length)
                                {
                                    AddLoginIdFieldLengthMessage(fieldName, meta.Length, table.TableRef, loginIdFieldMeta.Length, messageLog, currentUserTableRef);
                                }
                                if (meta.DataType != loginIdFieldMeta.DataType)
                                {
                                    // Reports against "LoginID" in the current user table, the
                                    // same reference AddLoginIdFieldLengthMessage uses.
                                    AddRelatedFieldTypeMessage(fieldName, meta.DataType, table.TableRef, "LoginID", loginIdFieldMeta.DataType, currentUserTableRef, messageLog);
                                }

                                return false; // stop to find children in the predicate expression
                            }
                            else
                            {
                                messageLog.Add(new MessageLog
                                {
                                    BORef = table.TableRef,
                                    BatchMode = BatchModeEnum.MetaData,
                                    MetadataType = MetaDataTypeEnum.Table,
                                    MetadataSubType = MetadataSubTypeEnum.Fields,
                                    TableName = "Frs_def_tables",
                                    TableIdValue = table.TableRef,
                                    JsonIdValue = fieldName,
                                    ExceptionMessageEnum = MessageEnum.FindFieldInTableFieldList,
                                    ReplacementValues = new MessageParameters
                                    {
                                        { "fieldName", fieldName },
                                        { "tablename", table.TableRef }
                                    }
                                });
                            }
                        }
                    }

                    return true; // continue to find children in the predicate expression
                });
            }
        }

        /// <summary>
        /// Fixes the referenced field to "LoginID" so login checks share the generic length message
        /// and its duplicate suppression.
        /// </summary>
        private static void AddLoginIdFieldLengthMessage(string fieldName, int fieldLength, string tableRef, int loginIdFieldLength, List<MessageLog> messageLog, string refTable)
        {
            AddRelatedFieldLengthMessage(fieldName, fieldLength, tableRef, "LoginID", loginIdFieldLength, refTable, messageLog);
        }

        private static void AddRelatedFieldLengthMessage(string fieldName, int fieldLength, string tableRef, string refField, int refFieldLength, string refTable, List<MessageLog> messageLog)
        {
            // The "table" and "field" replacement keys written below are the ones
            // AlreadyHasMessageOfType reads, so renaming them would stop duplicate suppression.
            if (!AlreadyHasMessageOfType(tableRef, fieldName, MessageEnum.RelatedFieldLengthMismatch, messageLog))
            {
                messageLog.Add(new MessageLog
                {
                    BORef = tableRef,
                    BatchMode = BatchModeEnum.MetaData,
                    MetadataType = MetaDataTypeEnum.Table,
                    MetadataSubType = MetadataSubTypeEnum.Fields,
                    TableName = "Frs_def_tables",
                    TableIdValue = tableRef,
                    JsonIdValue = fieldName,
                    ExceptionMessageEnum = MessageEnum.RelatedFieldLengthMismatch,
                    ReplacementValues = new MessageParameters
                    {
                        { "table", tableRef },
                        { "field", fieldName },
                        { "fieldLength", fieldLength },
                        { "refTable", refTable },
                        { "refField", refField },
                        { "refFieldLength", refFieldLength }
                    }
                });
            }
        }

        /// <summary>
        /// Same duplicate rule as the length message; both data types are stored as their ToString
        /// names.
        /// </summary>
        private static void AddRelatedFieldTypeMessage(string fieldName, DBDataType fieldType, string tableRef, string refField, DBDataType refFieldType, string refTable, List<MessageLog> messageLog)
        {
            if (!AlreadyHasMessageOfType(tableRef, fieldName, MessageEnum.RelatedFieldTypeMismatch, messageLog))
            {
                messageLog.Add(new MessageLog
                {
                    BORef = tableRef,
                    BatchMode = BatchModeEnum.MetaData,
                    MetadataType = MetaDataTypeEnum.Table,
                    MetadataSubType = MetadataSubTypeEnum.Fields,
                    TableName = "Frs_def_tables",
                    TableIdValue = tableRef,
                    JsonIdValue = fieldName,
                    ExceptionMessageEnum = MessageEnum.RelatedFieldTypeMismatch,
                    ReplacementValues = new MessageParameters
                    {
                        { "table", tableRef },
                        { "field", fieldName },
                        { "fieldType", fieldType.ToString() },
                        { "refTable", refTable },
                        { "refField", refField },
                        { "refFieldType", refFieldType.ToString() },
                    }
                });
            }
        }

        /// <summary>
        /// Scans the whole log for a message of the given kind whose "table" and "field"
        /// replacement values, converted to strings, equal the given table and field. Messages
        /// lacking either key never match.
        /// </summary>
        private static bool AlreadyHasMessageOfType(string tableRef, string fieldName, MessageEnum messageType, List<MessageLog> messageLog)
        {
            bool result = false;
            foreach (var message in messageLog)
            {
                object table;
                object field;
                if (message.ExceptionMessageEnum == messageType
                    && message.ReplacementValues.TryGetValue("table", out table)
                    && message.ReplacementValues.TryGetValue("field", out field)
                    && Convert.ToString(table) == tableRef && Convert.ToString(field) == fieldName)
                {
                    result = true;
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Looks the table up by reference and passes it to the metadata overload of the same
        /// method.
        /// </summary>
        public static void CheckLoginIdAssignmentsInQuickActions(ISessionContext context, string tableRef, IFieldMetaData loginIdFieldMeta, List<MessageLog> messageLog)
        {
            var table = Meta.Readonly.Get<ITableMetaData>(tableRef, context);
            CheckLoginIdAssignmentsInQuickActions(context, table, loginIdFieldMeta, messageLog);
        }
    }
}
