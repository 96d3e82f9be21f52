using System;
using System.Linq;

namespace DataLayer.MetaData.ReverseIndex
{
    public class CachedDataObjectMap
    {
        public CachedDataObjectMap(string tableName)
        {
            TableName = tableName;
        }

        public string TableName { get; }

        public IQueryable<T> BuildQuery<T>() where T : class
        {
            throw new NotImplementedException();
        }
    }
}
