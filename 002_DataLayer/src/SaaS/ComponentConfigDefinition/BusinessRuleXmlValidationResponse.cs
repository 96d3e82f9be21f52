/*
 * Holds the result of checking one XML block: its block kind, a validity flag and error messages,
 * with the error list starting empty.
 */
using System.Collections.Generic;

namespace SaaS.ComponentConfigDefinition
{
	public class BusinessRuleXmlValidationResponse
	{
		public BusinessRuleXmlValidationResponse()
		{
			Errors = new List<string>();
		}

		public BlockType Type { get; set; }

		public bool IsValid { get; set; }

		public List<string> Errors { get; set; }
	}
}
