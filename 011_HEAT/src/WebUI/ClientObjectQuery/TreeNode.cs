using System.Collections.Generic;

namespace HEAT.WebUI.ClientObjectQuery
{
	/// <summary>
	/// A node of a tree sent to the client: its id, the text shown, and the field values its children are queried with.
	/// </summary>
	public class TreeNode
	{
		public string Id { get; set; }

		public string Text { get; set; }

		public bool Leaf { get; set; }

		public Dictionary<string, object> FieldValues { get; set; } = new Dictionary<string, object>();
	}
}
