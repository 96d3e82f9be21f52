/*
 * A shared, stateless cached record resolver that knows no records: record lookup returns null, id
 * queries return empty sequences and every status check answers false. Callers can hold a resolver
 * object even when no transaction or cache exists.
 */
using System.Collections.Generic;
using System.Linq;
using DataLayer.AbsoluteReferences;


namespace DataLayer
{
    public class EmptyRecordResolver : ICachedRecordResolver
    {
        public static readonly EmptyRecordResolver Instance = new EmptyRecordResolver();

        /// <summary>
        /// The private constructor makes the static Instance the only object of this type.
        /// </summary>
        private EmptyRecordResolver()
        {
        }
        
        public IFieldResolver GetRecord(string recId)
        {
            return null;
        }

        public IEnumerable<string> GetActiveRecordIds(string tableRef)
        {
            return Enumerable.Empty<string>();
        }

        public bool IsDeleted(string recId)
        {
            return false;
        }
        public bool IsUnlinked(string recId, string orhertId)
        {
            return false;
        }
        public IEnumerable<string> GetIdsByValue(string fieldName, object value)
        {
            return Enumerable.Empty<string>();
        }
        public bool IsChild(string recId, DependentInfo masterObject)
        {
            return false;
        }
    }
}
