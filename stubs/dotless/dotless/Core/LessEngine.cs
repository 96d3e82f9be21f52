// Stands in for dotless (LESS compiler) (no NuGet package here): dotless.Core.LessEngine.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace dotless.Core
{
	/// <summary>
	/// A small LESS subset: variables (declared in the source or given as parameters) are substituted and
	/// line comments are removed. Nested rules, mixins and functions pass through unchanged.
	/// </summary>
	public class LessEngine : ILessEngine
	{
		private static readonly Regex Declaration = new Regex(@"^\s*@([A-Za-z0-9_-]+)\s*:\s*([^;]*);\s*$", RegexOptions.Multiline);
		private static readonly Regex LineComment = new Regex(@"(?<!:)//[^\r\n]*");

		public LessEngine()
		{
			Variables = new Dictionary<string, string>(StringComparer.Ordinal);
			// no transformation has failed yet (the caller asks after an optional second file it may not have transformed)
			LastTransformationSuccessful = true;
		}

		public IDictionary<string, string> Variables { get; private set; }

		public bool LastTransformationSuccessful { get; private set; }

		public string LastTransformationError { get; private set; }

		public string TransformToCss(string source, string fileName)
		{
			try
			{
				var text = LineComment.Replace(source ?? string.Empty, string.Empty);
				var variables = new Dictionary<string, string>(Variables, StringComparer.Ordinal);
				text = Declaration.Replace(text, m =>
				{
					if (!variables.ContainsKey(m.Groups[1].Value))
					{
						variables[m.Groups[1].Value] = m.Groups[2].Value.Trim();
					}

					return string.Empty;
				});

				foreach (var name in variables.Keys.OrderByDescending(k => k.Length))
				{
					text = text.Replace("@" + name, Resolve(variables, name, 0));
				}

				LastTransformationSuccessful = true;
				LastTransformationError = null;
				return text;
			}
			catch (Exception ex)
			{
				LastTransformationSuccessful = false;
				LastTransformationError = string.Format("{0}: {1}", fileName, ex.Message);
				return string.Empty;
			}
		}

		private static string Resolve(IDictionary<string, string> variables, string name, int depth)
		{
			var value = variables[name];
			if (depth > 16 || value.IndexOf('@') < 0)
			{
				return value;
			}

			foreach (var other in variables.Keys.Where(k => k != name).OrderByDescending(k => k.Length))
			{
				value = value.Replace("@" + other, Resolve(variables, other, depth + 1));
			}

			return value;
		}
	}
}
