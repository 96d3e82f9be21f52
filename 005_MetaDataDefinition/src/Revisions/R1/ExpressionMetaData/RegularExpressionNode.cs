/*
 * Expression-tree node that stores a regular-expression pattern and its flag letters, and turns
 * both into a .NET Regex on request.
 */
using System.Text.RegularExpressions;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public partial class ExpressionMetaData
	{
		public class RegularExpressionNode : ExpressionNode, IRegularExpressionNode
		{
			public string Value { get; set; }
			public string Flags { get; set; }

			/// <summary>
			/// Builds a new Regex on every read. Flag letters ignore case and unknown letters are
			/// skipped, so "Ix" gives IgnoreCase plus IgnorePatternWhitespace. An invalid pattern
			/// throws when this is read, not when Value is set.
			/// </summary>
			public Regex Regex
			{
				get
				{
					var options = RegexOptions.None;
					foreach (var flag in Flags ?? string.Empty)
					{
						switch (char.ToLowerInvariant(flag))
						{
							case 'i': options |= RegexOptions.IgnoreCase; break;
							case 'm': options |= RegexOptions.Multiline; break;
							case 's': options |= RegexOptions.Singleline; break;
							case 'x': options |= RegexOptions.IgnorePatternWhitespace; break;
						}
					}
					// A null Value becomes the empty pattern, which matches every input.
					return new Regex(Value ?? string.Empty, options);
				}
			}

			public RegularExpressionNode()
			{
				Kind = NodeKind.RegularExpression;
			}
		}
	}
}
