namespace DataLayer.Html.Parser {
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using SaaS.Exceptions;
using SaaS.Shared;

[SuppressMessage("Microsoft.Naming", "CA1710:IdentifiersShouldHaveCorrectSuffix")]
/// <summary>
/// General parsing exception class.
/// </summary>
[Serializable()]
public sealed class HtmlParserException : ExceptionBase {
	/// <summary>
	/// Initializes a new instance of the <see cref="HtmlParserException"/> class.
	/// </summary>
	public HtmlParserException() { }

	/// <summary>
	/// Initializes a new instance of the <see cref="HtmlParserException"/> class.
	/// </summary>
	/// <param name="message">The message.</param>
	public HtmlParserException(ExceptionMessage message) : base(message) { }


	/// <summary>
	/// Initializes a new instance of the <see cref="HtmlParserException"/> class.
	/// </summary>
	/// <param name="message">The message.</param>
	/// <param name="innerException">The inner exception.</param>
	public HtmlParserException(ExceptionMessage message, Exception innerException) : base(message, innerException) { }

	#region Serialization code

	/// <summary>
	/// Initializes a new instance of the <see cref="HtmlParserException"/> class.
	/// </summary>
	/// <param name="info">The <see cref="T:System.Runtime.Serialization.SerializationInfo"/> that holds the serialized object data about the exception being thrown.</param>
	/// <param name="context">The <see cref="T:System.Runtime.Serialization.StreamingContext"/> that contains contextual information about the source or destination.</param>
	[SuppressMessage("Microsoft.Usage", "CA2236:CallBaseClassMethodsOnISerializableTypes", Justification = "Default (empty) constructor is called")]
	private HtmlParserException(SerializationInfo info, StreamingContext context) : base(info, context) { }

	#endregion
}
}
