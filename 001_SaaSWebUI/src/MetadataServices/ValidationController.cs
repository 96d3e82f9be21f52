/*
 * Runs metadata validators over cached definitions and reports the results as one XML document.
 * ValidateAll, ValidateByTableRef and Validate only choose which definitions to check and pair
 * each with its MetadataType. Run does the checking with one MetadataValidationFilter built from
 * filters, counts every item and message, and writes an Item element only for definitions that
 * produced messages.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using SaaS.Shared;
using SaaS.StandardizedMetadata;

namespace SaaS.WebUI.MetadataServices
{
    public static class ValidationController
    {
        public static XDocument ValidateAll(string filters, StandardizedMetadataCache cache, MetadataValidationContainer validators)
        {
            var items = cache.GetAccessor().GetAll()
                .OfType<Just<XElement>>()
                .Select(e => e.Value)
                .Where(e => e != null);
            return Run(items.Select(e => new KeyValuePair<MetadataType, XElement>(e.MetadataType(), e)), filters, cache, validators);
        }

        public static XDocument Validate(MetadataType type, string id, string filters, StandardizedMetadataCache cache, MetadataValidationContainer validators)
        {
            // With no cached definition, the pair carries a null element and Run falls back to the
            // requested id. A cached entry whose value is null gets an empty placeholder element
            // that carries the id instead.
            var definition = cache.GetAccessor().Get(type, id) as Just<XElement>;
            var element = definition?.Value ?? new XElement(type.Name()).Id(id);
            return Run(new[] { new KeyValuePair<MetadataType, XElement>(type, definition == null ? null : element) }, filters, cache, validators, id);
        }

        public static XDocument ValidateByTableRef(string tableRef, string filters, StandardizedMetadataCache cache, MetadataValidationContainer validators)
        {
            var items = cache.GetAccessor().GetAll()
                .OfType<Just<XElement>>()
                .Select(e => e.Value)
                .Where(e => e != null && string.Equals(e.ReadBusinessObject(), tableRef, System.StringComparison.OrdinalIgnoreCase));
            return Run(items.Select(e => new KeyValuePair<MetadataType, XElement>(e.MetadataType(), e)), filters, cache, validators);
        }

        private static XDocument Run(IEnumerable<KeyValuePair<MetadataType, XElement>> items, string filters, StandardizedMetadataCache cache, MetadataValidationContainer validators, string requestedId = null)
        {
            var filter = new MetadataValidationFilter(filters);
            var root = new XElement("ValidationResults");
            int total = 0, errors = 0;

            foreach (var item in items)
            {
                total++;
                // When the element is null or has no id, the requested id stands in; with neither,
                // the Id attribute is written empty.
                var id = item.Value?.Id() ?? requestedId;
                var messages = validators.Validate(cache.GetAccessor(), item.Key, id, item.Value, filter).ToList();
                if (messages.Count == 0)
                {
                    continue;
                }

                errors += messages.Count;
                root.Add(new XElement("Item",
                    new XAttribute("Type", item.Key.Name()),
                    new XAttribute("Id", id ?? string.Empty),
                    messages.Select(m => new XElement("Error", m))));
            }

            // The summary is added first only after the loop, once the counts are known. For
            // example, three items, one of them with two messages, give TotalItems 3, TotalErrors
            // 2 and a single Item element.
            root.AddFirst(new XElement("Summary",
                new XElement("TotalItems", total),
                new XElement("TotalErrors", errors)));
            return new XDocument(root);
        }
    }
}
