/*
 * Changes metadata definitions. Insert and Update take an XML definition and Delete takes an id,
 * and each returns the transactional results it produced.
 */
using System.Collections.Generic;
using System.Xml.Linq;

namespace SaaS.StandardizedMetadata
{
    public interface IMetadataUpdate
    {
        bool InMemoryValidator { get; set; }

        object ValidatorSqlSchemaState { get; set; }

        IEnumerable<TransactionalResult> Insert(MetadataType metadataType, XElement definition);

        IEnumerable<TransactionalResult> Update(MetadataType metadataType, XElement definition);

        IEnumerable<TransactionalResult> Delete(MetadataType metadataType, string id);
    }
}
