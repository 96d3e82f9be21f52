/*
 * Builds a System.DirectoryServices.Protocols SearchResultEntry from a distinguished name and an
 * attribute map. It uses reflection because the library offers no public constructor for the entry
 * and no public Add on its attribute collection.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Reflection;

namespace ServiceManager.DirectoryService.LdapConnectionService
{
    public class CustomSearchResultEntry
    {
        private const BindingFlags NonPublicInstance = BindingFlags.NonPublic | BindingFlags.Instance;

        public string DistinguishedName { get; set; }

        /// <summary>
        /// Keys compare case-insensitively, so "cn" and "CN" are one entry; a caller that assigns a
        /// new dictionary may bring a different comparer.
        /// </summary>
        public Dictionary<string, List<string>> Attributes { get; set; } = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        public SearchResultEntry ToSearchResultEntry()
        {
            // Calls the non-public constructor that takes only the distinguished name.
            var entry = (SearchResultEntry)Activator.CreateInstance(typeof(SearchResultEntry), NonPublicInstance, null, new object[] { DistinguishedName }, null);
            MethodInfo add = typeof(SearchResultAttributeCollection).GetMethod("Add", NonPublicInstance, null, new[] { typeof(string), typeof(DirectoryAttribute) }, null);
            // If the reflected Add method is not found, the entry is returned with no attributes
            // rather than failing.
            if (Attributes != null && add != null)
            {
                foreach (var attribute in Attributes)
                {
                    var directoryAttribute = new DirectoryAttribute { Name = attribute.Key };
                    // A null value list still adds the attribute, with no values.
                    if (attribute.Value != null)
                    {
                        foreach (var value in attribute.Value)
                        {
                            directoryAttribute.Add(value);
                        }
                    }

                    add.Invoke(entry.Attributes, new object[] { attribute.Key, directoryAttribute });
                }
            }

            return entry;
        }
    }
}
