public sealed class dw<TSuccess, TMessage>
{
	public dw(TSuccess success, TMessage message)
	{
		this.success = success;
		this.message = message;
	}

	public TSuccess success { get; }

	public TMessage message { get; }
}
