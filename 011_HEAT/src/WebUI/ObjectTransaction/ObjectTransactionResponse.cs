/*
 * The result of a save or action: a saved flag, the completion state, the legacy response and a
 * list of UI actions.
 */
using System.Collections.Generic;
using DataLayer;

namespace HEAT.WebUI.ObjectTransaction
{
	public class ObjectTransactionResponse
	{
		public bool Saved { get; set; }

		public CompletionState CompletionState { get; set; }

		public SaveAndActionResponse LegacyResponse { get; set; }

		public List<object> UIActions { get; set; }
	}
}
