/*
 * Read access to metadata definitions held as XML elements: lookup by type and id, enumeration of
 * every definition, path and definition lookup, and field lookup by table and field reference.
 */
using System.Collections.Generic;
using System.Xml.Linq;
using SaaS.Shared;

namespace SaaS.StandardizedMetadata
{
    public interface IMetadataAccess
    {
        bool InMemoryValidator { get; set; }

        object ValidatorSqlSchemaState { get; set; }

        Option<XElement> Get(MetadataType metadataType, string id);

        IEnumerable<Option<XElement>> GetAll();

        string Path(MetadataType metadataType, string id);

        MetadataDefinition Definition(MetadataType metadataType, string id);

        Option<XElement> GetField(string tableRef, string fieldRef);
    }
}
