// Stands in for the EWS Managed API (Microsoft.Exchange.WebServices) (no NuGet package here): Microsoft.Exchange.WebServices.Data.EmailAddress.
namespace Microsoft.Exchange.WebServices.Data
{
	public class EmailAddress
	{
		public EmailAddress()
		{
		}

		public EmailAddress(string smtpAddress)
		{
			Address = smtpAddress;
		}

		public EmailAddress(string name, string smtpAddress)
		{
			Name = name;
			Address = smtpAddress;
		}

		public string Name { get; set; }

		public string Address { get; set; }

		public static implicit operator EmailAddress(string smtpAddress)
		{
			return new EmailAddress(smtpAddress);
		}

		public override string ToString()
		{
			return string.IsNullOrEmpty(Name) ? Address : string.Format("{0} <{1}>", Name, Address);
		}
	}
}
