public sealed class dy<TSuccess, TMessage, TContent>
{
	public dy(TSuccess success, TMessage message, TContent content)
	{
		this.success = success;
		this.message = message;
		this.content = content;
	}

	public TSuccess success { get; }

	public TMessage message { get; }

	public TContent content { get; }
}
