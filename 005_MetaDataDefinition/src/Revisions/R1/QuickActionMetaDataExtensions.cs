/*
 * Flattens quick actions depth-first, yielding each action before the members of any composite
 * inside it, so [A, C(B, D)] gives A, C, B, D. A null list yields nothing, null entries are
 * skipped, and enumeration is lazy.
 */
using System.Collections.Generic;

namespace MetaDataDefinition.Revisions.R1
{
	public static class QuickActionMetaDataExtensions
	{
		public static IEnumerable<QuickActionMetaData> GetFlattenedActionList(this IEnumerable<QuickActionMetaData> actions)
		{
			if (actions == null)
				yield break;
			foreach (var action in actions)
			{
				if (action == null)
					continue;
				yield return action;
				if (action is CompositeActionMetaData composite)
				{
					foreach (var child in composite.actions.GetFlattenedActionList())
						yield return child;
				}
			}
		}
	}
}
