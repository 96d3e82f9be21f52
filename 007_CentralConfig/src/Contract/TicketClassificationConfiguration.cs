/*
 * Serializable holder of two URL strings for ticket classification.
 */
using System;

namespace CentralConfig.Contract
{
	[Serializable]
	public class TicketClassificationConfiguration
	{
		public string ModelAPIURL { get; set; }

		public string NeuronsFieldsURL { get; set; }
	}
}
