// Stands in for the Azure Service Bus namespace that SpendIntelligence reads its queues from (no bus can be had here): a message
// sent to a queue is kept as a file App_Data/ServiceBus/<queue>/<sequence>.json under the application's folder until it is received.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace AzureServiceBusStandIn
{
	public static class ServiceBusQueues
	{
		private static readonly object Gate = new object();
		private static long _sequence;

		private static string Folder(string queue)
		{
			return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data", "ServiceBus", queue);
		}

		public static void Send(string queue, string body)
		{
			lock (Gate)
			{
				Directory.CreateDirectory(Folder(queue));
				File.WriteAllText(Path.Combine(Folder(queue), DateTime.UtcNow.Ticks.ToString("D20") + "-" + (++_sequence).ToString("D8") + ".json"), body);
			}
		}

		// the queue's messages in the order they were sent; they leave the queue
		public static List<string> ReceiveAll(string queue)
		{
			lock (Gate)
			{
				if (!Directory.Exists(Folder(queue)))
					return new List<string>();
				var files = Directory.GetFiles(Folder(queue), "*.json").OrderBy(f => f, StringComparer.Ordinal).ToList();
				var messages = files.Select(File.ReadAllText).ToList();
				files.ForEach(File.Delete);
				return messages;
			}
		}
	}
}
