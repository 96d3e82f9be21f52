/*
 * Client that tracks its own CommunicationState and sends catalog paging queries to
 * SoftwareCatalogBroker; a query marks it Opened, and Close, Abort and Dispose all mark it Closed
 * without checking the prior state.
 */
using System;
using System.ServiceModel;

namespace SaaS.LM
{
	public class EntitlementServiceClient : IDisposable
	{
		public CommunicationState State { get; private set; } = CommunicationState.Created;

		public CatalogPagingQueryResult GetCatalogPagingQueryResult(string tenantId, string userName, string password, CatalogPagingQueryRequest request)
		{
			State = CommunicationState.Opened;
			return SoftwareCatalogBroker.EntitlementServiceStandIn.GetCatalogPagingQueryResult(tenantId, userName, request);
		}

		public void Close()
		{
			State = CommunicationState.Closed;
		}

		public void Abort()
		{
			State = CommunicationState.Closed;
		}

		public void Dispose()
		{
			Close();
		}
	}
}
