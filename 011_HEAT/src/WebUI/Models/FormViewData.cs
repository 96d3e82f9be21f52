/*
 * Form data: the data model, its final-state status, and tab counts keyed by int.
 */
using System.Collections.Generic;
using DataLayer;

namespace HEAT.WebUI.Models
{
	public class FormViewData
	{
		public DataModel DataModel { get; set; }

		public FinalStateStatus FinalStateStatus { get; set; }

		public Dictionary<int, int> TabsCount { get; set; }
	}
}
