/*
 * Contract for a named source of validation data that the controller registers by Name and asks
 * for fields by name prefix.
 */
using System.Collections.Generic;
using DataLayer;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace HEAT.ValidationList
{
    public interface ISCValidationDataProvider
    {
        string Name { get; }

        IEnumerable<IFieldMetaData> GetFields(string fieldNameStart, ISessionContext sessionContext);

        string GetValidationBOString();
    }
}
