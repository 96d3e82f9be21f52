namespace DataLayer.Html.Parser {
using System.Collections.Generic;
using System.Text;

/// <summary>
/// Html tag.
/// </summary>
public sealed class Tag {
	/// <summary>
	/// Initializes a new instance of the <see cref="Tag"/> class.
	/// </summary>
	public Tag() {
		Name = new StringBuilder();
	}

	/// <summary>
	/// Whether this <see cref="Tag"/> is self-closing.
	/// </summary>
	/// <value>
	/// 	<c>true</c> if self-closing; otherwise, <c>false</c>.
	/// </value>
	public bool SelfClosing { get; set; }

	/// <summary>
	/// Gets or sets the <see cref="DataLayer.Html.Parser.Tag"/> type.
	/// </summary>
	/// <value>
	/// The type.
	/// </value>
	public TagType Type { get; set; }

	/// <summary>
	/// Gets or sets the name.
	/// </summary>
	/// <value>
	/// The name.
	/// </value>
	public StringBuilder Name { get; set; }

	/// <summary>
	/// Gets or sets the attributes.
	/// </summary>
	/// <value>
	/// The attributes.
	/// </value>
	public ICollection<Attribute> Attributes { get; set; } = new List<Attribute>();

	/// <summary>
	/// Appends a character to the <see cref="Name"/> attribute string.
	/// </summary>
	/// <param name="appendChar">The append character.</param>
	public StringBuilder AppendName(char appendChar) {
		return Name.Append(appendChar);
	}

	/// <summary>
	/// Determines whether this <see cref="Tag"/> instance is empty.
	/// </summary>
	public bool IsEmpty() {
		return Name.Length == 0;
	}
}
}
