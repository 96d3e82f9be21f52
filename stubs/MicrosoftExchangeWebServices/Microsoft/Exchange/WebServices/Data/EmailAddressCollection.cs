// Stands in for the EWS Managed API (Microsoft.Exchange.WebServices) (no NuGet package here): Microsoft.Exchange.WebServices.Data.EmailAddressCollection.
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.Exchange.WebServices.Data
{
	public sealed class EmailAddressCollection : IEnumerable<EmailAddress>
	{
		private readonly List<EmailAddress> _items = new List<EmailAddress>();

		public int Count
		{
			get { return _items.Count; }
		}

		public EmailAddress this[int index]
		{
			get { return _items[index]; }
		}

		public void Add(EmailAddress emailAddress)
		{
			_items.Add(emailAddress);
		}

		public EmailAddress Add(string smtpAddress)
		{
			var address = new EmailAddress(smtpAddress);
			_items.Add(address);
			return address;
		}

		public void Clear()
		{
			_items.Clear();
		}

		public IEnumerator<EmailAddress> GetEnumerator()
		{
			return _items.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
