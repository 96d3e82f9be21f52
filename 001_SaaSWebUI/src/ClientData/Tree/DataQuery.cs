using System.Collections.Generic;
using DataLayer;

namespace SaaS.WebUI.ClientData.Tree
{
    /// <summary>
    /// The data source of a tree query: the records the child nodes are made of.
    /// </summary>
    public abstract class DataQuery
    {
        public abstract FieldMapping AddIdField();

        public abstract void AddField(string fieldName);

        public abstract IEnumerable<IFieldResolver> GetRecords(ISessionContext sessionContext);
    }
}
