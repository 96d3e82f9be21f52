/*
 * A tree query's reply, with Success defaulting to true, an optional message, and the returned
 * nodes.
 */
using System.Collections.Generic;

namespace HEAT.WebUI.ClientObjectQuery
{
	public class TreeResponse
	{
		public bool Success { get; set; } = true;

		public string Message { get; set; }

		public List<TreeNode> Nodes { get; set; } = new List<TreeNode>();
	}
}
