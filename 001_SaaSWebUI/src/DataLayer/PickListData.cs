using System.Collections.Generic;

namespace DataLayer
{
    /// <summary>
    /// Holder for PickList Refresh rules and Entries
    /// </summary>
    public class PickListData
    {
        /// <summary>
        /// Identifier for this pick list.
        /// </summary>
        [MetaDataDefinition.Attributes.Id]
        public string Id;

        /// <summary>
        /// Collection of pick list items from the database.
        /// </summary>
        [MetaDataDefinition.Attributes.Unordered]
        public List<Dictionary<string, object>> Entries;
    }
}
