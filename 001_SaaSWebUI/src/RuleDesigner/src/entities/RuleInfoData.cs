/*
 * Carries a field name plus Edited and Deleted string lists, which the constructor creates empty.
 */
namespace SaaS.WebUI.RuleDesigner.src.entities
{
	using System.Collections.Generic;

	public class RuleInfoData
	{
		public RuleInfoData()
		{
			Edited = new List<string>();
			Deleted = new List<string>();
		}

		public List<string> Edited { get; set; }

		public List<string> Deleted { get; set; }

		public string FieldName { get; set; }
	}
}
