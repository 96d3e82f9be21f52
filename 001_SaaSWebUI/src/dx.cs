public sealed class dx<TSuccess, TMessage, TXslt>
{
	public dx(TSuccess success, TMessage message, TXslt xslt)
	{
		this.success = success;
		this.message = message;
		this.xslt = xslt;
	}

	public TSuccess success { get; }

	public TMessage message { get; }

	public TXslt xslt { get; }
}
