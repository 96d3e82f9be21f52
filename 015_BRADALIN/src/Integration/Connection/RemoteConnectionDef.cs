/*
 * Serializable remote connection settings: host, port number, the flags SSL, SelfSigned,
 * MismatchedName and BypassRevocation, a TimeoutSync value, and ID and PW strings.
 */
using System;
using BrideRa.Integration.Adapter.Configuration;

namespace BRADALIN.Integration.Connection
{
	[Serializable]
	public class RemoteConnectionDef : ConnectionDef
	{
		public string RemoteHost { get; set; }

		public int PortNumber { get; set; }

		public bool SSL { get; set; }

		public bool SelfSigned { get; set; }

		public bool MismatchedName { get; set; }

		public bool BypassRevocation { get; set; }

		public int TimeoutSync { get; set; }

		public string ID { get; set; }

		public string PW { get; set; }
	}
}
