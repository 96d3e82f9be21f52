namespace DataLayer.MetadataPatches
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using MetaDataDefinition.Revisions.R1;

    /// <summary>
    /// Provides methods for collection of localization paths from LayoutMetaData.
    /// </summary>
    public class LayoutMetaDataTranslationCollector
    {
        private static KeyValuePair<string, string> DEFAULT_VALUE = default;

        /// <summary>
        /// Collects the localization paths.
        /// </summary>
        /// <param name="layoutMeta">Layout definition.</param>
        /// <param name="oldToNewPaths">Complete path list (old key, new key).</param>
        /// <param name="translations">Old translation pairs (property name, text).</param>
        /// <param name="pathsToDelete">Path with pairs (old key, name to deprecated) to restore properties in langpack.</param>
        public static void CollectLocalizationPaths(LayoutMetaData layoutMeta, List<Tuple<string, string>> oldToNewPaths, Dictionary<string, string> translations, List<Tuple<string, string>> pathsToDelete)
        {
            // VIEWS
            for (var i = 0; i < layoutMeta.Views.Count; i++)
            {
                ViewMetaData view = layoutMeta.Views[i];
                System.Text.StringBuilder viewPrefix = new System.Text.StringBuilder();
                viewPrefix.Append(string.Format("Views/{0}/", i));

                AddToolbarTranslations(oldToNewPaths, view.Toolbar, viewPrefix + "Toolbar/", viewPrefix + "Toolbar/", translations, pathsToDelete);

                if (view.Type == LayoutViewType.Form)
                {
                    FormViewMetaData form = (FormViewMetaData)view;
                    viewPrefix.Append("ChildPanels/");

                    for (int childNumber = 0; childNumber < form.ChildPanels.Count; childNumber++)
                    {
                        FormViewChildPanelMetaData childPanel = form.ChildPanels[childNumber];
                        System.Text.StringBuilder oldChildPanelPrefix = new System.Text.StringBuilder(viewPrefix.ToString());
                        oldChildPanelPrefix.Append(childNumber.ToString() + "/");
                        System.Text.StringBuilder newChildPanelPrefix = new System.Text.StringBuilder(viewPrefix.ToString());
                        newChildPanelPrefix.Append(childPanel.DisplayName + "/");

                        KeyValuePair<string, string> childPanelDisplayName = translations.Where(x => x.Key.StartsWith(viewPrefix.ToString()) && x.Value == childPanel.DisplayName && x.Key.EndsWith("DisplayName")).FirstOrDefault();
                        if (!IsEmpty(childPanelDisplayName))
                        {
                            AddPath(translations, oldToNewPaths, childPanelDisplayName.Key, newChildPanelPrefix + "DisplayName", pathsToDelete);
                        }

                        newChildPanelPrefix.Append("Toolbar/");
                        AddToolbarTranslations(oldToNewPaths, childPanel.Toolbar, oldChildPanelPrefix.ToString(), newChildPanelPrefix.ToString(), translations, pathsToDelete);
                    }
                }
            }
        }

        /// <summary>
        /// Add translations to toolbar items.
        /// </summary>
        /// <param name="oldToNewPaths">Complete path list (old key, new key).</param>
        /// <param name="toolbar">Toolbar list.</param>
        /// <param name="oldPrefix">Current localization path.</param>
        /// <param name="newPrefix">New localization path.</param>
        /// <param name="translations">Old translation pairs (property name, text).</param>
        /// <param name="pathsToDelete">Path with pairs (old key, name to deprecated) to restore properties in langpack.</param>
        private static void AddToolbarTranslations(List<Tuple<string, string>> oldToNewPaths, List<ObjectToolbarItemMetaData> toolbar, string oldPrefix, string newPrefix, Dictionary<string, string> translations, List<Tuple<string, string>> pathsToDelete)
        {
            if (toolbar != null)
            {
                for (int j = 0; j < toolbar.Count; j++)
                {
                    ObjectToolbarItemMetaData toolbarItem = toolbar[j];

                    if (toolbarItem.Text != null)
                    {
                        KeyValuePair<string, string> toolbarText = translations.Where(x => x.Key.StartsWith(oldPrefix, System.StringComparison.OrdinalIgnoreCase) && x.Value.Equals(toolbarItem.Text, System.StringComparison.OrdinalIgnoreCase) && x.Key.EndsWith("Text", System.StringComparison.OrdinalIgnoreCase)).FirstOrDefault();

                        // Testing "Text" is better than "Text/Value" because the value of toolbarText key can vary from language to language.
                        string newToolbarKey = newPrefix.ToString() + toolbarItem.Text + "/Text";
                        string newToolbarTooltipKey = newPrefix.ToString() + toolbarItem.Text + "/ToolTip";

                        if (!IsEmpty(toolbarText))
                        {
                            AddPath(translations, oldToNewPaths, toolbarText.Key, newToolbarKey, pathsToDelete);

                            if (toolbarItem.ToolTip != null)
                            {
                                string oldToolTipText = toolbarText.Key.Remove(toolbarText.Key.Length - "Text".Length) + "ToolTip";
                                AddPath(translations, oldToNewPaths, oldToolTipText, newToolbarTooltipKey, pathsToDelete);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Add the path for localization of a property, considering deprecated properties added in uiLayout file.
        /// </summary>
        /// <param name="translations">Old translation pairs (property name, text).</param>
        /// <param name="oldToNewPaths">Complete path list (old key, new key).</param>
        /// <param name="oldKey">Old localization path.</param>
        /// <param name="newKey">New localization path.</param>
        /// <param name="pathsToDelete">Path with pairs (old key, name to deprecated) to restore properties in langpack.</param>
        private static void AddPath(Dictionary<string, string> translations, List<Tuple<string, string>> oldToNewPaths, string oldKey, string newKey, List<Tuple<string, string>> pathsToDelete)
        {
            if (translations.ContainsKey(oldKey) && !oldKey.Equals(newKey, StringComparison.OrdinalIgnoreCase))
            {
                if (!translations.ContainsKey(GetDeprecatedPropertyName(newKey)))
                {
                    if (!CheckIfPropertyNameExists(oldToNewPaths, oldKey, newKey))
                    {
                        oldToNewPaths.Add(new Tuple<string, string>(oldKey, newKey));
                    }
                    else
                    {
                        AddDeprecatedValue(translations, oldToNewPaths, oldKey);
                    }
                }
                else
                {
                    AddDeprecatedValue(translations, oldToNewPaths, oldKey);
                }

                if (translations.ContainsKey(newKey) && !translations.ContainsKey(GetDeprecatedPropertyName(newKey)))
                {
                    pathsToDelete.Add(new Tuple<string, string>(newKey, GetDeprecatedPropertyName(newKey)));
                }
            }
        }

        /// <summary>
        /// Add property names with deprecated value. A deprecated value represents a name wich is already on uiLayout.
        /// For example: LayoutObjects/Status uses "Save" value, so we name new property for this object as "Save_OldProperty".
        /// </summary>
        /// <param name="translations">Old translation pairs (property name, text).</param>
        /// <param name="oldToNewPaths">Complete path list (old key, new key).</param>
        /// <param name="oldKey">Old localization path.</param>
        private static void AddDeprecatedValue(Dictionary<string, string> translations, List<Tuple<string, string>> oldToNewPaths, string oldKey)
        {
            var deprecatedPropertyName = GetDeprecatedPropertyName(oldKey);
            if (!CheckIfPropertyNameExists(oldToNewPaths, oldKey, deprecatedPropertyName) && !translations.ContainsKey(deprecatedPropertyName))
            {
                oldToNewPaths.Add(new Tuple<string, string>(oldKey, deprecatedPropertyName));
            }
            else
            {
                oldToNewPaths.Add(new Tuple<string, string>(oldKey, deprecatedPropertyName + "_" + Guid.NewGuid()));
            }
        }

        /// <summary>
        /// Check if property name is already in use in all layout file.
        /// </summary>
        /// <param name="oldToNewPaths">Complete path list (old key, new key).</param>
        /// <param name="oldKey">Old localization path.</param>
        /// <param name="newKey">New localization path.</param>
        /// <returns>True if some new path is equals to new path. False otherwise.</returns>
        private static bool CheckIfPropertyNameExists(List<Tuple<string, string>> oldToNewPaths, string oldKey, string newKey)
        {
            return oldToNewPaths.Any(x => !x.Item1.Equals(oldKey, System.StringComparison.OrdinalIgnoreCase) && x.Item2.Equals(newKey, System.StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Append the sufix "_OldProperty" in old property name.
        /// </summary>
        /// <param name="propertyName">The old property name.</param>
        /// <returns>Deprecated property name.</returns>
        private static string GetDeprecatedPropertyName(string propertyName)
        {
            return propertyName + "_OldProperty";
        }

        /// <summary>
        /// Check if a key value pair is empty.
        /// </summary>
        /// <param name="kvp">The key value pair to check.</param>
        /// <returns>True if kvp is the default value for keyvaluepair.</returns>
        private static bool IsEmpty(KeyValuePair<string, string> kvp)
        {
            return kvp.Equals(DEFAULT_VALUE);
        }
    }
}
