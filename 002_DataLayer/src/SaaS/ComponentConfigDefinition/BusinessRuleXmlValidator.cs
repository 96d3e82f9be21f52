/*
 * Checks that a business rule XML block is non-blank, parses as XML and has a root element with
 * some content, adding one error message per failed check. A blank or unparsable block returns at
 * once with a single error. IsValid is set true only at the end when no error was added, so both
 * early returns leave it at its default of false.
 */
using System;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using DataLayer;

namespace SaaS.ComponentConfigDefinition
{
	public static class BusinessRuleXmlValidator
	{
		public static BusinessRuleXmlValidationResponse ValidateBusinessRuleXml(string xmlBlock, BlockType type, ISessionContext context)
		{
			var response = new BusinessRuleXmlValidationResponse { Type = type };
			if (string.IsNullOrWhiteSpace(xmlBlock))
			{
				response.Errors.Add(string.Format("The {0} block is empty.", type));
				return response;
			}

			XDocument document;
			try
			{
				document = XDocument.Parse(xmlBlock);
			}
			catch (XmlException ex)
			{
				response.Errors.Add(string.Format("The {0} block is not valid XML: {1}", type, ex.Message));
				return response;
			}

			// A root counts as empty only when it is self-closing, has no attributes and has no
			// child elements; an element written with a separate end tag is not IsEmpty and passes
			// this check.
			if (document.Root == null || (!document.Root.HasElements && document.Root.IsEmpty && !document.Root.Attributes().Any()))
			{
				response.Errors.Add(string.Format("The {0} block has no content.", type));
			}

			response.IsValid = response.Errors.Count == 0;
			return response;
		}
	}
}
