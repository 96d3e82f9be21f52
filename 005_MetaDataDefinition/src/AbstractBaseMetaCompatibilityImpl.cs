/*
 * Base for tenant meta revision checks: subclasses supply GetMetaRevision and may override
 * ValidateMetaRevision.
 */
namespace MetaDataDefinition
{
	public abstract class AbstractBaseMetaCompatibilityImpl
	{
		public abstract int GetMetaRevision(string tenantId);

		public virtual void ValidateMetaRevision(string tenantId, int currentDbRevision, int expectedDbRevision, out bool isValidVersion, out string appropriateDataLayerRelease)
		{
			appropriateDataLayerRelease = null;
			var metaRevision = GetMetaRevision(tenantId);
			// Valid on an exact match, or when a positive meta revision is at least the current
			// one: current 5, expected 7 and meta 6 passes, while meta 0 allows only the exact
			// match.
			isValidVersion = currentDbRevision == expectedDbRevision || (metaRevision > 0 && currentDbRevision <= metaRevision);
		}
	}
}
