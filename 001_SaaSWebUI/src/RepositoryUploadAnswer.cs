/// <summary>
/// Generic holder of a success value, a message and content, set once in the constructor and
/// exposed read-only.
/// </summary>
public sealed class RepositoryUploadAnswer<TSuccess, TMessage, TContent>
{
	public RepositoryUploadAnswer(TSuccess success, TMessage message, TContent content)
	{
		this.success = success;
		this.message = message;
		this.content = content;
	}

	public TSuccess success { get; }

	public TMessage message { get; }

	public TContent content { get; }
}
