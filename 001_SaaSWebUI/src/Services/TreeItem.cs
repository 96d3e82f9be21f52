/*
 * A node of a tree, with id, name and children. leaf stays true while it has no children, and
 * appendChild refuses null.
 */
using System;
using System.Collections.Generic;

namespace SaaS.WebUI.Services
{
    public class TreeItem
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public List<TreeItem> children { get; set; } = new List<TreeItem>();

        public bool leaf => children.Count == 0;

        public void appendChild(TreeItem child)
        {
            if (child == null)
                throw new ArgumentNullException(nameof(child));
            children.Add(child);
        }
    }
}
