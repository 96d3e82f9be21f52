/*
 * Collects the elements of a detected cycle in order and throws a CyclicDependencyException naming
 * them.
 */
using System.Collections.Generic;
using System.Linq;
using MetaDataDefinition.Revisions.R1.DTO;
using FieldValue = MetaDataDefinition.Revisions.R1.FieldValue;
using SaaS.Shared.Extensions;

namespace DataLayer.Transaction
{
    /// <summary>
    /// Use it to throw a ##<see cref="CyclicDependencyException"/>
    /// containing details of an occurred cyclic dependency.
    /// </summary>
    internal class CyclicDependencyHandler<T> where T : class
    {
        private readonly string _businessObjectName;
        public List<T> Data { get; private set; }
        public CyclicDependencyHandler(string businessObjectName = null)
        {
            // A null name becomes empty so the message still has a value for its first
            // placeholder.
            _businessObjectName = businessObjectName ?? string.Empty;
            Data = new List<T>();
        }

        public void RaiseException()
        {
            // A FieldValue contributes its FieldName, a string is used as is, and any other entry
            // maps to null and is dropped.
            var fieldNames = Data.Select(f => f as FieldValue == null ? (f as string)  : (f as FieldValue).FieldName).Where(f => f != null);
            // Entries A, B, A are joined into "A -> B -> A".
            throw new CyclicDependencyException(S._E("Cyclic dependency detected in {0} fields: {1}.", _businessObjectName, string.Join(" -> ", fieldNames)).SetLocalized());
        }
    }
}
