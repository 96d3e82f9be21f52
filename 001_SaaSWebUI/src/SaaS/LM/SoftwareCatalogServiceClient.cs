/*
 * Client whose state moves from Opening to Opened around the broker connect; if the connect
 * throws, State stays Opening. Close, Abort and Dispose all set Closed.
 */
using System;
using System.ServiceModel;

namespace SaaS.LM
{
	public class SoftwareCatalogServiceClient : IDisposable
	{
		public CommunicationState State { get; private set; } = CommunicationState.Created;

		public void Connect()
		{
			State = CommunicationState.Opening;
			SoftwareCatalogBroker.SoftwareCatalogBrokerStandIn.Connect();
			State = CommunicationState.Opened;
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
