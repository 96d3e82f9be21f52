#nullable enable

using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using MetaDataDefinition.Attributes;
using static DataLayer.QuerySyntax;
using System.Linq;
using CentralConfig.Contract;
using ServiceManager.Service.Common;

namespace DataLayer
{
    /// <summary>
    /// Audit history helper methods 
    /// </summary>
    public static class AuditHistory
    {
        /// <summary>
        /// Audit History record definition. DO NOT CHANGE WITHOUT CAREFUL ANALYSIS! It may cause computability problems between AuditHistory index tabel and Real tables.
        /// </summary>
        public class AuditHistoryRecord
        {
            /// <summary>
            /// This field has to have same type as real table
            /// </summary>
            [DBField]
            public string RecId;

            [DBField]
            public string AuditHistoryUpdatedRecId;
            /// <summary>
            /// AuditHistoryDateTime in DB is of type datetimeofset (both in SQL and ORACLE). In such way this value will be preserved as is in database...
            /// </summary>
            [DBField(DataType = DBDataType.DateTime)]
            public System.DateTime AuditHistoryDateTime;
            [DBField]
            public string AuditHistoryUser;
            [DBField(DataType = DBDataType.Integer)]
            public int AuditHistoryEventType;
        }

        /// <summary>
        /// Text to be shown instead of actual value when audited record is deleted
        /// </summary>
        public const string DeletedValue = "(deleted)";

        public const string AuditHistoryDesignerName = "AuditHistoryRelationship";

        #region Audit Records update statements

        /// <summary>
        /// Used at all places where data are INSERTed or UPDATEd. Logic for decisions depending on object and table setting is done - will insert record of not necessary
        /// </summary>
        /// <param name="connection">DB connection</param>
        /// <param name="sessionContext">Session context - must not be null - used to retreive LoginID (HttpContext can be null and even will be)</param>
        /// <param name="table">Table meta data for which we are executing this request. Old value of "this" object. Used to determine what fields should we log</param>
        /// <param name="recId">Record ID for which we are auditing history. Must not be null</param>
        /// <param name="changedValues">List of fields that have been changed for audit (i.e. not changed just dirty)</param>
        /// <param name="values">Dictionary of old and new values - used to determine what value should be logged as old</param>
        /// <param name="sUser">Username or "WSApp" or in case of "Verify" LoginID == null, but value deduced from session - mform to Push interface</param>
        /// <param name="eventType">Event type of event that has initiated audit - to be logged within audit record</param>
        public static void InsertAuditInsertUpdateRecord(IConnection connection, ISessionContext sessionContext, ITableMetaData table, string recId, System.Collections.Generic.IDictionary<string, object?> changedValues,
                System.Collections.Generic.IDictionary<string, ObjectTransaction.ObjectOp.FieldValue>? values, string sUser, AuditEventType eventType)
        {
            if (recId == null)
                return;

            List<string> auditedFieldsAndRelationships = GetAuditedFieldsAndRelationships(table, sessionContext, out ITableMetaData baseTable);
            if (baseTable == null)
                baseTable = table;

            if (table.AuditObjectChanges || baseTable.AuditObjectChanges)
                GlobalAuditLog.InsertGlobalAuditLogRecord(connection, sessionContext, GlobalAuditLog.AuditEventType2GALEventType(eventType), table.TableRef, recId, null, GALSubObjectClass.None, null);

            if (auditedFieldsAndRelationships == null || auditedFieldsAndRelationships.Count == 0)
                return;

            AuditHistoryRecord rec = new AuditHistoryRecord()
            {
                RecId = ODB.NewGuid(),
                AuditHistoryUpdatedRecId = recId,
                AuditHistoryDateTime = System.DateTime.UtcNow,
                AuditHistoryUser = sUser,
                AuditHistoryEventType = (int)eventType
            };

            using (var ins = new Insert(AuditHistoryTableMetadata.GetAuditTableName(baseTable.TableName)))
            {
                ins.Connection = connection;
                bool insHappened = false;

                foreach (var kvp in changedValues.Where(p => auditedFieldsAndRelationships.Contains(p.Key)))
                {
                    var changedFieldName = kvp.Key;
                    object? changedValue = kvp.Value;
                    object? oldValue = null;

                    ObjectTransaction.ObjectOp.FieldValue val;
                    if (values != null && values.TryGetValue(changedFieldName, out val))
                    {
                        if (val.HasNeutralDatabaseValue || val.HasDatabaseValue)
                        {
                            oldValue = val.HasNeutralDatabaseValue ? val.NeutralDatabase :
                                (val.HasDatabaseValue ? val.Database : null); //just to be sure there will be no warning
                            if (table.Fields.ContainsKey(changedFieldName) && table.Fields[changedFieldName].DataType == DBDataType.Date)
                            {
                                if (changedValue != null)
                                    changedValue = new Date(((System.DateTime)(object)changedValue!).Day, ((System.DateTime)(object)changedValue!).Month, ((System.DateTime)(object)changedValue!).Year); //do not fix date for comparation
                            }
                            if (oldValue != null && oldValue.Equals(changedValue))
                                continue; //do not audit if nothing happen
                            if (oldValue == null && changedValue == null)
                                continue; //do not audit if ni both values are null - sometimes happen with relationships
                        }
                    }

                    insHappened = true;

                    ins.SetValue(changedFieldName, changedValue);
                    ins.SetValue(AuditHistoryTableMetadata.GetChangeFieldName(changedFieldName), true);
                    if (oldValue != null)
                    {
                        //if oldValue is string and it is password then encrypt it. We will have not oldvalues for passwords but encrypt them for "better" security
                        if (oldValue is string strOldValue
                            && table.Fields.ContainsKey(changedFieldName)
                            && table.Fields[changedFieldName].DataType == DBDataType.Password)
                        {
                            oldValue = ServiceFactory
                                .GetService<IConfigServiceAPI>()
                                .Encrypt(strOldValue, sessionContext.ApplicationID());
                        }

                        ins.SetValue(AuditHistoryTableMetadata.GetOldFieldName(changedFieldName), oldValue);
                    }
                }

                if (!insHappened)
                {
                    ins.Dispose();
                    return; //There is nothing to audit
                }

                ins.SetValues(rec);
                ins.Execute();
                ins.Dispose();
            }
        }

        /// <summary>
        /// Used at almost all places where data are DELETEd. Logic for decisions depending on object and table setting is done - will insert record of not necessary
        /// </summary>
        /// <param name="connection">DB connection</param>
        /// <param name="sessionContext">Session context - must not be null - used to retreive LoginID (HttpContext can be null and even will be)</param>
        /// <param name="table">Table meta data for which we are executing this request. Old value of "this" object. Used to determine what fields should we log</param>
        /// <param name="sName">Object name - for user friendly audit history view</param>
        /// <param name="boRecId">Record ID for which we are auditing history. Must not be null</param>
        public static void InsertAuditDeleteRecord(IConnection connection, ISessionContext sessionContext, ITableMetaData table, string sName, string boRecId)
        {
            //get list of audited fields and relationships for parents too - will insert audit history record if one of fields
            GetAuditedFieldsAndRelationships(table, sessionContext, out ITableMetaData baseTable);
            if (baseTable == null)
                baseTable = table;

            if (table.AuditObjectChanges || baseTable.AuditObjectChanges)
                GlobalAuditLog.InsertGlobalAuditLogRecord(connection, sessionContext, GALEventType.Delete, table.TableRef, boRecId, sName, GALSubObjectClass.None, null);
        }

        #endregion

        /// <summary>
        /// Translates message from html to plain text
        /// </summary>
        public static string HtmlToPlainText(string html)
        {
            string strippedHtml = StripHtmlTags(System.Text.RegularExpressions.Regex.Replace(html, "<br[^>]*>", "\n")); //solves SM-1016, \n replace br tags
            return strippedHtml;
        }

        internal static string StripHtmlTags(string? html)
        {
            if (string.IsNullOrEmpty(html))
                return string.Empty;

            HtmlAgilityPack.HtmlDocument htmlDocument = new HtmlAgilityPack.HtmlDocument();
            htmlDocument.LoadHtml(html);
            html = htmlDocument.DocumentNode.InnerText;
            html = RemoveWordTags(html);

            return html;
        }

        /// <summary>
        /// Should remove Microsoft word trash stuff from strings :)
        /// </summary>
        internal static string RemoveWordTags(string value)
        {
            // Remove	 all <, <!--[if !vml]-->, <![endif]-->
            List<string> patterns = new List<string>{
				// Remove	 HTML Comments
				@"<!--(\w|\W)+?-->",
						
				// Remove	 Inline Styles
				@"\s+style='[^']+'",
						
				// Remove	 Class attributes
				@"\s?class=\w+",	
						
				// Remove	 Empty Tags Containing Only Whitespace
				@"(<[^>]+>)+&nbsp;(</\w+>)+",
						
				// Remove Title Tags
				@"<title>(\w|\W)+?</title>",
						
				// Remove all HTML entities.
				@"&[^;]+?;",
						
				// Remove	 Word	specificly defined attributes:
				@"\s+v:\w+=""[^""]+""",		
						
				// Remove	 Unnecessary returns / line-feeds
				@"(\n\r){2,}",
						
				//Remove Mal-markuped <font> tags */
				@"(<[^>]+>)-&nbsp;(</\w+>)+",
						
				// Remove all unwanted tags
				@"<(meta|link|/?o:|/?style|/?div|/?st\d|/?head|/?html|body|/?body|/?span|!\[)[^>]*?>",
			};

            foreach (string pattern in patterns)
                value = System.Text.RegularExpressions.Regex.Replace(value, pattern, string.Empty, System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            return value;
        }

        internal static List<string> GetAuditedFieldsAndRelationships(ITableMetaData table, ISessionContext sessionContext, out ITableMetaData baseTable)
        {
            List<string> auditedFieldsNames = new List<string>();
            if (table.AuditedFieldsAndRelationships != null)
                auditedFieldsNames.AddRange(table.AuditedFieldsAndRelationships);
            //get list of audited fields and relationships for parents too - will insert audit history record if one of fields
            baseTable = table.GetParentTable(sessionContext);
            if (baseTable != null && baseTable.AuditedFieldsAndRelationships != null)
                foreach (var chFldName in baseTable.AuditedFieldsAndRelationships)
                    if (!auditedFieldsNames.Contains(chFldName))
                        auditedFieldsNames.Add(chFldName);

            return auditedFieldsNames;
        }

        #region Audit Relationship statements

        public static void InsertAuditLinkUnlinkRecord(IConnection connection, ISessionContext context, ObjectTransaction transaction,
            ObjectTransaction.ObjectOp op, ObjectTransaction.ObjectOp otherOp, string sRelationshipTag, AuditEventType eventType)
        {
            if (op.RealId == null || otherOp.RealId == null)
                return;

            string sUser = context.LoginID(); //better in future SignInUser from session - it's change to WSApp for webservices

            ITableMetaData table = op.Table;

            //get list of audited fields and relationships for parents too. We need to have atleast one from current table
            List<string> auditedFieldsNames = GetAuditedFieldsAndRelationships(table, context, out ITableMetaData baseTable);
            if (auditedFieldsNames == null || auditedFieldsNames.Count == 0)
                return;

            string? sRelationshipKeyAndIndex = AuditHistoryTableMetadata.GetAuditedRelationshipIndexAndKey(table, otherOp.Table, sRelationshipTag, context);
            if (sRelationshipKeyAndIndex == null)
                return;

            AuditHistoryRecord rec = new AuditHistoryRecord()
            {
                RecId = ODB.NewGuid(context.ApplicationID()),
                AuditHistoryUpdatedRecId = op.RealId,
                AuditHistoryDateTime = System.DateTime.UtcNow,
                AuditHistoryUser = sUser,
                AuditHistoryEventType = (int)eventType
            };

            using (var ins = new Insert(AuditHistoryTableMetadata.GetAuditTableName(table.TableName)))
            {
                ins.Connection = connection;
                ins.SetValues(rec);
                ins.SetValue(AuditHistoryTableMetadata.GetRelationshipLinkFieldName(sRelationshipKeyAndIndex), otherOp.RealId);

                if (otherOp.Table.DisplayFieldRef != null)
                {
                    object? value;
                    if (!otherOp.TryGetCurrentValue(otherOp.Table.DisplayFieldRef, out value, null))
                    {
                        if (otherOp.OpKind == ObjectTransaction.ObjectOp.Kind.Create)
                            value = "";
                        else
                            value = transaction.GetCurrentValue(otherOp.Id, otherOp.Table.DisplayFieldRef, null);
                    }
                    string? sDisplayValue = value == null ? null : value.ToString();
                    if (!string.IsNullOrEmpty(sDisplayValue))
                        ins.SetValue(AuditHistoryTableMetadata.GetRelationshipDisplayFieldName(sRelationshipKeyAndIndex), sDisplayValue);
                }

                ins.Execute();
            }
        }

        public static void InsertAuditDetachmentRecord(IConnection conn, string parentId, string sUser, string tableName, string? detachmentRecordID, string? relationshipKey)
        {
            using (Insert ins = PrepareAuditDetachmentRecordInsert(conn, parentId, sUser, tableName, detachmentRecordID, relationshipKey))
                ins.Execute();
        }

        public static Insert PrepareAuditDetachmentRecordInsert(IConnection conn, string parentId, string sUser, string tableName, string? detachmentRecordID, string? relationshipKey)
        {
            string auditTableName = AuditHistoryTableMetadata.GetAuditTableName(tableName);
            if (string.IsNullOrEmpty(auditTableName))
                throw new System.Exception(S._S("Couldn't find audit table for \"{0}\"", null, tableName));
            auditTableName = auditTableName.TrimEnd('#'); // table alias
            string newRecId = ODB.NewGuid(conn.ApplicationID);
            DateTime date = DateTime.UtcNow;
            Insert ins = new Insert(auditTableName);
            ins.Connection = conn;
            ins.Values.Add("RecId", newRecId);
            ins.Values.Add("AuditHistoryUpdatedRecId", parentId);
            ins.Values.Add("AuditHistoryDateTime", date);
            ins.Values.Add("AuditHistoryUser", sUser);
            ins.Values.Add("AuditHistoryEventType", AuditEventType.Unlink);
            if (!string.IsNullOrEmpty(relationshipKey) && !string.IsNullOrEmpty(detachmentRecordID))
                ins.Values.Add(AuditHistoryTableMetadata.GetRelationshipLinkFieldName(relationshipKey), detachmentRecordID);
            return ins;
        }

        public static void UpdateAuditRecordOnChildDelete(IConnection connection, ObjectTransaction transaction, ObjectTransaction.ObjectOp parentOp, ObjectTransaction.ObjectOp deleteOp, string sRelationshipTag)
        {
            ITableMetaData table = parentOp.Table;

            //get list of audited fields and relationships for parents too. We need to have atleast one from current table
            List<string> auditedFieldsNames = GetAuditedFieldsAndRelationships(table, transaction.SessionContext, out ITableMetaData baseTable);
            if (auditedFieldsNames == null || auditedFieldsNames.Count == 0)
                return;

            string? sRelationshipKeyAndIndex = AuditHistoryTableMetadata.GetAuditedRelationshipIndexAndKey(table, deleteOp.Table, sRelationshipTag, transaction.SessionContext);
            if (sRelationshipKeyAndIndex == null)
                return;

            string relationLinkField = AuditHistoryTableMetadata.GetRelationshipLinkFieldName(sRelationshipKeyAndIndex);
            string relationDisplayField = AuditHistoryTableMetadata.GetRelationshipDisplayFieldName(sRelationshipKeyAndIndex);

            using (var upd = new Update(AuditHistoryTableMetadata.GetAuditTableName(table.TableName)))
            {
                upd.Connection = connection;
                upd.SetValue(relationDisplayField, DeletedValue);
                upd.AddWhere(r => r.tf["AuditHistoryUpdatedRecId"] == (DataValue)parentOp.RealId);
                upd.AddWhere(r => r.tf[relationLinkField] == (DataValue)deleteOp.RealId);
                upd.Execute();
            }
        }

        #endregion

        #region Audit Description fields calculations
        
        public static string CalcDescriptionField(ISessionContext context, IFieldResolver values, string tableRef)
        {
            if (tableRef.StartsWith("Audit_"))
                tableRef = tableRef.Substring("Audit_".Length);

            using (Connection conn = new Connection(context))
            {
                var sb = new System.Text.StringBuilder();
                ITableMetaData tableMeta = Meta.Readonly.Get<ITableMetaData>(tableRef, context, conn);
                AuditEventType eventType = (AuditEventType)Enum.Parse(typeof(AuditEventType), values.GetStringValue("AuditHistoryEventType", null));
                if (eventType == AuditEventType.Link || eventType == AuditEventType.Unlink)
                {
                    List<string> relNames = AuditHistoryTableMetadata.GetGroupAuditedRelationshipsKeys(tableMeta, context);
                    foreach (var relName in relNames)
                    {
                        var tableRefRel = relName.TableRefFromRelationshipKey();
                        ITableMetaData tableMetaRel = Meta.Readonly.Get<ITableMetaData>(tableRefRel, context, conn);
                        var relValue = values.GetStringValue(AuditHistoryTableMetadata.GetRelationshipLinkFieldName(relName), null);
                        if (!string.IsNullOrEmpty(relValue))
                        {
                            tableRefRel = GetObjectTableRef(context, tableMetaRel, relValue, conn);
                            var sDisplayValue = values.GetStringValue(AuditHistoryTableMetadata.GetRelationshipDisplayFieldName(relName), null);

                            if (sDisplayValue == DeletedValue || tableRefRel == "Attachment#")
                                sb.AppendFormat("{0}: <a href=\"#\" onclick='var grid = Ext.getCmp(\"@GRID_ID@\"); grid.fireEvent(\"navigatetoattach\", \"{2}\");'><B>{1}</B></a>", S._S("Table"), tableMetaRel.DisplayName, relValue);
                            else
                                sb.AppendFormat("{0}: <a href=\"#\" onclick='var grid = Ext.getCmp(\"@GRID_ID@\"); grid.fireEvent(\"navigatetootherrecord\", \"{2}\", \"{3}\");'><B>{1}</B></a>", S._S("Table"), tableMetaRel.DisplayName, 
                                    tableRefRel, relValue);
                            if (string.IsNullOrEmpty(sDisplayValue)) break;

                            if (tableMetaRel.DisplayFieldRef != null)
                            {
                                //Security for relationship views has already been checked in AuditHistoryTableMetadata.GetGroupAuditedRelationshipsKeys
                                IFieldMetaData relationshipDisplayFieldMeta = tableMetaRel.Fields[tableMetaRel.DisplayFieldRef];
                                if (relationshipDisplayFieldMeta.DisplayName != null)
                                    sb.Append("<BR>" + relationshipDisplayFieldMeta.DisplayName);
                                else
                                    sb.Append("<BR>" + S._S("Record", context.GetHttpContext().Request));
                            }
                            else
                                sb.Append("<BR>" + S._S("Record", context.GetHttpContext().Request));
                            sb.Append(": <B>" + System.Web.HttpUtility.HtmlEncode(sDisplayValue) + "</B>");
                            break;
                        }
                    }

                    return sb.ToString();
                }
                else
                {
                    List<IFieldMetaData> changedFields = AuditHistoryTableMetadata.GetGroupAuditedFields(tableMeta, context);
                    foreach (IFieldMetaData field in changedFields)
                    {
                        string changeFieldValue       = AuditHistoryTableMetadata.GetChangeFieldName(field.FieldName);
                        string sIsChanged             = values.GetStringValue(changeFieldValue, null);
                        string oldFieldValue          = AuditHistoryTableMetadata.GetOldFieldName(field.FieldName);
                        string? sOldValue             = GetCalcDescriptionFieldValue(values, oldFieldValue, field.DataType);
                        if (!string.IsNullOrEmpty(sIsChanged) && sIsChanged != "false")
                        {
                            if (sb.Length > 0)
                                sb.Append("<BR>");

                            string? sNewValue = GetCalcDescriptionFieldValue(values, field.FieldName, field.DataType);

                            if (eventType != AuditEventType.Insert)
                            {
                                sb.Append("<B>[" + field.DisplayName + "]</B>" + S._S(" changed ", context.GetHttpContext().Request));
                                if (!string.IsNullOrEmpty(sOldValue))
                                    sb.Append(S._S(" from ", context.GetHttpContext().Request) + "<B>[" + sOldValue + "]</B>" );
                                sb.Append(S._S(" to ", context.GetHttpContext().Request) + "<B>[" + sNewValue + "]</B>");
                                
                                if (string.Compare(sNewValue, sOldValue, StringComparison.InvariantCulture) == 0)
                                    sb.Append(" Html format has been changed.");
                            }
                            else
                                sb.Append("<B>[" + field.DisplayName + "]</B>" + S._S(" set up to ", context.GetHttpContext().Request) + "<B>[" + sNewValue + "]</B>");
                        }
                    }

                    return sb.ToString();
                }
            }
        }

        private static string? GetCalcDescriptionFieldValue(IFieldResolver values, string fieldName, DBDataType fieldType)
        {
            object? oValue = values.GetValue(fieldName, null);
            if (oValue == null)
                return null;
            if (fieldType == DBDataType.Time || fieldType == DBDataType.Date || fieldType == DBDataType.DateTime)
            {
                DateTime dtValue = (DateTime)DBDataTypeConversion.ConvertValueToTypeNoContext(DBDataType.DateTime, oValue);
                dtValue = (DateTime)DBDataTypeConversion.StandardizeDateTimeValue(fieldType, dtValue);
                TimeSpan scriptTimespan = dtValue.Subtract(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc));
                string typePrefix = fieldType switch
                {
                    DBDataType.Date => "@date@",
                    DBDataType.Time => "@time@",
                    DBDataType.DateTime => "@datetime@",
                    _ => throw new ArgumentOutOfRangeException(nameof(fieldType))
                };
                return typePrefix + "(" + scriptTimespan.TotalMilliseconds.ToString() + ")";
            }

            return System.Web.HttpUtility.HtmlEncode(StripHtmlTags(values.GetStringValue(fieldName, null)));
        }

        #endregion

        internal static string GetObjectTableRef(ISessionContext context, ITableMetaData tableMeta, string objectId, IConnection? outerConnection = null)
        {
            string sTableRef = tableMeta.TableRef;
            if (tableMeta.IsGroupBase())
            {
                using var q = new Query();
                q.AddTable(tableMeta.TableName);
                q.AddField(tableMeta.TypeSelectorFieldRef);
                q.AddWhere(r => r.tf["RecId"] == (DataValue)objectId);
                IConnection conn = outerConnection ?? new Connection(context);
                try
                {
                    q.Connection = conn;
                    sTableRef += q.Select(r => r.tf[tableMeta.TypeSelectorFieldRef].GetString()).SingleOrDefault();
                }
                finally
                {
                    if (outerConnection == null)
                        conn.Close();
                }
            }
            return sTableRef;
        }
    }
}
