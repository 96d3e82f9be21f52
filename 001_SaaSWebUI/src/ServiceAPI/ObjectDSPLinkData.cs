/*
 * Splits a stored link field value into its parts. A value wrapped in a LinkLookupInfo element is
 * parsed as XML into record id, column name, column value and table name. Any other value is taken
 * whole as a plain record id. ParseLinkFieldForContent does the work and returns a
 * ParsedLinkField, while LinkFieldPropertyValues is a separate holder for a record id, category,
 * parent and property root name.
 */
using System;

using System.Data.Services.Providers;


using System.Xml.Linq;

using SaaS.Shared;

namespace SaaS.WebUI.ServiceAPI
{
    public class ObjectDSPLinkData
    {
  		/// <summary>
  		/// Returns a ParsedLinkField whose unused parts stay empty strings. For example,
  		/// "&lt;LinkLookupInfo&gt;&lt;RecId&gt;A1&lt;/RecId&gt;&lt;/LinkLookupInfo&gt;" gives IsXml
  		/// true, XmlRecId "A1" and an empty RecIdField, while "A1" alone gives IsXml false and
  		/// RecIdField "A1".
  		/// </summary>
  		internal static ParsedLinkField ParseLinkFieldForContent(string currentFieldValue)
        {
            ParsedLinkField newParsedLinkField = new ParsedLinkField();

            if (FieldHasXml(currentFieldValue))
            {
                newParsedLinkField.IsXml = true;
                newParsedLinkField.RecIdField = string.Empty;

                XElement element;
                string tagName;

                try
                {
                    // Only direct children of the root element are read, unknown tags are ignored,
                    // and a repeated tag keeps its last value. Malformed XML makes Parse throw,
                    // and that exception is passed on to the caller.
                    foreach (XElement node in XElement.Parse(currentFieldValue).Elements())
                    {
                        element = node;
                        tagName = element.Name.LocalName;
                        switch (tagName)
                        {
                            case "RecId":
                                newParsedLinkField.XmlRecId = element.Value;
                                break;
                            case "ColumnName":
                                newParsedLinkField.XmlColumnName = element.Value;
                                break;
                            case "ColumnValue":
                                newParsedLinkField.XmlColumnValue = element.Value;
                                break;
                            case "TableName":
                                newParsedLinkField.XmlTableName = element.Value;
                                break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    string exception = ex.Message;
                    throw ex;
                }
            }
            else
            {
                newParsedLinkField.IsXml = false;
                newParsedLinkField.RecIdField = currentFieldValue;
            }

            return newParsedLinkField;
        }

        private static bool FieldHasXml(string currentFieldValue)
		{
            // The test is exact on both ends, so leading or trailing whitespace makes the value
            // count as plain. A null value throws NullReferenceException here.
            if (currentFieldValue.StartsWith("<LinkLookupInfo>")
                && currentFieldValue.EndsWith("</LinkLookupInfo>"))
			{
				return true;
			}
			
            return false;
		}
    }

    public class ParsedLinkField
    {
        public bool IsXml;
        public string RecIdField;
        public string XmlRecId;
        public string XmlColumnName;
        public string XmlColumnValue;
        public string XmlTableName;

        public ParsedLinkField()
        {
            this.IsXml = false;
            this.RecIdField = string.Empty;
            this.XmlRecId = string.Empty;
            this.XmlColumnName = string.Empty;
            this.XmlColumnValue = string.Empty;
            this.XmlTableName = string.Empty;
        }
    }

    public class LinkFieldPropertyValues
    {
        public string RecId;
        public string Category;
        public string Parent;

        public string PropertyRootName;


        public LinkFieldPropertyValues()
        {

        }
        public LinkFieldPropertyValues(string recId, string category, string parent, string propertyRootName)
        {
            this.RecId = recId;
            this.Category = category;
            this.Parent = parent;
            this.PropertyRootName = propertyRootName;
        }
    }
}
