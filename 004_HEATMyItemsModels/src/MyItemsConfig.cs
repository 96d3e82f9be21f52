/*
 * Top-level My Items settings: a tags string, an issue template switch, per-type ItemConfig and
 * card FieldConfig dictionaries keyed by string, an after-save dialog and a toolbar.
 */
using System;
using System.Collections.Generic;
using HEAT.ObjectMatching.Models;
using HEAT.SelfService.Models.Configs;

namespace HEAT.MyItems.Models
{
    public class MyItemsConfig
    {
        public string tags;
        public bool enableIssueTemplates;
        public Dictionary<string, ItemConfig> myItemsConfig;
        public AfterSaveDialogConfig afterSaveDialogConfig;
        public Dictionary<string, FieldConfig> myItemsCardConfig;
        public CommandToolbarConfig toolbar;

        /// <summary>
        /// Starts as an empty list and is marked NonSerialized, so serializers that honor that
        /// attribute skip it.
        /// </summary>
        [NonSerialized]
        public List<SearchDefinition> SearchSources = new List<SearchDefinition>();
    }
}
