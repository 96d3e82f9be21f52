/*
 * Holds the rule names of one business object grouped by kind, with a single final-state rule name
 * beside the lists.
 */
namespace SaaS.WebUI.RuleDesigner.src.entities
{
	using System.Collections.Generic;

	public class RuleNamesInfo
	{
		/// <summary>
		/// Every list starts empty, so a new instance can be filled with Add without null checks,
		/// though a setter can still replace a list with null.
		/// </summary>
		public RuleNamesInfo()
		{
			InitializationRules = new List<string>();
			EditingRules = new List<string>();
			ReadOnlyRules = new List<string>();
			RequiredRules = new List<string>();
			SavingRules = new List<string>();
			RegExValidationRules = new List<string>();
			ValidationOnSaveRules = new List<string>();
			BusinessRules = new List<string>();
		}

		public string TableRef { get; set; }

		public List<string> InitializationRules { get; set; }

		public List<string> EditingRules { get; set; }

		public List<string> ReadOnlyRules { get; set; }

		public List<string> RequiredRules { get; set; }

		public List<string> SavingRules { get; set; }

		public List<string> RegExValidationRules { get; set; }

		public List<string> ValidationOnSaveRules { get; set; }

		public List<string> BusinessRules { get; set; }

		public string FinalStateRule { get; set; }
	}
}
