/*
 * Records metadata changes in two ways: ChangeLog entries built from a diff of standardized XML,
 * and rows in the metadata history table. The constructor that takes metadata objects captures the
 * old definition as JSON and the new one as standardized XML. It does this only when the type info
 * enables change logging, and WriteToChangeLog depends on both. The constructor that takes a raw
 * type reads the stored definition from the database with an update lock, so that logger must
 * exist before the new definition is saved. GetOldDefinition fills a missing old definition
 * lazily, and LogInsert, LogUpdate and LogDelete all end in one history-row insert.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using ServiceManager.JsonReadWrite;
using JsonReadWrite;
using SaaS.Shared.ExceptionHandling;
using Bradalin.Shared.TypedExceptions;
using SaaS.Shared.Extensions;
using ServiceManager.MetaDataDefinition;
using ServiceManager.MetaDataDefinition.Attributes;
using ServiceManager.MetaDataDefinition.Revisions.R1;
using ServiceManager.MetaDataDefinition.Revisions.R1.ReadOnly;
using MetaDataDefinition;
using MetaDataDefinition.Attributes;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.StandardizedMetadata;
using DataLayer.Revisions.Core;
using DataLayer.Revisions.R1;
using Bradalin.Shared.TypedExceptions.DataLayer;

namespace DataLayer
{
    public class MetaDataChangeLogger : MetaDataBaseLogger
    {
        private readonly string _objectType;
        /// <summary>
        /// Not readonly, because GetOldDefinition may fill it after construction.
        /// </summary>
        private string _oldDefinition;
        private readonly string _newDefinition;
        private readonly bool _isChangeLogged;
        private readonly string _id;
        private readonly string _parentEntityName;
        /// <summary>
        /// Stays null unless change logging is enabled for the type.
        /// </summary>
        private readonly XElement _newStandardElement;
        /// <summary>
        /// Set only by the first constructor, so the second one never triggers the lazy read in
        /// GetOldDefinition.
        /// </summary>
        private readonly Type _type;

        public MetaDataChangeLogger(MetaTypeInfo typeInfo, IReadOnlyMetaData meta, IReadOnlyMetaData oldMeta, string newDefinition, ISessionContext session, IConnection connection)
            : base(session.LoginID(), session.SessionId(), connection)
        {
            _id = meta.Id;
            _type = meta.GetType();
            _objectType = typeInfo.Table;
            _newDefinition = newDefinition;
            _parentEntityName = GetParentEntityName(meta, typeInfo);
            // When this is false, _oldDefinition and _newStandardElement stay null and
            // WriteToChangeLog returns at once.
            _isChangeLogged = typeInfo.ToLogChangeLog();
            if (_isChangeLogged)
            {
                // Stored here as JSON of the old object, whereas the other paths store the raw
                // Definition column text; ReportChange writes whichever was captured.
                _oldDefinition = JsonObject.ObjectToJson(oldMeta);
                _newStandardElement = MetadataStandardizer.NativeToStandard(meta);
            }
        }

        public MetaDataChangeLogger(Type type, string entityName, string parentEntityName, string userId, string sessionId, string newDefinition, IConnection conn)
            : base(userId, sessionId, conn)
        {
            string objectType = GetMetaTableName(type);
            _objectType = objectType;
            _id = entityName;
            _parentEntityName = parentEntityName;

            // _id must already be set, because CreateDefaultWhereClause splits it immediately.
            Expression<Func<Record, bool>> rowFilter = CreateDefaultWhereClause(type);
            // Uses the Update lock type, while the lazy read in GetOldDefinition uses Default.
            this.GetCurrentDefinition(objectType, rowFilter, out _oldDefinition, QuerySyntax.LockType.Update);
            _newDefinition = newDefinition;
        }

        public bool IsLoggable
        {
            get
            {
                return _isChangeLogged;
            }
        }

        public void WriteToChangeLog(SourceInfo sourceInfo, IReadOnlyMetaData oldMeta, IConnection connection)
        {
            // Logs nothing when the type is not change-logged or there is no previous object.
            if (!_isChangeLogged || oldMeta == null) return;

            XElement oldElement = MetadataStandardizer.NativeToStandard(oldMeta);
            // Both trees get the same pluralized wrapper and lose their audit columns, so a change
            // only in audit fields yields no diff.
            var name = _newStandardElement.Name.ToString().Pluralize();
            var newElement = new XElement(name, _newStandardElement.TrimElements(DataAccess.AuditColumns));
            var oldElement2 = new XElement(name, oldElement.TrimElements(DataAccess.AuditColumns));
            // For BrandingOptions the logo image is dropped from both trimmed copies, so a logo
            // change alone is not logged. The full definitions below still contain it because they
            // come from the untrimmed elements.
            if (this._type == typeof(BrandingOptions))
            {
                var element = oldElement2.XPathSelectElement(@"./Branding/LogoImage");
                if (element != null)
                    element.Remove();
                var element2 = newElement.XPathSelectElement(@"./Branding/LogoImage");
                if (element2 != null)
                    element2.Remove();
            }
            var oldDefinition = oldElement.ToString();
            var newDefinition = this._newStandardElement.ToString();
            var diff = newElement.Compare(oldElement2);
            // An entry is written only when the diff's first child element has child elements of
            // its own. An empty first element means no field-level change.
            if (diff != null && diff.Elements().First().HasElements)
            {
                // Removes index updates that only reorder the included fields before the diff is
                // stored.
                diff = ProcessReorderingOfIncludedFieldsInIndex(diff);
                var changeLog = new ChangeLog
                {
                    OperationType = "U",
                    ObjectType = _newStandardElement.Name.ToString(),
                    EntityName = _id,
                    OldDefinition = oldDefinition,
                    NewDefinition = newDefinition,
                    Diff = diff.ToString(),
                    SourceChangeId = sourceInfo.SourceChangeId,
                    ToPublish = sourceInfo.ToPublish,
                    ParentEntityName = _parentEntityName,
                    BusinessObject = newElement.ReadBusinessObject(),
                    TxLinkRecId = sourceInfo.TxId
                };
                ChangeLogger.Log(connection, changeLog);
            }
        }

        /// <summary>
        /// The lazy read happens only for the first constructor when logging was off for the type.
        /// It returns null when no stored row matches.
        /// </summary>
        public string GetOldDefinition()
        {
            if (_oldDefinition == null && _type != null)
            {
                Expression<Func<Record, bool>> rowFilter = CreateDefaultWhereClause(_type);
                this.GetCurrentDefinition(_objectType, rowFilter, out _oldDefinition, QuerySyntax.LockType.Default);
            }
            return _oldDefinition;
        }

        public void LogInsert()
        {
            ReportChange(OP_TYPE_INSERT);
        }

        public void LogUpdate()
        {
            ReportChange(OP_TYPE_UPDATE);
        }

        public void LogDelete()
        {
            ReportChange(OP_TYPE_DELETE);
        }

        /// <summary>
        /// Reads the parent reference through reflection. It returns null when no field name is
        /// configured, the property does not exist, or its value is not a string.
        /// </summary>
        private static string GetParentEntityName(IReadOnlyMetaData value, MetaTypeInfo typeInfo)
        {
            if (!string.IsNullOrEmpty(typeInfo.ParentReferenceField) && value.GetType().GetProperty(typeInfo.ParentReferenceField) is { } parentReferenceField)
            {
                return parentReferenceField.GetValue(value, null) as string;
            }
            return null;
        }

        /// <summary>
        /// Validation list definitions match RecId against the whole _id. Other types split _id
        /// with Meta.GetId and match one or two id fields. For example, with two id fields and
        /// parts ["A","B"], the filter is field1 == "A" &amp;&amp; field2 == "B". Missing parts
        /// compare as null, and zero or more than two id fields throw.
        /// </summary>
        private Expression<Func<Record, bool>> CreateDefaultWhereClause(Type type)
        {
            if (typeof(IValidationListDefinition).IsAssignableFrom(type))
            {
                return r => r.tf["RecId"] == _id;
            }
            var idFields = GetIdFields(type);
            var ids = Meta.GetId(_id);
            var firstId = (ids != null && ids.Length >= 1) ? ids[0] : null;
            var secondId = (ids != null && ids.Length >= 2) ? ids[1] : null;
            if (idFields.Length == 1)
            {
                return r => r.tf[idFields[0]] == firstId;
            }
            if (idFields.Length == 2)
            {
                return r => r.tf[idFields[0]] == firstId && r.tf[idFields[1]] == secondId;
            }
            throw new ApplicationException("Please contact software vendor to address this issue.");
        }

        /// <summary>
        /// IMetaData types with a MetaDataTypeAttribute declared on the type itself give IdField,
        /// plus SecondIdField when it is non-empty. All other types fall back to
        /// IdAttribute.GetIdField.
        /// </summary>
        private static string[] GetIdFields(Type type)
        {
            if (typeof(IMetaData).IsAssignableFrom(type))
            {
                var attrs = type.GetCustomAttributes(typeof(MetaDataTypeAttribute), false);
                if (attrs.Length > 0)
                {
                    var attr = (MetaDataTypeAttribute)attrs[0];
                    if(!string.IsNullOrEmpty(attr.SecondIdField))
                    {
                        return new string[] { attr.IdField, attr.SecondIdField };
                    }
                    return new string[] { attr.IdField };
                }
            }

            return IdAttribute.GetIdField(type).ToArray();
        }

        /// <summary>
        /// Selects only the Definition column. SingleOrDefault yields null when no row matches and
        /// throws when more than one does.
        /// </summary>
        private void GetCurrentDefinition(string tableName, Expression<Func<Record, bool>> whereClause, out string oldDefintion, QuerySyntax.LockType queryLock = QuerySyntax.LockType.Update)
        {
            using (var query = new Query())
            {
                query.Connection = Conn;
                query.Lock = queryLock;
                query.AddTable(tableName);
                query.AddField(MetaDataFieldNames.Definition);
                query.AddWhere(whereClause);
                oldDefintion = query.Select(m => m.tf[MetaDataFieldNames.Definition].FetchString()).SingleOrDefault();
            }
        }

        private void ReportChange(string operationType)
        {
            // The old definition comes from GetOldDefinition, so this call may trigger a database
            // read.
            ReportChange(Id, UserId, SessionId, DBRevision, _objectType, operationType, GetEntityNameForLog(_id, _parentEntityName), GetOldDefinition(), _newDefinition, Conn);
        }

        /// <summary>
        /// For example, entity "Field1" with parent "Table#" becomes "Field1 (Table#)".
        /// "Table#Field1" stays as it is, because it already starts with "Table" once the trailing
        /// '#' is trimmed.
        /// </summary>
        private static string GetEntityNameForLog(string entityName, string parentEntityName)
        {
            if (!string.IsNullOrEmpty(parentEntityName) && !entityName.StartsWith(parentEntityName.TrimEnd('#')))
            {
                return entityName + GetObjectIdentifyingSuffix(parentEntityName);
            }
            return entityName;
        }

        private XElement ProcessReorderingOfIncludedFieldsInIndex(XElement element)
        {
            XmlDocument document = new XmlDocument();
            document.PreserveWhitespace = true;
            // DisableFormatting keeps indentation out of the text. Under PreserveWhitespace,
            // indentation would become whitespace nodes and keep emptied elements looking
            // non-empty.
            document.LoadXml(element.ToString(SaveOptions.DisableFormatting));
            string xpath = @"//Indexes/Updates/Index/Updates/Fields";
            var nodes = document.SelectNodes(xpath);
            for (int i = 0; i < nodes.Count; i++)
            {
                if (nodes[i].HasChildNodes)
                {
                    for (int j = 0; j < nodes[i].ChildNodes.Count; j++)
                    {
                        if (nodes[i].ChildNodes[j].Name == "Updates")
                        {
                            XmlNode current = nodes[i].ChildNodes[j];
                            XmlNode node2 = nodes[i].ChildNodes[j].ParentNode;
                            if (IsIncludedFieldsReordered(current))
                            {
                                node2.RemoveChild(current);
                                // Steps back one place, because removing the child shifts the
                                // later siblings down.
                                j--;
                            }
                        }
                    }
                }
            }
            // Walks the path upward one step at a time: Fields, Updates, Index, Updates, then
            // Indexes. The loop stops at "/". Each level drops nodes left childless, deepest
            // first, so emptiness spreads to the ancestors.
            for (; xpath.LastIndexOf("/") > 0; xpath = xpath.Substring(0, xpath.LastIndexOf("/")))
            {
                XmlNodeList list2 = document.SelectNodes(xpath);
                for (int j = 0; j < list2.Count; j++)
                {
                    if (!list2[j].HasChildNodes)
                    {
                        RemoveElement(list2[j]);
                    }
                }
            }
            return XElement.Parse(document.OuterXml, LoadOptions.PreserveWhitespace);
        }

        /// <summary>
        /// Collects the text of every First and every Second node. It is true when each First value
        /// appears among the Second values and the counts match, so [A,B] against [B,A] counts as a
        /// pure reordering while [A,B] against [A,C] does not.
        /// </summary>
        private bool IsIncludedFieldsReordered(XmlNode node)
        {
            List<string> current = new List<string>();
            List<string> list2 = new List<string>();
            XmlDocument document = new XmlDocument();
            document.LoadXml(node.OuterXml);
            XmlNodeList list3 = document.SelectNodes("//First");
            for (int i = 0; i < list3.Count; i++)
            {
                current.Add(list3[i].InnerText);
            }
            XmlNodeList list4 = document.SelectNodes("//Second");
            for (int i = 0; i < list4.Count; i++)
            {
                list2.Add(list4[i].InnerText);
            }
            return current.All(new Func<string, bool>(list2.Contains)) && (current.Count == list2.Count);
        }

        private void RemoveElement(XmlNode current)
        {
            current.ParentNode.RemoveChild(current);
        }

        private static void ReportChange(string recId, string userId, string sessionId, string dbRevision, string objectType, string operationType, string entityName, string oldDefinition, string newDefinition, IConnection conn)
        {
            // Smoke-test connections skip the insert entirely.
            if (conn.Mode == ExecutionMode.SmokeTest)
            {
                return;
            }
            using (var insert = new Insert("Bradalin_ops_metadata_history"))
            {
                insert.Connection = conn;
                insert.SetValue("RecId", recId);
                insert.SetValue("UserId", userId);
                insert.SetValue("SessionId", sessionId);
                insert.SetValue(metaDBRevisionDBRevisionFieldName, dbRevision);
                insert.SetValue("ObjectType", objectType);
                // The timestamp is taken in UTC at insert time.
                insert.SetValue("OperationDateTime", DateTime.UtcNow);
                insert.SetValue("OperationType", operationType);
                insert.SetValue("EntityName", entityName);
                insert.SetValue("OldDefinition", oldDefinition);
                insert.SetValue("NewDefinition", newDefinition);
                insert.Execute();
            }
        }

        private static string GetMetaTableName(Type type)
        {
            if (typeof(IReadOnlyMetaData).IsAssignableFrom(type))
            {
                // Types that implement IReadOnlyMetaData take TableName from
                // MetaDataTypeAttribute, inherited attributes included. Other types are looked up
                // in the map returned by MetaDBMaintain.GetTypeTables.
                return ((MetaDataTypeAttribute)type.GetCustomAttributes(typeof(MetaDataTypeAttribute), true).FirstOrDefault()).TableName;
            }
            else if (MetaDBMaintain.GetTypeTables().TryGetValue(type, out var tableName))
            {
                return tableName;
            }
            throw new Exception(S._S("MetaData change log: metadata type is absent from the list of all metadata types: {0}", type));
        }

        /// <summary>
        /// Column names of the metadata history table; the static ReportChange writes the same
        /// names as literals.
        /// </summary>
        public static class MetaDataChangeFieldNames
        {
            public const string RecId = "RecId";
            public const string UserId = "UserId";
            public const string SessionId = "SessionId";
            public const string DBRevision = "DBRevision";
            public const string ObjectType = "ObjectType";
            public const string OperationDateTime = "OperationDateTime";
            public const string OperationType = "OperationType";
            public const string EntityName = "EntityName";
            public const string EntityName1 = "EntityName1";
            public const string OldDefinition = "OldDefinition";
            public const string NewDefinition = "NewDefinition";
        }
        public static class MetaDataFieldNames
        {
            /// <summary>
            /// The column that GetCurrentDefinition reads as the stored definition.
            /// </summary>
            public const string Definition = "Definition";
            public const string Revision = "Revision";
        }

        public static string GetObjectIdentifyingSuffix(string parentObjectRef)
        {
           // For example, "Orders" becomes " (Orders)", with a leading space.
           return  $" ({parentObjectRef})";
        }
    }
}
