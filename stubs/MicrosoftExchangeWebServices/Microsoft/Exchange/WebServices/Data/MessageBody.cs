// Stands in for the EWS Managed API (Microsoft.Exchange.WebServices) (no NuGet package here): Microsoft.Exchange.WebServices.Data.MessageBody.
namespace Microsoft.Exchange.WebServices.Data
{
	public sealed class MessageBody
	{
		public MessageBody()
		{
		}

		public MessageBody(string text)
			: this(BodyType.HTML, text)
		{
		}

		public MessageBody(BodyType bodyType, string text)
		{
			BodyType = bodyType;
			Text = text;
		}

		public BodyType BodyType { get; set; }

		public string Text { get; set; }

		public static implicit operator MessageBody(string textBody)
		{
			return new MessageBody(textBody);
		}

		public static implicit operator string(MessageBody messageBody)
		{
			return messageBody == null ? null : messageBody.Text;
		}
	}
}
