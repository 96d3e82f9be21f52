/*
 * One address line built from several sources at once: fields, literal addresses, users, teams,
 * groups and expressions, each in its own list.
 */
using System.Collections.Generic;

namespace MetaDataDefinition.Revisions.R1
{
	public class SendEmailAddressLine
	{
		public List<string> Fields { get; set; }
		public List<string> Addresses { get; set; }
		public List<string> Users { get; set; }
		public List<string> Teams { get; set; }
		public List<string> Groups { get; set; }
		public List<string> Expressions { get; set; }
	}
}
