/*
 * Process-wide holder of the meta compatibility logic. Until Initialize installs an
 * implementation, GetMetaRevision asks TenantUtility and ValidateMetaRevision accepts only an
 * exact revision match. After that, both calls go to the installed object. Initialize replaces the
 * instance, so a reference to Instance taken earlier keeps the old behaviour.
 */
using System;

namespace MetaDataDefinition
{
	public sealed class MetaCompatibilityController
	{
		private static MetaCompatibilityController _instance = new MetaCompatibilityController(null);

		private readonly AbstractBaseMetaCompatibilityImpl _impl;

		private MetaCompatibilityController(AbstractBaseMetaCompatibilityImpl impl)
		{
			_impl = impl;
		}

		public static MetaCompatibilityController Instance => _instance;

		public static void Initialize(AbstractBaseMetaCompatibilityImpl impl)
		{
			if (impl == null)
				throw new ArgumentNullException(nameof(impl));
			// A null implementation is rejected, so the fallback applies only before the first
			// Initialize.
			_instance = new MetaCompatibilityController(impl);
		}

		public int GetMetaRevision(string tenantId)
		{
			return _impl == null ? TenantUtility.GetMetaRevision(tenantId) : _impl.GetMetaRevision(tenantId);
		}

		public void ValidateMetaRevision(string tenantId, int currentDbRevision, int expectedDbRevision, out bool isValidVersion, out string appropriateDataLayerRelease)
		{
			if (_impl == null)
			{
				appropriateDataLayerRelease = null;
				isValidVersion = currentDbRevision == expectedDbRevision;
				return;
			}
			_impl.ValidateMetaRevision(tenantId, currentDbRevision, expectedDbRevision, out isValidVersion, out appropriateDataLayerRelease);
		}
	}
}
