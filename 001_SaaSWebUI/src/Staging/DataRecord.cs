/*
 * Represents one table row for transfer. DataRecord holds a table name and column values in an
 * AsmxDictionary, and gets its Id, JoinId, business object references and definition from
 * TableSpecificFunctions. Equality depends only on table name and Id. ClientDataRecord adds the
 * references and a JSON form of the definition. CompressedDataRecord rebuilds a DataRecord from a
 * gzip-compressed JSON array of entries, one of which supplies the definition.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Xml.Serialization;
using ServiceManager.DataLayer;
using JsonReadWrite;
using System.Linq;
using System.IO;
using System.IO.Compression;
using DataLayer;

namespace SaaS.WebUI.Staging
{
    /// <summary>
    /// This structure contains all the information needed to track records between two databases.
    /// </summary>
    [Serializable]
    [XmlInclude(typeof(Guid))] // necessary because Guids wind up in the dictionary as a value
    public class DataRecord : IEquatable<DataRecord>
    {
        public DataRecord()
        {

        }
        public DataRecord(string tableName, IDictionary<string, object> record)
        {
            TableName = tableName;
            // Values are copied into a new AsmxDictionary, so later changes to the caller's
            // dictionary do not reach this record. A null dictionary stays null.
            Record = record == null ? null : new AsmxDictionary<string, object>(record);
        }

        public DataRecord(string tableName, IDictionary<string, object> record, ISessionContext context, IConnection connection)
            : this(tableName, record)
        {
            SetDefinition(context, connection);
        }

        public string TableName { get; set; }
        /// <summary>
        /// Recomputed from TableName and Record on every read. The empty setter lets serializers
        /// that need a public setter write the value, and anything assigned is discarded.
        /// </summary>
        public string Id { get { return TableSpecificFunctions.RecordId(TableName, Record); } set { } }
        public string JoinId { get { return TableSpecificFunctions.SourceTargetJoinId(TableName, Record); } set { } }
        public AsmxDictionary<string, object> Record { get; set; }

        public IEnumerable<string> GetBusinessObjectReferences()
        {
            return TableSpecificFunctions.BusinessObjectReferences(this);
        }

        /// <summary>
        /// Contains RecordType-specific definition information for the DataRecord. 
        /// Will be: Table, StagingArea_<name of tenant database>, Entity, or Relationship, based on the TableName.
        /// </summary>
        [XmlIgnore]
        public object ClrDefinition { get; set; }

        void SetDefinition(ISessionContext context, IConnection connection)
        {
            ClrDefinition = TableSpecificFunctions.GetDefinition(this, context, connection);
        }

        public override bool Equals(object obj)
        {
            var id = obj as DataRecord;
            return id != null && Equals(id);
        }

        public override int GetHashCode()
        {
            // Uses the same two fields as Equals. TableName and Id must both be non-null, or this
            // throws.
            return TableName.GetHashCode() ^ Id.GetHashCode();
        }

        public bool Equals(DataRecord other)
        {
            // other must not be null, which Equals(object) checks before calling here. Both table
            // names and Ids compare case-sensitively.
            return TableName == other.TableName && Id == other.Id;
        }
    }

    public class ClientDataRecord : DataRecord
    {
        ///<remarks>For the client --> localhost link</remarks>
        public ClientDataRecord(DataRecord record, object clrDefinition)
        {
            this.TableName = record.TableName;
            // The source's dictionary is shared, not copied, so edits made through either record
            // show in both.
            this.Record = record.Record;
            this.ClrDefinition = clrDefinition;
        }

        public ClientDataRecord()
        {
        }

        public string[] BusinessObjectReferences
        {
            get { return GetBusinessObjectReferences().ToArray(); }
            set { }
        }

        public string Definition
        {
            // Serializes ClrDefinition to JSON on every read. Assigned values are ignored, as with
            // BusinessObjectReferences.
            get { return JsonObject.ObjectToJson(this.ClrDefinition); }
            set { }
        }
    }

    public class CompressedDataRecord
    {
        public string TableName { get; set; }
        public byte[] RecordJsonCompressed { get; set; }

        public DataRecord ToDataRecord()
        {
            const string serverFullDefinitionSerializedJson = "FullDefinition";

            // The gunzipped UTF-8 text is split into top-level objects, and each object is read as
            // one key/value entry.
            var json = Decompress(RecordJsonCompressed);
            var kvps = ParseJsonArrayElements(json)
                .Select(jsonKeyValuePair => JsonObject.JsonToObject<AsmxDictionaryEntry<string, object>>(jsonKeyValuePair))
                .ToArray();
            // First throws when no entry has exactly the key FullDefinition, so every payload must
            // carry one.
            var fullDefn = kvps.Where(kvp => kvp.Key == serverFullDefinitionSerializedJson).First();
            var dictionary = new AsmxDictionary<string, object>(kvps);

            var record = new DataRecord(TableName, dictionary);
            // The definition is deserialized while the FullDefinition entry is still in Record.
            // Only afterwards is that entry dropped from the columns.
            record.ClrDefinition = TableSpecificFunctions.DeserializeDefinition(record);
            record.Record.Entries = record.Record.Entries.Where(kvp => kvp.Key != serverFullDefinitionSerializedJson).ToList();

            return record;
        }

        /// <summary>
        /// Splits a JSON array into the text of its top-level objects by tracking brace depth.
        /// Characters outside any object, such as brackets, commas and whitespace, are dropped.
        /// Braces inside strings do not count, and an escaped quote does not end a string. For
        /// example, [{"Key":"a","V":"}"},{"Key":"b"}] yields two object strings.
        /// </summary>
        private IEnumerable<string> ParseJsonArrayElements(string jsonArray)
        {
            var b = new StringBuilder();
            int objectDepth = 0;
            bool inString = false, escaped = false;
            foreach (var c in jsonArray)
            {
                if (inString)
                {
                    b.Append(c);
                    if (escaped)
                        escaped = false;
                    else if (c == '\\')
                        escaped = true;
                    else if (c == '"')
                        inString = false;
                    continue;
                }
                switch (c)
                {
                    case '{':
                        objectDepth++;
                        b.Append(c);
                        break;
                    case '}':

                        b.Append(c);
                        if (--objectDepth == 0)
                        {
                            yield return b.ToString();
                            b = new StringBuilder();
                        }
                        break;
                    default:
                        if (objectDepth > 0)
                        {
                            b.Append(c);
                            // A quote opens a string only inside an object.
                            if (c == '"')
                                inString = true;
                        }
                        break;
                }
            }
        }

        private static string Decompress(byte[] compressedBuffer)
        {
            using (var compressedStream = new MemoryStream(compressedBuffer))
            {
                compressedStream.Position = 0;
                byte[] bytes;
                using (var gzipStream = new GZipStream(compressedStream, CompressionMode.Decompress))
                {
                    bytes = ReadBytes(gzipStream).ToArray();
                }
                return Encoding.UTF8.GetString(bytes);
            }
        }

        private static IEnumerable<byte> ReadBytes(Stream s)
        {
            // Reads one byte at a time until ReadByte reports the end with -1.
            int b = 0;
            while (b != -1)
            {
                b = s.ReadByte();
                if (b != -1)
                    yield return (byte)b;
                else
                    break;
            }
        }
    }

    public static class DataRecordExtensions
    {
        public static string ToStringOrNull(this object obj)
        {
            // Turns null into null instead of throwing on ToString.
            return obj == null ? null : obj.ToString();
        }
    }
}
