namespace DataLayer.Html.Parser {
using System;
using System.Diagnostics.CodeAnalysis;
using System.Text;

/// <summary>
/// Html attribute
/// </summary>
public sealed class Attribute {
	/// <summary>
	/// Initializes a new instance of the <see cref="Attribute"/> class.
	/// </summary>
	public Attribute() {
		Quote = '"';
		Name = new StringBuilder();
		Value = new StringBuilder();
	}

	/// <summary>
	/// Gets or sets the name.
	/// </summary>
	/// <value>
	/// The name.
	/// </value>
	public StringBuilder Name { get; set; }

	/// <summary>
	/// Gets or sets the value.
	/// </summary>
	/// <value>
	/// The value.
	/// </value>
	public StringBuilder Value { get; set; }

	/// <summary>
	/// Indicates whether this <see cref="Attribute"/> is empty.
	/// </summary>
	/// <value>
	///   <c>true</c> if empty; otherwise, <c>false</c>.
	/// </value>
	public bool Empty { get; set; }

	/// <summary>
	/// Gets the quotation type of this attribute's value. (default: &quot;)
	/// </summary>
	/// <value>
	/// The quote.
	/// </value>
	public char? Quote { get; set; }

	/// <summary>
	/// Appends a character to the <see cref="Name"/> attribute string.
	/// </summary>
	/// <param name="appendChar">The append character.</param>
	public StringBuilder AppendName(char appendChar) {
		return Name.Append(appendChar);
	}

	/// <summary>
	/// Appends a character to the <see cref="Value"/> attribute string.
	/// </summary>
	/// <param name="appendChar">The append character.</param>
	public StringBuilder AppendValue(char appendChar) {
		return Value.Append(appendChar);
	}

	/// <summary>
	/// Appends the string to the <see cref="Value"/> attribute string.
	/// </summary>
	/// <param name="appendString">The append string.</param>
	public StringBuilder AppendValue(string appendString) {
		return Value.Append(appendString);
	}

	/// <summary>
	/// Gets the complete attribute definition (name="value")
	/// </summary>
	[SuppressMessage("Microsoft.Design", "CA1062:Validateargumentsofpubliccmethods", MessageId = "0",Justification = "ToString() is used for string.Concat() method overload")]
	public override string ToString() {
		var quote = Quote.HasValue ? Quote.Value.ToString() : string.Empty;
		
		return Name + "=" + quote + Value + quote;
	}
}
}
