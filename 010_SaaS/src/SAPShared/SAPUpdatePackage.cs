/*
 * Collects update items and link items in two lists, keeping insertion order and ignoring null
 * items.
 */
using System.Collections.Generic;

namespace SaaS.SAPShared
{
    public class SAPUpdatePackage
    {
        private readonly List<SAPUpdateItem> _updateItems = new List<SAPUpdateItem>();
        private readonly List<SAPAddLinkItem> _addLinkItems = new List<SAPAddLinkItem>();

        public void AddUpdateItem(SAPUpdateItem item)
        {
            if (item != null)
            {
                _updateItems.Add(item);
            }
        }

        public void AddLinkItem(SAPAddLinkItem item)
        {
            if (item != null)
            {
                _addLinkItems.Add(item);
            }
        }

        /// <summary>
        /// Returns the backing list itself, so items added later appear in it, and adding an item
        /// while enumerating throws InvalidOperationException.
        /// </summary>
        public IEnumerable<SAPUpdateItem> GetUpdateItems()
        {
            return _updateItems;
        }

        public IEnumerable<SAPAddLinkItem> GetAddLinkItems()
        {
            return _addLinkItems;
        }
    }
}
