/// <summary>
/// Immutable three-part answer to an XSLT upload: a success value, a message and the XSLT, each of
/// a type the caller chooses.
/// </summary>
public sealed class XsltUploadAnswer<TSuccess, TMessage, TXslt>
{
	public XsltUploadAnswer(TSuccess success, TMessage message, TXslt xslt)
	{
		this.success = success;
		this.message = message;
		this.xslt = xslt;
	}

	public TSuccess success { get; }

	public TMessage message { get; }

	public TXslt xslt { get; }
}
