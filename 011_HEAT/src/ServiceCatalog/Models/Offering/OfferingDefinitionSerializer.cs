/*
 * Converts offering snapshots to and from XML. SerializeToXml writes one Offering element holding
 * a Template element with fields and translations, followed by Parameters, Categories,
 * FulfillmentPlans and an optional Workflow section. Deserialize reads the same layout back and
 * keeps the snapshot's empty defaults for any missing section. Every record is a list of Field
 * elements keyed by a name attribute, with a null marker so that null and empty strings are kept
 * apart. The writer emits one element rather than a document, so its signature fits the per-item
 * callback of ObjectSerializer.SerializeToXml.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using DataLayer;

namespace HEAT.ServiceCatalog.Models.Offering
{
    public static class OfferingDefinitionSerializer
    {
        private const string OfferingElement = "Offering";
        private const string TemplateElement = "Template";
        private const string FieldElement = "Field";
        private const string TranslationsElement = "Translations";
        private const string TranslationElement = "Translation";
        private const string ParametersElement = "Parameters";
        private const string ParameterElement = "Parameter";
        private const string WorkflowElement = "Workflow";
        private const string CategoriesElement = "Categories";
        private const string CategoryElement = "Category";
        private const string FulfillmentPlansElement = "FulfillmentPlans";
        private const string FulfillmentPlanElement = "FulfillmentPlan";

        /// <summary>
        /// Expects TemplateData, its translations and all three lists to be non-null, as a freshly
        /// constructed OfferingDefinitionZipData provides.
        /// </summary>
        public static void SerializeToXml(XmlWriter writer, OfferingDefinitionZipData data)
        {
            writer.WriteStartElement(OfferingElement);

            writer.WriteStartElement(TemplateElement);
            // Null ids and names are written as empty attributes, so after a round trip they come
            // back as empty strings, not null.
            writer.WriteAttributeString("RecId", data.TemplateData.RecId ?? string.Empty);
            writer.WriteAttributeString("Name", data.TemplateData.Name ?? string.Empty);
            writer.WriteAttributeString("LocalizedName", data.TemplateData.LocalizedName ?? string.Empty);
            WriteFields(writer, data.TemplateData.Fields);

            writer.WriteStartElement(TranslationsElement);
            // Writes one Translation element per field and culture pair, flattening the per-field
            // lists; Deserialize regroups them by field name.
            foreach (FieldTranslation fieldTranslation in data.TemplateData.dctTranslations.FieldTranslations)
            {
                foreach (Translation translation in fieldTranslation.Translations)
                {
                    writer.WriteStartElement(TranslationElement);
                    writer.WriteAttributeString("field", fieldTranslation.FieldName);
                    writer.WriteAttributeString("culture", translation.Culture);
                    writer.WriteString(Convert.ToString(translation.Value));
                    writer.WriteEndElement();
                }
            }
            // Closes Translations and then Template, which keeps Translations nested inside
            // Template, the place Deserialize looks for it.
            writer.WriteEndElement();
            writer.WriteEndElement();

            writer.WriteStartElement(ParametersElement);
            foreach (Dictionary<string, string> parameter in data.Parameters)
            {
                writer.WriteStartElement(ParameterElement);
                WriteFields(writer, parameter);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
            WriteRecords(writer, CategoriesElement, CategoryElement, data.Categories);
            WriteRecords(writer, FulfillmentPlansElement, FulfillmentPlanElement, data.FulfillmentPlans);

            // The Workflow element is written only when a definition exists, and its text goes
            // into CDATA so markup inside it is not escaped.
            if (data.WorkflowDefinition != null)
            {
                writer.WriteStartElement(WorkflowElement);
                writer.WriteCData(data.WorkflowDefinition);
                writer.WriteEndElement();
            }

            writer.WriteEndElement();
        }

        /// <summary>
        /// Skips top-level elements not named Offering and returns one snapshot per Offering in
        /// document order; an Offering without a Template keeps the default empty template data.
        /// </summary>
        public static OfferingDefinitionZipData[] Deserialize(IEnumerable<XElement> offerings)
        {
            var result = new List<OfferingDefinitionZipData>();
            foreach (XElement offering in offerings.Where(e => e.Name.LocalName == OfferingElement))
            {
                var data = new OfferingDefinitionZipData();
                XElement template = offering.Element(TemplateElement);
                if (template != null)
                {
                    // Explicit string casts give null for an absent attribute, so a missing
                    // attribute becomes a null property instead of an error.
                    data.TemplateData.RecId = (string)template.Attribute("RecId");
                    data.TemplateData.Name = (string)template.Attribute("Name");
                    data.TemplateData.LocalizedName = (string)template.Attribute("LocalizedName");
                    data.TemplateData.Fields = ReadFields(template);

                    XElement translations = template.Element(TranslationsElement);
                    if (translations != null)
                    {
                        foreach (XElement translation in translations.Elements(TranslationElement))
                        {
                            string fieldName = (string)translation.Attribute("field");
                            // Reuses an existing entry for the field so that several Translation
                            // elements for one field collect under a single FieldTranslation;
                            // names are compared case-sensitively here.
                            FieldTranslation fieldTranslation = data.TemplateData.dctTranslations.FieldTranslations.FirstOrDefault(f => f.FieldName == fieldName);
                            if (fieldTranslation == null)
                            {
                                fieldTranslation = new FieldTranslation { FieldName = fieldName };
                                data.TemplateData.dctTranslations.FieldTranslations.Add(fieldTranslation);
                            }
                            fieldTranslation.SetValue((string)translation.Attribute("culture"), translation.Value);
                        }
                    }
                }

                XElement parameters = offering.Element(ParametersElement);
                if (parameters != null)
                {
                    // A missing Parameters element keeps the empty list from the constructor;
                    // otherwise each Parameter element becomes a field map.
                    data.Parameters = parameters.Elements(ParameterElement).Select(ReadFields).ToList();
                }

                // With no Categories element the null-conditional chain yields null, and ?? then
                // keeps the existing empty list; the next line treats plans the same way.
                data.Categories = offering.Element(CategoriesElement)?.Elements(CategoryElement).Select(ReadFields).ToList() ?? data.Categories;
                data.FulfillmentPlans = offering.Element(FulfillmentPlansElement)?.Elements(FulfillmentPlanElement).Select(ReadFields).ToList() ?? data.FulfillmentPlans;

                XElement workflow = offering.Element(WorkflowElement);
                // XElement.Value returns the element's text, which for the CDATA written by
                // SerializeToXml is the stored definition.
                data.WorkflowDefinition = workflow == null ? null : workflow.Value;
                result.Add(data);
            }
            return result.ToArray();
        }

        /// <summary>
        /// Writes a wrapper element with one child per record; an empty list still produces the
        /// empty wrapper, which Deserialize reads back as an empty list.
        /// </summary>
        private static void WriteRecords(XmlWriter writer, string listElement, string recordElement, List<Dictionary<string, string>> records)
        {
            writer.WriteStartElement(listElement);
            foreach (Dictionary<string, string> record in records)
            {
                writer.WriteStartElement(recordElement);
                WriteFields(writer, record);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        /// <summary>
        /// Fields are written in the dictionary's enumeration order; ReadFields does not depend on
        /// that order.
        /// </summary>
        private static void WriteFields(XmlWriter writer, Dictionary<string, string> fields)
        {
            foreach (KeyValuePair<string, string> field in fields)
            {
                writer.WriteStartElement(FieldElement);
                writer.WriteAttributeString("name", field.Key);
                // Null is marked with null="true" and no text, which keeps it apart from an empty
                // string, written as an empty element with no marker.
                if (field.Value == null)
                {
                    writer.WriteAttributeString("null", "true");
                }
                else
                {
                    writer.WriteString(field.Value);
                }
                writer.WriteEndElement();
            }
        }

        private static Dictionary<string, string> ReadFields(XElement parent)
        {
            // Uses the default case-sensitive comparer, unlike the case-insensitive maps Load
            // builds, so lookups on deserialized records must match the field name's case.
            var fields = new Dictionary<string, string>();
            foreach (XElement field in parent.Elements(FieldElement))
            {
                // Assigning through the indexer lets a repeated name keep its last value instead
                // of throwing, while a Field with no name attribute casts to null and makes the
                // indexer throw ArgumentNullException.
                fields[(string)field.Attribute("name")] = (string)field.Attribute("null") == "true" ? null : field.Value;
            }
            return fields;
        }
    }
}
