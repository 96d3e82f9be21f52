/// <summary>
/// An immutable pair of a success value and a message, both set only by the constructor.
/// </summary>
public sealed class UploadAnswer<TSuccess, TMessage>
{
	public UploadAnswer(TSuccess success, TMessage message)
	{
		this.success = success;
		this.message = message;
	}

	public TSuccess success { get; }

	public TMessage message { get; }
}
