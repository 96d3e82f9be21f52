/*
 * Hands out one field resolver per object reference, building it through the provider on first
 * request and keeping it in a caching strategy that must be assigned once, before GetRecord.
 */
using System;

namespace DataLayer.AbsoluteReferences
{
	/// <summary>
	/// Locator for qualified record resolvers.
	/// </summary>
	internal class RecordLocator : IRecordLocator
	{
		private CachingStrategy<ObjectReference, IQualifiedFieldResolver> cachingStrategy;
		private IQualifiedFieldResolverProvider resolverProvider;

		public RecordLocator(IQualifiedFieldResolverProvider provider)
		{
			this.resolverProvider = provider;
		}

		public IQualifiedFieldResolver GetRecord(ObjectReference objectReference, ISelectorQualifier referencedQualifier)
		{
			if (this.cachingStrategy == null)
			{
				throw new InvalidOperationException("Caching strategy is not initialized");
			}

			// The key is the reference alone, so a resolver created for one qualifier is returned
			// for later requests with any qualifier.
			var resolver = this.cachingStrategy.GetItem(objectReference);

			if (resolver == null)
			{
				// This and Other resolvers are never built by the provider; they must already be
				// cached.
				if (objectReference == ObjectReference.ThisObject || objectReference == ObjectReference.OtherObject)
				{
					throw new InvalidOperationException("Record for 'This' or 'Other' object was not supplied during initialization.");
				}

				resolver = CreateFieldResolver(objectReference, referencedQualifier);
				this.cachingStrategy.AddItem(objectReference, resolver);
			}
			return resolver;
		}

		private IQualifiedFieldResolver CreateFieldResolver(ObjectReference objectReference, ISelectorQualifier referencedQualifier)
		{
			return this.resolverProvider.CreateFieldResolver(objectReference, referencedQualifier);
		}

		public CachingStrategy<ObjectReference, IQualifiedFieldResolver> CachingStrategy
		{
			get
			{
				return this.cachingStrategy;
			}
			set
			{
				// A second assignment throws, even with the same instance.
				if (this.cachingStrategy != null)
				{
					throw new InvalidOperationException("Caching strategy is already intialized.");
				}
				this.cachingStrategy = value;
			}
		}
	}
}
