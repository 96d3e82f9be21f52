/*
 * A quick action made of a list of further quick actions, exposed to the read-only interface as
 * that same list.
 */
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public class CompositeActionMetaData : QuickActionMetaData, ICompositeActionMetaData
	{
		public List<QuickActionMetaData> actions { get; set; }

		IReadOnlyList<IQuickActionMetaData> ICompositeActionMetaData.actions => actions;
	}
}
