/*
 * Extension methods over the XML form of metadata definitions. Typed getters and setters read and
 * write the attributes that definitions carry, such as Id, Index, ClrType, AggregateType and Null.
 * The setters return the same element so calls can be chained, and setting null removes the
 * attribute. Compare computes the difference between two versions of an element as Inserts,
 * Updates and Deletes groups keyed by ItemKey. Patch lays such a difference back over a definition
 * using the same keys, so both depend on ItemKey. StandardToJson turns an element into JSON
 * according to its aggregate type, and the native conversions forward to MetadataStandardizer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using DataLayer;
using MetaDataDefinition.Revisions.R1;
using Newtonsoft.Json.Linq;

namespace SaaS.StandardizedMetadata
{
    public static class MetadataExtensions
    {
        /// <summary>
        /// Id is looked up first, and WorkflowIdAttribute is the fallback name that Id() reads.
        /// </summary>
        private const string IdAttribute = "Id";
        private const string WorkflowIdAttribute = "BRADALIN_ID";
        private const string IndexAttribute = "Index";
        private const string ClrTypeAttribute = "ClrType";
        private const string ClrNameAttribute = "ClrName";
        private const string ObjectTypeAttribute = "ObjectType";
        private const string DisplayNameAttribute = "DisplayName";
        private const string AggregateTypeAttribute = "AggregateType";
        private const string NullAttribute = "Null";
        private const string SequenceAttribute = "Seq";
        private const string ForSequencesAttribute = "For";
        private const string BusinessObjectElement = "BusinessObject";
        private const string TableRefElement = "TableRef";

        public static string Name(this MetadataType metadataType)
        {
            return metadataType.ToString();
        }

        // the change log (and so an exported package) holds the rows of some definition tables under the table's name
        private static readonly Dictionary<string, MetadataType> TableTypes = new Dictionary<string, MetadataType>(StringComparer.OrdinalIgnoreCase)
        {
            { "Frs_def_stored_values", StandardizedMetadata.MetadataType.StoredValue }
        };

        /// <summary>
        /// The element name is matched, ignoring case, against the enum's names first and then
        /// against the table names in TableTypes. Both StoredValue and Frs_def_stored_values
        /// therefore give StoredValue, while a null element or an unmatched name gives Unknown.
        /// </summary>
        public static MetadataType MetadataType(this XElement element)
        {
            MetadataType result;
            return element != null && (Enum.TryParse(element.Name.LocalName, true, out result) || TableTypes.TryGetValue(element.Name.LocalName, out result)) ? result : StandardizedMetadata.MetadataType.Unknown;
        }

        /// <summary>
        /// Handles a null element and a missing attribute alike: either gives null.
        /// </summary>
        public static string AttributeValue(this XElement element, string name)
        {
            return element?.Attribute(name)?.Value;
        }

        /// <summary>
        /// Removes the attribute in place and returns the same element, not a copy.
        /// </summary>
        public static XElement TrimAttribute(this XElement element, string name)
        {
            element?.Attribute(name)?.Remove();
            return element;
        }

        // the element itself, without the named children: the change loggers compare it as the item of its collection (with its Id)
        public static XElement TrimElements(this XElement element, params string[] names)
        {
            if (element == null)
            {
                return null;
            }

            // Names are matched against local names, ignoring case. A null list removes nothing,
            // and the element is changed in place.
            var set = new HashSet<string>(names ?? new string[0], StringComparer.OrdinalIgnoreCase);
            element.Elements().Where(e => set.Contains(e.Name.LocalName)).Remove();
            return element;
        }

        public static string Id(this XElement element)
        {
            // Falls back to the second id attribute when Id is missing; an element with neither
            // gives null.
            return element.AttributeValue(IdAttribute) ?? element.AttributeValue(WorkflowIdAttribute);
        }

        public static XElement Id(this XElement element, string id)
        {
            return SetAttribute(element, IdAttribute, id);
        }

        public static string Index(this XElement element)
        {
            return element.AttributeValue(IndexAttribute);
        }

        public static XElement Index(this XElement element, string index)
        {
            return SetAttribute(element, IndexAttribute, index);
        }

        public static Type ClrType(this XElement element)
        {
            // Resolves the stored full type name through TypeNameToType, so a missing attribute or
            // an unresolvable name gives null.
            var name = element.AttributeValue(ClrTypeAttribute);
            return name == null ? null : TypeNameToType(name);
        }

        public static XElement ClrType(this XElement element, Type type)
        {
            // Stores FullName, which TypeNameToType can resolve by searching the loaded
            // assemblies; a null type removes the attribute.
            return SetAttribute(element, ClrTypeAttribute, type?.FullName);
        }

        public static string ClrName(this XElement element)
        {
            return element.AttributeValue(ClrNameAttribute);
        }

        public static XElement ClrName(this XElement element, string name)
        {
            return SetAttribute(element, ClrNameAttribute, name);
        }

        public static string ObjectType(this XElement element)
        {
            return element.AttributeValue(ObjectTypeAttribute);
        }

        public static XElement ObjectType(this XElement element, string objectType)
        {
            return SetAttribute(element, ObjectTypeAttribute, objectType);
        }

        public static string DisplayName(this XElement element)
        {
            return element.AttributeValue(DisplayNameAttribute);
        }

        public static XElement DisplayName(this XElement element, string displayName)
        {
            return SetAttribute(element, DisplayNameAttribute, displayName);
        }

        public static AggregateType AggregateType(this XElement element)
        {
            AggregateType result;
            // A missing or unparsable attribute, or a null element, gives none; parsing ignores
            // case.
            return Enum.TryParse(element.AttributeValue(AggregateTypeAttribute), true, out result) ? result : MetaDataDefinition.Revisions.R1.AggregateType.none;
        }

        public static XElement AggregateType(this XElement element, AggregateType aggregateType)
        {
            return SetAttribute(element, AggregateTypeAttribute, aggregateType.ToString());
        }

        public static bool Null(this XElement element)
        {
            // Only the text true, in any case, counts. The setter removes the attribute for false
            // instead of writing false, so an absent attribute means not null.
            return string.Equals(element.AttributeValue(NullAttribute), "true", StringComparison.OrdinalIgnoreCase);
        }

        public static XElement Null(this XElement element, bool isNull)
        {
            return SetAttribute(element, NullAttribute, isNull ? "true" : null);
        }

        public static string Sequence(this XElement element)
        {
            return element.AttributeValue(SequenceAttribute);
        }

        public static string ForSequences(this XElement element)
        {
            return element.AttributeValue(ForSequencesAttribute);
        }

        public static string ReadBusinessObject(this XElement element)
        {
            if (element == null)
            {
                return null;
            }

            // Tries the BusinessObject child, then the TableRef child, then the ObjectType
            // attribute; the first one present wins, even when its text is empty.
            return element.Element(BusinessObjectElement)?.Value
                ?? element.Element(TableRefElement)?.Value
                ?? element.ObjectType();
        }

        public static string ReadBusinessObjectB4Pluralized(this XElement element)
        {
            var businessObject = element.ReadBusinessObject();
            // Strips trailing '#' characters, so Accounts## becomes Accounts; null and empty
            // values pass through unchanged.
            return string.IsNullOrEmpty(businessObject) ? businessObject : businessObject.TrimEnd('#');
        }

        public static string ConvertXElementToString(this XElement element)
        {
            // Gives single-line text without indentation, or null for a null element.
            return element?.ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// The difference from <paramref name="other"/> (old) to <paramref name="element"/> (new), in the form the
        /// patch reads: the new element's name with Inserts (items only in the new), Updates (changed items with their
        /// changed parts) and Deletes (items only in the old); items are told apart by name and Id (or Index).
        /// </summary>
        public static XElement Compare(this XElement element, XElement other)
        {
            // Equal trees give null, meaning there is no change.
            if (XNode.DeepEquals(element, other))
            {
                return null;
            }

            // The result carries the new element's name and attributes; changes are then looked
            // for among its direct children only.
            var result = new XElement(element.Name, element.Attributes());
            // Both sides are grouped by ItemKey, and where keys repeat only the first old item is
            // compared. A null old element makes every new child an insert.
            var oldItems = (other?.Elements() ?? Enumerable.Empty<XElement>()).ToLookup(ItemKey);
            var newItems = element.Elements().ToLookup(ItemKey);
            var inserts = element.Elements().Where(e => !oldItems.Contains(ItemKey(e))).ToList();
            var deletes = (other?.Elements() ?? Enumerable.Empty<XElement>()).Where(e => !newItems.Contains(ItemKey(e))).ToList();
            // An item present on both sides but not deeply equal becomes an update that holds only
            // its changed parts.
            var updates = element.Elements()
                .Where(e => oldItems.Contains(ItemKey(e)) && !XNode.DeepEquals(e, oldItems[ItemKey(e)].First()))
                .Select(e => ChangedParts(e, oldItems[ItemKey(e)].First()))
                .ToList();
            // Empty groups are left out, so a difference only in the top-level attributes yields
            // just the name and attributes.
            if (inserts.Any()) result.Add(new XElement("Inserts", inserts));
            if (updates.Any()) result.Add(new XElement("Updates", updates));
            if (deletes.Any()) result.Add(new XElement("Deletes", deletes));
            return result;
        }

        private static string ItemKey(XElement element)
        {
            // The key is the name plus the Id, else the Index, else nothing. For example, <Field
            // Id="Amount"/> gives Field|Amount and <Step Index="2"/> gives Step|2. Children with
            // neither attribute share the key Name| and are matched by name alone.
            return element.Name.LocalName + "|" + (element.Id() ?? element.Index() ?? string.Empty);
        }

        private static XElement ChangedParts(XElement element, XElement other)
        {
            // Keeps every attribute of the new item, so attribute changes are carried in full
            // while unchanged children are dropped.
            var result = new XElement(element.Name, element.Attributes());
            var oldParts = other.Elements().ToLookup(ItemKey);
            var newParts = element.Elements().ToLookup(ItemKey);
            foreach (var part in element.Elements())
            {
                var key = ItemKey(part);
                // A child that is new or differs in any way is copied whole, without being
                // compared any further.
                if (!oldParts.Contains(key) || !XNode.DeepEquals(part, oldParts[key].First()))
                {
                    result.Add(part);
                }
            }

            foreach (var part in other.Elements().Where(p => !newParts.Contains(ItemKey(p))))
            {
                // A child missing from the new item is written as an empty element that keeps only
                // its Id and Index plus Null="true", which Patch reads as a removal.
                result.Add(new XElement(part.Name, part.Attributes().Where(a => a.Name == IdAttribute || a.Name == IndexAttribute), new XAttribute(NullAttribute, "true")));
            }

            // For leaf items the changed text is carried over; text that sits beside child
            // elements is not compared.
            if (!element.HasElements && !other.HasElements && element.Value != other.Value)
            {
                result.Value = element.Value;
            }

            return result;
        }

        public static object StandardToNative(this XElement element, ISessionContext sessionContext)
        {
            return MetadataStandardizer.StandardToNative(element, sessionContext);
        }

        public static XElement NativeToStandard(this object metadata)
        {
            return MetadataStandardizer.NativeToStandard(metadata);
        }

        public static XElement NativeToStandardAnyObject(this object metadata, string rootName, MetaDataDefinition.Revisions.R1.AggregateType aggType = MetaDataDefinition.Revisions.R1.AggregateType.none, string objectType = "")
        {
            return MetadataStandardizer.NativeToStandardAnyObject(metadata, rootName, aggType, objectType);
        }

        /// <summary>
        /// The definition <paramref name="element"/> with an update of <see cref="Compare"/> laid over it: the update's
        /// attributes and parts replace the definition's (a part marked Null is removed), and parts holding
        /// Inserts/Updates/Deletes patch the definition's part of that name item by item.
        /// </summary>
        public static XElement Patch(this XElement element, XElement patch, List<string> warnings)
        {
            // Works on a deep copy, so the input definition is left unchanged; a null patch
            // returns the copy.
            var result = new XElement(element);
            if (patch == null)
            {
                return result;
            }

            // A differing Id, compared ignoring case, only adds a warning, and the patch is still
            // applied.
            if (element.Id() != null && patch.Id() != null && !string.Equals(element.Id(), patch.Id(), StringComparison.OrdinalIgnoreCase))
            {
                warnings?.Add(string.Format("The update of {0} is laid over {1}.", patch.Id(), element.Id()));
            }

            // Seq, For and DbRevision are not copied from the patch, so the definition keeps its
            // own values for them.
            foreach (var attribute in patch.Attributes().Where(a => a.Name != SequenceAttribute && a.Name != ForSequencesAttribute && a.Name != "DbRevision"))
            {
                result.SetAttributeValue(attribute.Name, attribute.Value);
            }

            // A patch with no children can only set text, and only when the definition is also a
            // leaf and the patch text is not empty.
            if (!patch.HasElements)
            {
                if (!element.HasElements && patch.Value != string.Empty)
                {
                    result.Value = patch.Value;
                }

                return result;
            }

            foreach (var part in patch.Elements())
            {
                var key = ItemKey(part);
                // The matching part is found by ItemKey, the same key Compare used, and only the
                // first match is taken.
                var current = result.Elements().FirstOrDefault(e => ItemKey(e) == key);
                // An operation group directly under the patch (Inserts, Updates, Deletes or
                // Replaces) acts on the definition's own children.
                if (IsOperation(part.Name.LocalName))
                {
                    PatchItems(result, part, warnings);
                }
                else if (part.Elements().Any(e => IsOperation(e.Name.LocalName)))
                {
                    // A part that wraps operation groups patches the definition's part with the
                    // same key, which is created with the part's attributes when absent. Only the
                    // operation children of such a part are applied.
                    if (current == null)
                    {
                        current = new XElement(part.Name, part.Attributes());
                        result.Add(current);
                    }

                    foreach (var operation in part.Elements().Where(e => IsOperation(e.Name.LocalName)))
                    {
                        PatchItems(current, operation, warnings);
                    }
                }
                else if (part.Null() && part.Attribute(ClrTypeAttribute) == null)
                {
                    // This is the removal marker written by ChangedParts. A Null part that carries
                    // ClrType falls through to the branches below and is copied in as a value.
                    current?.Remove();
                }
                else if (current != null)
                {
                    // Any other part replaces the current one whole, or is appended when the
                    // definition lacks it.
                    current.ReplaceWith(new XElement(part));
                }
                else
                {
                    result.Add(new XElement(part));
                }
            }

            return result;
        }

        private static bool IsOperation(string name)
        {
            return name == "Inserts" || name == "Updates" || name == "Deletes" || name == "Replaces";
        }

        private static void PatchItems(XElement target, XElement operation, List<string> warnings)
        {
            foreach (var item in operation.Elements().ToList())
            {
                var key = ItemKey(item);
                var current = target.Elements().FirstOrDefault(e => ItemKey(e) == key);
                // Deletes and Updates of a missing item only add a warning. Inserts, Replaces and
                // any other group put a copy of the item in place of the current one, or append
                // it.
                switch (operation.Name.LocalName)
                {
                    case "Deletes":
                        if (current == null)
                        {
                            warnings?.Add(string.Format("{0} {1} to delete does not exist.", item.Name.LocalName, item.Id() ?? item.Index()));
                        }

                        current?.Remove();
                        break;
                    case "Updates":
                        if (current == null)
                        {
                            warnings?.Add(string.Format("{0} {1} to update does not exist.", item.Name.LocalName, item.Id() ?? item.Index()));
                            break;
                        }

                        // An update holds only part of an item, so it is patched recursively onto
                        // the current item instead of replacing it.
                        current.ReplaceWith(current.Patch(item, warnings));
                        break;
                    default:
                        if (current != null)
                        {
                            current.ReplaceWith(new XElement(item));
                        }
                        else
                        {
                            target.Add(new XElement(item));
                        }

                        break;
                }
            }
        }

        public static JToken StandardToJson(this XElement element, IDictionary<string, Func<XElement, object>> converters)
        {
            // A null element, or one marked Null, gives JSON null.
            if (element == null || element.Null())
            {
                return JValue.CreateNull();
            }

            Func<XElement, object> converter;
            var clrTypeName = element.AttributeValue(ClrTypeAttribute);
            // A converter registered for the element's ClrType name takes precedence. Its result
            // is used as it is when it is a JToken, and is otherwise passed through
            // JToken.FromObject.
            if (clrTypeName != null && converters != null && converters.TryGetValue(clrTypeName, out converter))
            {
                var converted = converter(element);
                return converted as JToken ?? (converted == null ? JValue.CreateNull() : JToken.FromObject(converted));
            }

            var children = element.Elements().ToList();
            switch (element.AggregateType())
            {
                case MetaDataDefinition.Revisions.R1.AggregateType.list:
                case MetaDataDefinition.Revisions.R1.AggregateType.set:
                    // Lists and sets become arrays ordered by numeric Index, and children without
                    // a numeric Index go last. OrderBy is stable, so those keep their document
                    // order; for example, Index values 2, none and 0 give the order 0, 2, none.
                    return new JArray(children
                        .OrderBy(c => int.TryParse(c.Index(), out var i) ? i : int.MaxValue)
                        .Select(c => c.StandardToJson(converters)));
                case MetaDataDefinition.Revisions.R1.AggregateType.dictionary:
                    var dictionary = new JObject();
                    foreach (var child in children)
                    {
                        // Dictionary entries are keyed by Id, else by element name, and a repeated
                        // key overwrites the earlier entry.
                        dictionary[child.Id() ?? child.Name.LocalName] = child.StandardToJson(converters);
                    }

                    return dictionary;
            }

            if (children.Count == 0)
            {
                // A childless element becomes a string value unless it declares an AggregateType.
                // An element with AggregateType="none" and no children gives {}, while an empty
                // list has already returned [] above.
                return element.Attribute(AggregateTypeAttribute) != null ? (JToken)new JObject() : new JValue(element.Value);
            }

            var result = new JObject();
            foreach (var child in children)
            {
                // Other elements become objects whose property names come from ClrName, else the
                // element name; a repeated name keeps the last child.
                result[child.ClrName() ?? child.Name.LocalName] = child.StandardToJson(converters);
            }

            return result;
        }

        public static Type TypeNameToType(string typeName)
        {
            if (string.IsNullOrEmpty(typeName))
            {
                return null;
            }

            // Type.GetType finds assembly-qualified names and types in the calling assembly or the
            // core library. A plain full name from another assembly is then looked up in each
            // loaded assembly, and the first match wins.
            var type = Type.GetType(typeName, false);
            if (type != null)
            {
                return type;
            }

            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                type = assembly.GetType(typeName, false);
                if (type != null)
                {
                    return type;
                }
            }

            return null;
        }

        private static XElement SetAttribute(XElement element, string name, string value)
        {
            element?.SetAttributeValue(name, value);
            return element;
        }
    }
}
