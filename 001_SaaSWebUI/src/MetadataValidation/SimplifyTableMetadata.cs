/*
 * Holds schema metadata in four dictionaries, each keyed by table name: table properties, field
 * groups, index groups and full-text search indexes. The constructor creates every dictionary
 * empty, so callers can add entries at once without null checks. The public setters still let any
 * dictionary be replaced, including with null.
 */
using ServiceManager.Logging;
using ServiceManager.MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1;
using System.Collections.Generic;

namespace SaaS.WebUI.MetadataValidation
{
    public class SimplifyTableMetadata
    {
        /// <summary>
        /// TableName-to-MetadataProperties
        /// </summary>
        public Dictionary<string, TableMetaData> AllTableMetadata { get; set; }

        /// <summary>
        /// TableName-to-Fields
        /// </summary>
        public Dictionary<string, List<Dictionary<string, FieldMetaData>>> TableToFields { get; set; }

        /// <summary>
        /// TableName-To-Indexes
        /// </summary>
        public Dictionary<string, List<Dictionary<string, IndexMetaData>>> TableToIndexes { get; set; }

        /// <summary>
        /// TableName-To-FullTextSearchIndexes
        /// </summary>
        public Dictionary<string, List<FullTextSearchIndexMetaData>> TableToFtIndexes { get; set; }

        public SimplifyTableMetadata()
        {
            this.AllTableMetadata = new Dictionary<string, TableMetaData>();
            // Each table maps to a list of name-keyed dictionaries rather than one dictionary, so
            // one table can carry several separate field sets.
            this.TableToFields = new Dictionary<string, List<Dictionary<string, FieldMetaData>>>();
            this.TableToIndexes = new Dictionary<string, List<Dictionary<string, IndexMetaData>>>();
            this.TableToFtIndexes = new Dictionary<string, List<FullTextSearchIndexMetaData>>();
        }
    }

}
