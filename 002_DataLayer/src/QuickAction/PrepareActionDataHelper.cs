/*
 * Rewrites quick action metadata in place so a designer client gets readable text: expressions get
 * printed strings, hidden, disabled and column expressions are wrapped as designer expressions,
 * field values are wrapped against their table, and user, team, group and field references get
 * display names. PrepareClientData is the only public entry point; it picks a handler for the
 * action's runtime type from a static map, then applies the steps shared by every action.
 * Composite, decision and template actions hold child actions, and their handlers call
 * PrepareClientData again on each child, so a whole action tree is processed depth first. Display
 * names for address book entries come from database queries on the passed connection, and metadata
 * lookups go through Meta.Readonly with the session context.
 */
namespace DataLayer.QuickAction
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using global::DataLayer.Designers;
    using global::DataLayer.Expressions;
    using static global::DataLayer.ExpressionStatus;
    using global::DataLayer.Extensions;
    using global::MetaDataDefinition.Revisions.R1;
    using global::MetaDataDefinition.Revisions.R1.ReadOnly;
    using global::SaaS.Shared.Collections.Extensions;
    using static DataLayer.QuerySyntax;

    /// <summary>
    /// Stateless apart from the read-only handler map, so each call works only on the metadata
    /// object it is given and on what it reaches through it.
    /// </summary>
    public static class PrepareActionDataHelper
    {
        /// <summary>
        /// Column name used both to filter the queried rows by id and to read each row's id back.
        /// </summary>
        private const string RecId = "RecId";

        /// <summary>
        /// Dispatch table from exact action type to its type-specific preparation. Each lambda
        /// casts to the key type, so an entry is only ever invoked for a matching object. Several
        /// field value based actions share PrepareFieldValueClientData and differ only in where
        /// their FieldValues list lives.
        /// </summary>
        private static readonly IReadOnlyDictionary<Type, Action<QuickActionMetaData, ISessionContext, IConnection, ExpressionStatus.Status>>
            _prepareClientDataMap =
                new Dictionary<Type, Action<QuickActionMetaData, ISessionContext, IConnection, ExpressionStatus.Status>>
                {
                    {
                        typeof(CompositeActionMetaData),
                        (m, s, c, _) => PrepareCompositeActionClientData((CompositeActionMetaData)m, s, c)
                    },
                    {
                        typeof(DecisionActionMetaData),
                        (m, s, c, status) => PrepareDecisionActionClientData((DecisionActionMetaData)m, s, c, status)
                    },
                    {
                        typeof(TemplateItemActionMetaData),
                        (m, s, c, _) => PrepareTemplateItemActionClientData((TemplateItemActionMetaData)m, s, c)
                    },
                    {
                        typeof(SendEmailActionMetaData),
                        (m, s, c, status) => PrepareSendEmailActionClientData((SendEmailActionMetaData)m, s, c, status)
                    },
                    {
                        typeof(SendMobileNotificationActionMetaData),
                        (m, s, _, status) => PrepareSendMobileNotificationActionClientData(
                            (SendMobileNotificationActionMetaData)m, s, status)
                    },
                    {
                        typeof(RemoteScriptExecutionActionMetaData),
                        (m, s, _, status) => PrepareRemoteScriptExecutionActionClientData(
                            (RemoteScriptExecutionActionMetaData)m, s, status)
                    },
                    {
                        typeof(MobilePushNotificationActionMetaData),
                        (m, s, c, status) => PrepareMobilePushNotificationActionClientData(
                            (MobilePushNotificationActionMetaData)m, s, c, status)
                    },
                    {
                        typeof(UpdateObjectActionMetaData),
                        (m, s, _, status) => PrepareFieldValueClientData(
                            ((UpdateObjectActionMetaData)m).FieldValues, s, status)
                    },
                    {
                        typeof(InsertChildObjectActionMetaData),
                        (m, s, _, status) => PrepareFieldValueClientData(
                            ((InsertChildObjectActionMetaData)m).FieldValues, s, status)
                    },
                    {
                        typeof(LicenseManagerActionMetaData),
                        (m, s, _, status) => PrepareFieldValueClientData(
                            ((LicenseManagerActionMetaData)m).FieldValues, s, status)
                    },
                    {
                        typeof(InventoryManagerActionMetaData),
                        (m, s, _, status) => PrepareFieldValueClientData(
                            ((InventoryManagerActionMetaData)m).FieldValues, s, status)
                    },
                    {
                        typeof(CloneObjectActionMetaData),
                        (m, s, _, status) => PrepareFieldValueClientData(
                            ((CloneObjectActionMetaData)m).FieldValues, s, status)
                    },
                    {
                        typeof(WebServiceActionMetaData),
                        (m, s, _, status) => PrepareWebServiceActionClientData((WebServiceActionMetaData)m, s, status)
                    },
                    {
                        typeof(BaselineActionMetaData),
                        (m, s, _, status) => PrepareBaselineActionClientData((BaselineActionMetaData)m, s, status)
                    },
                    {
                        typeof(RunReportActionMetaData),
                        (m, s, _, status) => PrepareRunReportActionClientData((RunReportActionMetaData)m, s, status)
                    },
                    {
                        typeof(ExportToExcelGridActionMetaData),
                        (m, s, _, status) => PrepareExportToExcelGridActionClientData(
                            (ExportToExcelGridActionMetaData)m, s, status)
                    }
                };

        /// <summary>
        /// Mutates meta and its children in place and returns nothing. The type-specific handler
        /// runs first, so for field value actions the ExpressionText of each value is already set
        /// before the values are wrapped as DesignerFieldValue at the end.
        /// </summary>
        public static void PrepareClientData(QuickActionMetaData meta, ISessionContext context, IConnection connection)
        {
            // One status per call, built from this action's own TableRef, is shared by every
            // expression printed for this action; child actions reached by recursion build their
            // own.
            var status = new ExpressionStatus.Status(context, meta.TableRef) {doDetailedValidation = false};

            // Lookup uses GetType(), so only the exact listed type matches; a subclass of a listed
            // type, or an unlisted type, gets no handler but still goes through the shared steps
            // below.
            if (_prepareClientDataMap.TryGetValue(meta.GetType(), out var handler))
            {
                handler(meta, context, connection, status);
            }

            // The hidden and disabled expressions are replaced with new DesignerExpressionMetaData
            // objects built from the original and the context; a null expression stays null.
            if (meta.HiddenExpression != null)
            {
                meta.HiddenExpression = new DesignerExpressionMetaData(meta.HiddenExpression, context);
            }

            if (meta.DisabledExpression != null)
            {
                meta.DisabledExpression = new DesignerExpressionMetaData(meta.DisabledExpression, context);
            }

            // Pattern match also binds fieldsList for the rest of the method; actions that are not
            // field value lists, or whose list is null or empty, stop here with no table lookup.
            if (meta is not IFieldValuesList fieldsList ||
                fieldsList.FieldValues == null ||
                fieldsList.FieldValues.Count == 0)
            {
                return;
            }

            // Get table meta data.
            ITableMetaData tableMeta = null;
            // TableRef takes precedence; ChildTableRef is only consulted when TableRef is null or
            // empty and the action implements IChildTableRefMetaData.
            if (!string.IsNullOrEmpty(meta.TableRef))
            {
                tableMeta = Meta.Readonly.Get<ITableMetaData>(meta.TableRef, context);
            }
            else if (meta is IChildTableRefMetaData)
            {
                // Both references empty leaves tableMeta null, which ends the method at the next
                // check.
                var childTableRefMeta = (IChildTableRefMetaData)meta;
                if (!string.IsNullOrEmpty(childTableRefMeta.ChildTableRef))
                {
                    tableMeta = Meta.Readonly.Get<ITableMetaData>(childTableRefMeta.ChildTableRef, context);
                }
            }

            // An unresolved table leaves the field values unwrapped, though their ExpressionText
            // was already set by the handler.
            if (tableMeta == null)
            {
                return;
            }

            // Display name rendering.
            for (var i = 0; i < fieldsList.FieldValues.Count; i++)
            {
                // Replaces each element through the list indexer, so the list must allow
                // assignment; the original object is passed to the wrapper together with the
                // resolved table.
                fieldsList.FieldValues[i] = new DesignerFieldValue(fieldsList.FieldValues[i], tableMeta);
            }
        }

        /// <summary>
        /// Walks the composite's children in order and prepares each as a full action, so nested
        /// composites recurse further.
        /// </summary>
        private static void PrepareCompositeActionClientData(
            CompositeActionMetaData composite,
            ISessionContext context,
            IConnection connection)
        {
            foreach (var action in composite.actions)
            {
                // Actions without a table reference take the composite's table.
                if (string.IsNullOrEmpty(action.TableRef))
                {
                    // Assigned before recursing so the child's own status and table lookups see
                    // the inherited table; this change stays on the child after the call.
                    action.TableRef = composite.TableRef;
                }

                // The connection is passed through because a child such as an email action may
                // need it to query display names.
                PrepareClientData(action, context, connection);
            }
        }

        /// <summary>
        /// Each branch gets its condition printed into ExpressionText, then each of its actions is
        /// prepared recursively; a null branch list or a null action list in a branch is skipped by
        /// the null-conditional calls.
        /// </summary>
        private static void PrepareDecisionActionClientData(
            DecisionActionMetaData decision,
            ISessionContext context,
            IConnection connection,
            ExpressionStatus.Status status)
        {
            decision.BranchCases?.ForEach(
                branchCase =>
                {
                    branchCase.ExpressionText = ExpressionPrinter.ExpressionToString(branchCase.Expression, context, status: status);

                    branchCase.Actions?.ForEach(
                        action =>
                        {
                            // Unlike composite children, branch actions do not inherit the
                            // decision's TableRef here.
                            PrepareClientData(action, context, connection);
                        });
                });
        }

        /// <summary>
        /// Only recurses into the template's child actions; a null list is skipped and no TableRef
        /// is inherited.
        /// </summary>
        private static void PrepareTemplateItemActionClientData(
            TemplateItemActionMetaData templateItem,
            ISessionContext context,
            IConnection connection)
        {
            templateItem.actions?.ForEach(
                action =>
                {
                    PrepareClientData(action, context, connection);
                });
        }

        /// <summary>
        /// Rebuilds the printed expression list and the display name map from scratch, so a second
        /// call on the same object replaces earlier results rather than adding to them.
        /// </summary>
        private static void PrepareSendEmailActionClientData(
            SendEmailActionMetaData sendEmail,
            ISessionContext context,
            IConnection connection,
            ExpressionStatus.Status status)
        {
            // ExpressionsText is then reassigned to a fresh list built by ExpressionMetaToString,
            // one string per expression in the same order.
            sendEmail.ExpressionsText.Clear();
            sendEmail.ExpressionsText = ExpressionMetaToString(sendEmail.Expressions.OrEmptyIfNull(), context, status);
            // A single map is shared by all four address lines, so entries from From, To, Cc and
            // Bcc end up together; the same id in two lines writes the same key again.
            sendEmail.EmailAddressDisplayNames = new Dictionary<string, string>();

            // Each call resolves the action's table again and adds that line's field, user, team
            // and group names to the shared map.
            PrepareEmailAddressDisplayNames(sendEmail.From, sendEmail, connection, context);
            PrepareEmailAddressDisplayNames(sendEmail.To, sendEmail, connection, context);
            PrepareEmailAddressDisplayNames(sendEmail.Cc, sendEmail, connection, context);
            PrepareEmailAddressDisplayNames(sendEmail.Bcc, sendEmail, connection, context);
        }

        /// <summary>
        /// Only prints the action's expressions, index aligned with Expressions; no connection is
        /// needed.
        /// </summary>
        private static void PrepareSendMobileNotificationActionClientData(
            SendMobileNotificationActionMetaData sendMobileMeta,
            ISessionContext context,
            ExpressionStatus.Status status)
        {
            sendMobileMeta.ExpressionsText.Clear();
            sendMobileMeta.ExpressionsText = ExpressionMetaToString(sendMobileMeta.Expressions.OrEmptyIfNull(), context, status);
        }

        /// <summary>
        /// Same expression printing as the mobile notification action, applied to the remote
        /// script's expressions.
        /// </summary>
        private static void PrepareRemoteScriptExecutionActionClientData(
            RemoteScriptExecutionActionMetaData remoteScriptMeta,
            ISessionContext context,
            ExpressionStatus.Status status)
        {
            remoteScriptMeta.ExpressionsText.Clear();
            remoteScriptMeta.ExpressionsText = ExpressionMetaToString(remoteScriptMeta.Expressions.OrEmptyIfNull(), context, status);
        }

        /// <summary>
        /// Prints the expressions, then builds a fresh address book display name map for the To
        /// line.
        /// </summary>
        private static void PrepareMobilePushNotificationActionClientData(
            MobilePushNotificationActionMetaData mobilePushNotificationMeta,
            ISessionContext context,
            IConnection connection,
            ExpressionStatus.Status status)
        {
            mobilePushNotificationMeta.ExpressionsText.Clear();
            mobilePushNotificationMeta.ExpressionsText = ExpressionMetaToString(mobilePushNotificationMeta.Expressions.OrEmptyIfNull(), context, status);
            mobilePushNotificationMeta.MobileAddressBookDisplayNames = new Dictionary<string, string>();

            // Fills the map just created, so keys from a previous call do not survive.
            PrepareMobileAddressBookDisplayNames(mobilePushNotificationMeta, connection, context);
        }

        /// <summary>
        /// Prints the expression of every input parameter, then every output parameter, into that
        /// parameter's ExpressionText.
        /// </summary>
        private static void PrepareWebServiceActionClientData(
            WebServiceActionMetaData webServiceMeta,
            ISessionContext context,
            ExpressionStatus.Status status)
        {
            foreach (var matchedParameter in webServiceMeta.InputParameters)
            {
                matchedParameter.ExpressionText = ExpressionPrinter.ExpressionToString(matchedParameter.Expression, context, status: status);
            }

            foreach (var matchedParameter in webServiceMeta.OutputParameters)
            {
                matchedParameter.ExpressionText = ExpressionPrinter.ExpressionToString(matchedParameter.Expression, context, status: status);
            }
        }

        /// <summary>
        /// Prints each baseline parameter's expression into its ExpressionText with the action's
        /// shared status.
        /// </summary>
        private static void PrepareBaselineActionClientData(BaselineActionMetaData baselineMeta, ISessionContext context, ExpressionStatus.Status status)
        {
            foreach (var matchedParameter in baselineMeta.baselineParameters)
            {
                matchedParameter.ExpressionText = ExpressionPrinter.ExpressionToString(matchedParameter.Expression, context, status: status);
            }
        }

        /// <summary>
        /// Prints each report parameter's expression into its ExpressionText.
        /// </summary>
        private static void PrepareRunReportActionClientData(RunReportActionMetaData runReportMeta, ISessionContext context, ExpressionStatus.Status status)
        {
            foreach (var reportParameter in runReportMeta.ReportParameters)
            {
                reportParameter.ExpressionText = ExpressionPrinter.ExpressionToString(reportParameter.Expression, context, status: status);
            }
        }

        /// <summary>
        /// Without a grid definition there are no columns to prepare, so the action is left
        /// unchanged.
        /// </summary>
        private static void PrepareExportToExcelGridActionClientData(ExportToExcelGridActionMetaData exprotToExcelGridMeta, ISessionContext context, ExpressionStatus.Status status)
        {
            if (exprotToExcelGridMeta.GridDef == null)
            {
                return;
            }

            // Only columns that already have a value expression are touched; the rest keep a null
            // expression.
            var gridColumns = exprotToExcelGridMeta.GridDef.Columns.OrEmptyIfNull();

            foreach (var gridColumn in gridColumns)
            {
                if (gridColumn.ValueExpression != null)
                {
                    gridColumn.ValueExpression = new DesignerExpressionMetaData(gridColumn.ValueExpression, context);
                }
            }
        }

        /// <summary>
        /// Adds display names for one address line under keys of the form "Fields-" plus the raw
        /// field string, or group name, dash and record id for users, teams and groups. Fields that
        /// cannot be resolved get no entry, so the client falls back to whatever it shows for a
        /// missing key.
        /// </summary>
        private static void PrepareEmailAddressDisplayNames(
            SendEmailAddressLine address,
            SendEmailActionMetaData sendEmail,
            IConnection connection,
            ISessionContext sessionContext)
        {
            if (address == null)
            {
                return;
            }

            // Looked up from the action's TableRef; without a table no field, user, team or group
            // names are added for this line.
            var tableMeta = Meta.Readonly.Get<ITableMetaData>(sendEmail.TableRef, sessionContext);
            if (tableMeta == null)
            {
                return;
            }

            foreach (var field in address.Fields.OrEmptyIfNull())
            {
                // Prefix check ignores case, so "[linkfield:" also takes this branch.
                if (field.StartsWith("[LinkField:", StringComparison.OrdinalIgnoreCase))
                {
                    // Text between the prefix and the last "]". For "[LinkField:Owner]Email" the
                    // prefix is 11 characters and "]" sits at index 16, so Substring(11, 5) gives
                    // "Owner".
                    var linkTableName = field.Substring("[LinkField:".Length, field.LastIndexOf("]", StringComparison.OrdinalIgnoreCase) - "[LinkField:".Length);
                    // Everything after the last "]"; for the same example this is "Email", which
                    // is looked up in the linked table.
                    var linkFieldName = field.Substring(field.LastIndexOf("]", StringComparison.OrdinalIgnoreCase) + 1);

                    // The bracketed name is looked up among the source table's fields, and only a
                    // field with a Link supplies the table to search for the trailing name.
                    if (tableMeta.Fields.TryGetValue(linkTableName, out var linkField))
                    {
                        if (linkField.Link != null)
                        {
                            var linkTableMeta = Meta.Readonly.Get<ITableMetaData>(linkField.Link.LinkTableRef, sessionContext);

                            if (linkTableMeta != null && linkTableMeta.Fields.TryGetValue(linkFieldName, out var fieldMeta))
                            {
                                sendEmail.EmailAddressDisplayNames["Fields-" + field] = fieldMeta.DisplayName;
                                continue;
                            }
                        }
                    }
                }
                else if (field.StartsWith("[ValidatedField:", StringComparison.OrdinalIgnoreCase))
                {
                    // Parsed the same way as the link case; for "[ValidatedField:Dept]Name" this
                    // yields "Dept" and the trailing part yields "Name".
                    var validatorName = field.Substring("[ValidatedField:".Length, field.LastIndexOf("]", StringComparison.OrdinalIgnoreCase) - "[ValidatedField:".Length);
                    var validatorFieldName = field.Substring(field.LastIndexOf("]", StringComparison.OrdinalIgnoreCase) + 1);

                    // Resolution goes validated field, then its validation list through
                    // ValidatorRef, then the list's table, then the trailing field name; any
                    // missing step leaves the field without a display name.
                    if (tableMeta.ValidatedFields.TryGetValue(validatorName, out var validator))
                    {
                        var validationList = Meta.Readonly.Get<IValidationListDefinition>(validator.ValidatorRef, sessionContext);

                        if (validationList != null)
                        {
                            var linkTableMeta = Meta.Readonly.Get<ITableMetaData>(validationList.TableRef, sessionContext);
                            if (linkTableMeta != null && linkTableMeta.Fields.TryGetValue(validatorFieldName, out var fieldMeta))
                            {
                                sendEmail.EmailAddressDisplayNames["Fields-" + field] = fieldMeta.DisplayName;
                                continue;
                            }
                        }
                    }
                }
                else if (field.IsRelatedFieldReference())
                {
                    // Text between the first "[" position and the first "]"; for "[Rel]Title"
                    // IndexOf("]") is 4, so Substring(1, 3) gives "Rel", used both as the
                    // relationship key and to derive the table.
                    var tableRelationshipKey = field.Substring(1, field.IndexOf("]") - 1);
                    // Related table comes from the key itself, while the relationship's designer
                    // name comes from the source table's Relationships.
                    var tableRef = TableExtension.TableRefFromRelationshipKey(tableRelationshipKey);
                    var fieldName = field.Substring(field.LastIndexOf("]", StringComparison.OrdinalIgnoreCase) + 1);

                    var metaToMap = Meta.Readonly.Get<ITableMetaData>(tableRef, sessionContext);
                    if (metaToMap != null && metaToMap.Fields.TryGetValue(fieldName, out var fieldMeta)
                        && tableMeta.Relationships.TryGetValue(tableRelationshipKey, out var relationshipMeta))
                    {
                        // For a related table named Contact, field display name Title and
                        // relationship designer name Owner, the stored text is "Contact.Title via
                        // Owner".
                        sendEmail.EmailAddressDisplayNames["Fields-" + field] = string.Format("{0}.{1} via {2}", metaToMap.DesignerName, fieldMeta.DisplayName, relationshipMeta.DesignerName);
                        continue;
                    }
                }
            }

            // Users are read from the identity store's contact table name for this session, using
            // its DisplayName column.
            if (address.Users != null && address.Users.Count > 0)
            {
                var identityStore = new IdentityStore(sessionContext);
                var identityStoreTable = identityStore.ContactStoreTableName;

                // Map user IDs to their corresponding display names.
                GetAddressDisplayNames(address.Users, identityStoreTable, "DisplayName", "Users", sendEmail.EmailAddressDisplayNames, connection);
            }

            // Team ids are resolved against the StandardUserTeam table, reading the Team column.
            if (address.Teams != null && address.Teams.Count > 0)
            {
                // Map team IDs to their corresponding display names.
                GetAddressDisplayNames(address.Teams, "StandardUserTeam", "Team", "Teams", sendEmail.EmailAddressDisplayNames, connection);
            }

            // Group ids are resolved against the ContactGroup table, reading the Name column.
            if (address.Groups != null && address.Groups.Count > 0)
            {
                // Map group IDs to their corresponding display names.
                GetAddressDisplayNames(address.Groups, "ContactGroup", "Name", "Groups", sendEmail.EmailAddressDisplayNames, connection);
            }
        }

        /// <summary>
        /// Mirrors the user and group part of the email address handling for the single To line;
        /// the push notification has no team or field lookups here.
        /// </summary>
        private static void PrepareMobileAddressBookDisplayNames(
            MobilePushNotificationActionMetaData mobilePushNotification,
            IConnection connection,
            ISessionContext sessionContext)
        {
            if (mobilePushNotification.To == null)
            {
                return;
            }

            // Each kind of address is queried only when its id list has entries, so an empty list
            // costs no query.
            if (mobilePushNotification.To.Users != null && mobilePushNotification.To.Users.Count > 0)
            {
                var identityStore = new IdentityStore(sessionContext);
                var identityStoreTable = identityStore.ContactStoreTableName;

                // Map user IDs to their corresponding display names.
                GetAddressDisplayNames(mobilePushNotification.To.Users, identityStoreTable, "DisplayName", "Users", mobilePushNotification.MobileAddressBookDisplayNames, connection);
            }

            if (mobilePushNotification.To.Groups != null && mobilePushNotification.To.Groups.Count > 0)
            {
                // Map group IDs to their corresponding display names.
                GetAddressDisplayNames(mobilePushNotification.To.Groups, "ContactGroup", "Name", "Groups", mobilePushNotification.MobileAddressBookDisplayNames, connection);
            }
        }

        /// <summary>
        /// Runs one query selecting RecId and the named field from the table for all given ids, and
        /// writes each row's value under groupName, "-", and the row's id, for example "Users-"
        /// plus the id. Ids with no matching row get no key, and an existing key is overwritten.
        /// </summary>
        private static void GetAddressDisplayNames(IEnumerable<string> recIds, string tableName, string fieldName, string groupName, IDictionary<string, string> addressDisplayNames, IConnection connection)
        {
            using (var query = new Query())
            {
                query.Connection = connection;
                query.AddTable(tableName);
                query.AddFields(RecId, fieldName);
                // All ids go into a single IN condition, so the number of queries does not grow
                // with the number of ids.
                query.AddWhere(rec => SQLFunctions.In(rec.tf[RecId], recIds));

                foreach (var rec in query)
                {
                    var recId = rec.tf[RecId].FetchString();
                    // Key uses the id read back from the row, so it matches the stored text of the
                    // record rather than the text passed in.
                    addressDisplayNames[groupName + "-" + recId] = rec.tf[fieldName].FetchString();
                }
            }
        }

        /// <summary>
        /// Sets each field value's ExpressionText from its Expression using the shared status,
        /// leaving the list itself in place.
        /// </summary>
        private static void PrepareFieldValueClientData(IEnumerable<FieldValue> fieldValues, ISessionContext context, ExpressionStatus.Status status)
        {
            foreach (var fieldValue in fieldValues.OrEmptyIfNull())
            {
                fieldValue.ExpressionText = ExpressionPrinter.ExpressionToString(fieldValue.Expression, context, status: status);
            }
        }

        /// <summary>
        /// Returns a new list with one printed string per expression, in input order, so position i
        /// of the result belongs to expression i.
        /// </summary>
        private static List<string> ExpressionMetaToString(IList<ExpressionMetaData> expressions, ISessionContext context, ExpressionStatus.Status status)
        {
            // Capacity is set from the input count because exactly one entry is added per
            // expression.
            List<string> expressionsToString = new List<string>(expressions.Count);
            foreach (var expression in expressions)
            {
                var expressionToString = ExpressionPrinter.ExpressionToString(expression, context, status: status);
                expressionsToString.Add(expressionToString);
            }
            return expressionsToString;
        }
       
    }
}
