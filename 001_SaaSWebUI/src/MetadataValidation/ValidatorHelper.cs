/*
 * Checks that stored JSON definitions deserialize into a given type T. Each VerifyJson overload
 * reduces its input to pairs of key and JSON text and hands them to the single-string version.
 * That version reports each definition that fails to deserialize as a
 * CannotDeserialiseJsonDefinition message, tagged with the caller's mode, type, subtype, table
 * reference and table name.
 */
using System.Collections.Generic;
using DataLayer;
using DataLayer.Common;

namespace SaaS.WebUI.MetadataValidation
{
    public class ValidatorHelper
    {
        /// <summary>
        /// Each dictionary key is used as the record's identifier and each value as its JSON. The
        /// results keep the dictionary's enumeration order.
        /// </summary>
        public static List<MessageLog> VerifyJson<T>(Dictionary<string, string> sourceList, BatchModeEnum batchModeEnum, MetaDataTypeEnum metaDataTypeEnum, MetadataSubTypeEnum metadataSubType, string tableRef, string tableName)
        {
            var messageLogs = new List<MessageLog>();
            foreach (var keyValue in sourceList)
            {
                messageLogs.AddRange(VerifyJson<T>(keyValue.Key, keyValue.Value, batchModeEnum, metaDataTypeEnum, metadataSubType, tableRef, tableName));
            }
            return messageLogs;
        }

        /// <summary>
        /// The key comes from the column named by keyFieldName, but the JSON is always read from a
        /// column named "Definition", so the query must select both.
        /// </summary>
        public static List<MessageLog> VerifyJson<T>(Query sourceQuery, string keyFieldName, BatchModeEnum batchModeEnum, MetaDataTypeEnum metaDataTypeEnum, MetadataSubTypeEnum metadataSubType, string tableRef, string tableName)
        {
            var messageLogs = new List<MessageLog>();
            foreach (var item in sourceQuery)
            {
                var keyName = item.tf[keyFieldName].FetchString();
                var json = item.tf["Definition"].FetchString();
                
                messageLogs.AddRange(VerifyJson<T>(keyName, json, batchModeEnum, metaDataTypeEnum, metadataSubType, tableRef, tableName));
            }
            return messageLogs;
        }

        /// <summary>
        /// Returns an empty list when the JSON deserializes, or exactly one message when it does
        /// not.
        /// </summary>
        public static List<MessageLog> VerifyJson<T>(string keyName, string jsonDefinition, BatchModeEnum batchModeEnum, MetaDataTypeEnum metaDataTypeEnum, MetadataSubTypeEnum metadataSubType, string tableRef, string tableName)
        {
            List<MessageLog> messageLogs = new List<MessageLog>();
            try
            {
                // The deserialized object is discarded, because only the success or failure of
                // deserializing matters.
                JsonReadWrite.JsonSerializer.Instance.Deserialize(jsonDefinition, typeof(T));
            }
            catch (System.Exception)
            {
                // Any exception counts as a failure, and its detail is not kept. The replacement
                // values give the message text its "name" and "table" parameters.
                messageLogs.Add(new MessageLog()
                {
                    BORef = tableRef,
                    BatchMode = batchModeEnum,
                    MetadataType = metaDataTypeEnum,
                    MetadataSubType = metadataSubType,
                    TableName = tableName,
                    TableIdValue = keyName,
                    ExceptionMessageEnum = MessageEnum.CannotDeserialiseJsonDefinition,
                    ReplacementValues = new MessageParameters { { "name", keyName }, { "table", tableName } }
                });
            }
            return messageLogs;
        }
    }
}
