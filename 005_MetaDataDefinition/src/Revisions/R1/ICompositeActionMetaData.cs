/*
 * Quick action contract whose actions are further quick actions, which may be composite
 * themselves.
 */
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public interface ICompositeActionMetaData : IQuickActionMetaData
	{
		IReadOnlyList<IQuickActionMetaData> actions { get; }
	}
}
