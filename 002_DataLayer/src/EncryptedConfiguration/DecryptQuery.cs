/*
 * Decrypts password fields as a query's results are read. Both constructors register the instance
 * as the decryptor the base query holds, and AttachDecryptor runs for each field value. For each
 * value it resolves the field's metadata, through a table alias for qualified names like
 * "GenericContact.FName" or by scanning the query's tables for a bare name. It then attaches a
 * callback that decrypts with the connection's ApplicationID as the tenant id. Three per-instance
 * dictionaries cache field, alias and table lookups, misses included, so each distinct name is
 * resolved at most once per cache.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Http;

namespace DataLayer.EncryptedConfiguration
{
    public class DecryptQuery : Query, IObjectDataValueDecryptor
    {
        /// <summary>
        /// Keyed by the field name exactly as the query supplied it, so "FName" and
        /// "GenericContact.FName" are separate entries; a null value records that no metadata was
        /// found.
        /// </summary>
        private readonly Dictionary<string, MetaDataDefinition.Revisions.R1.ReadOnly.IFieldMetaData> _fieldMetadata = new Dictionary<string, MetaDataDefinition.Revisions.R1.ReadOnly.IFieldMetaData>();
        private readonly Dictionary<string, MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData> _tableMetadata = new Dictionary<string, MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData>();
        /// <summary>
        /// Keyed by the alias or table name taken from the part of a qualified field name before
        /// the last dot; a null value records an alias that matched no table.
        /// </summary>
        private readonly Dictionary<string, MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData> _aliasTableMetadata = new Dictionary<string, MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData>();

        public DecryptQuery(ObjectTableMap objectTableMap = null)
            : base(objectTableMap)
        {
            // The second constructor, which also takes an existing Query, registers the instance
            // the same way.
            _objectDataValueDecryptor = this;
        }

        public DecryptQuery(Query q, ObjectTableMap objectTableMap = null)
            : base(q, objectTableMap)
        {
            _objectDataValueDecryptor = this;
        }

        public void AttachDecryptor(QuerySyntax.Field field, ObjectDataValue dataValue)
        {
            // Without an ApplicationID there is no tenant to fetch a key for, so values are left
            // as stored and no metadata is read.
            if (string.IsNullOrEmpty(Connection.ApplicationID))
            {
                return;
            }

            var metadata = GetFieldMetaData(field.ResultName);

            // Unknown fields and every data type other than PASSWORD get no decryptor.
            if (metadata == null || metadata.DataType != MetaDataDefinition.DBDataType.PASSWORD)
            {
                return;
            }

            // The lambda reads Connection.ApplicationID each time it runs, not when it is
            // attached; the tenant key comes through EncryptionController's cached lookup.
            dataValue.AttachDecryptor(data => EncryptionController.Instance.Decrypt(data, Connection.ApplicationID));
        }

        private MetaDataDefinition.Revisions.R1.ReadOnly.IFieldMetaData GetFieldMetaData(string fieldName)
        {
            // query for fieldName may or may not be fully qualified (e.g., Where(f => f["FName"] == "Abcd1234")
            // or Where(f => f["GenericContact.FName"] == "Abcd1234").  When deserialization of mongo document occurs in
            // ObjectRecord.CreateObjectRecord, the dictionary callback is assigned for a ObjectDataValue if the applicationId isn't empty
            // and the field is password.
            if (_fieldMetadata.ContainsKey(fieldName))
            {
                return _fieldMetadata[fieldName];
            }

            MetaDataDefinition.Revisions.R1.ReadOnly.IFieldMetaData field = null;

            if (fieldName.Contains("."))
            {
                // Splits at the last dot: "GenericContact.FName" gives alias "GenericContact" and
                // field "FName", while "A.B.C" gives alias "A.B" and field "C".
                var index = fieldName.LastIndexOf(".", System.StringComparison.CurrentCulture);
                var tableAlias = fieldName.Substring(0, index);
                var fieldAlias = fieldName.Substring(index + 1);

                var tableMetaData = GetTableMetaDataByAlias(tableAlias);

                if (tableMetaData != null && tableMetaData.Fields.ContainsKey(fieldAlias))
                {
                    field = tableMetaData.Fields[fieldAlias];
                }
            }
            else
            {
                // For a bare name the query's tables are tried in order and the first whose
                // metadata defines the field wins, so a name present in two joined tables resolves
                // to the earlier one.
                foreach (var table in Tables)
                {
                    var tableMetaData = GetTableMetaDataByName(table.TableName);

                    if (tableMetaData != null && tableMetaData.Fields.ContainsKey(fieldName))
                    {
                        field = tableMetaData.Fields[fieldName];
                        break;
                    }
                }
            }

            // Misses are cached too; the ContainsKey check above keeps Add from meeting a
            // duplicate key, which would throw.
            _fieldMetadata.Add(fieldName, field);
            return field;
        }

        private MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData GetTableMetaDataByAlias(string alias)
        {
            if (_aliasTableMetadata.ContainsKey(alias))
            {
                return _aliasTableMetadata[alias];
            }

            MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData table = null;

            foreach (var tableMap in Tables)
            {
                // An alias matches either a table's Alias or its TableName, compared ordinally and
                // case-sensitively; the first matching entry in Tables is used.
                if ((tableMap.Alias != null && tableMap.Alias.Equals(alias)) || (tableMap.TableName != null && tableMap.TableName.Equals(alias)))
                {
                    // Metadata is read by TableName with "#" appended, even when the match was on
                    // Alias.
                    table = ReadMetadataBasedOnConnection(tableMap.TableName + "#");
                    break;
                }
            }

            _aliasTableMetadata.Add(alias, table);
            return table;
        }

        private MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData GetTableMetaDataByName(string name)
        {
            // Null or empty names return null without being cached or read.
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            if (_tableMetadata.ContainsKey(name))
            {
                return _tableMetadata[name];
            }

            var table = ReadMetadataBasedOnConnection(name + "#");
            _tableMetadata.Add(name, table);
            return table;
        }

        private MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData ReadMetadataBasedOnConnection(string tableName)
        {
            // Each registry read gets a fresh context wrapping the query's Connection; no language
            // is passed, so the read runs as "en-US".
            var anonymousSessionContext = new QueryConnectionSessionContext(Connection);
            return Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData>(tableName, anonymousSessionContext, Connection);
        }

        /// <summary>
        /// anonymous session context is used only to read MD
        /// </summary>
        private class QueryConnectionSessionContext : ISessionContext
        {
            /// <summary>
            /// LoginID, ApplicationID, CurrentRole and SessionId read this connection each time
            /// they are called.
            /// </summary>
            public IConnection Connection { get; }
            private const string DefaultLanguageId = "en-US";
            private readonly string _languageId;

            public QueryConnectionSessionContext(IConnection connection, string languageId = null)
            {
                Connection = connection;
                // A null or empty language falls back to "en-US"; LanguageId, LanguagePack and
                // DefaultLanguagePack all return this one value.
                _languageId = string.IsNullOrEmpty(languageId) ? DefaultLanguageId : languageId;
            }

            public string LoginID() => Connection.LoginID;

            public string ApplicationID() => Connection.ApplicationID;

            public string CurrentRole() => Connection.CurrentRole;

            public string StagingAreaID() => throw new System.NotImplementedException();

            public string SessionId() => Connection.SessionID;

            public string SessionKey() => throw new System.NotImplementedException();

            public string SessionExpire() => throw new System.NotImplementedException();

            public int SessionTZOffset() => throw new System.NotImplementedException();

            public string LanguageId() => _languageId;

            public string NativeLanguageId() => throw new System.NotImplementedException();

            /// <summary>
            /// For the Query class, this is equivalent to LanguageId.
            /// </summary>
            public string DefaultLanguagePack() => _languageId;


            public string ServerURL() => throw new System.NotImplementedException();

            public string SurveyURL() => throw new System.NotImplementedException();

            public DataLayer.SessionPerks SessionPerks() => throw new System.NotImplementedException();

            public string SsoLoginId() => throw new System.NotImplementedException();
            
            public string AuthProviderName() => throw new System.NotImplementedException();
            
            public string SsoSessionIndex() => throw new System.NotImplementedException();

            public string LanguagePack() => _languageId;

            public bool IsDefaultLanguagePack() => true;

            public System.TimeZoneInfo Timezone()
            {
                throw new System.NotImplementedException();
            }

            public string TimezoneName() => throw new System.NotImplementedException();


            public string Host() => throw new System.NotImplementedException();

            /// <summary>
            /// No HTTP request is tied to this context, so it returns null.
            /// </summary>
            public HttpContext GetHttpContext() => null;
        }
    }
}
