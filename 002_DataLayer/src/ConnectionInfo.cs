/*
 * A serializable set of fields that describe a stored external connection: its name, type, server,
 * database, credentials and settings.
 */
using System;

namespace DataLayer
{
	[Serializable]
	public class ConnectionInfo
	{
		public string RecId { get; set; }

		public string Name { get; set; }

		public string Type { get; set; }

		public string Description { get; set; }

		public string Server { get; set; }

		public string Database { get; set; }

		public string UserName { get; set; }

		public string Password { get; set; }

		public string Settings { get; set; }
	}
}
