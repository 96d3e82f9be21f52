// Stands in for dotless (LESS compiler) (no NuGet package here): dotless.Core.ParameterDecorator.
using System;
using System.Text;

namespace dotless.Core
{
	public class ParameterDecorator : ILessEngine
	{
		private readonly IParameterSource _parameterSource;

		public ParameterDecorator(ILessEngine underlying, IParameterSource parameterSource)
		{
			if (underlying == null)
			{
				throw new ArgumentNullException("underlying");
			}

			Underlying = underlying;
			_parameterSource = parameterSource;
		}

		public ILessEngine Underlying { get; private set; }

		public bool LastTransformationSuccessful
		{
			get { return Underlying.LastTransformationSuccessful; }
		}

		public string LastTransformationError
		{
			get { return Underlying.LastTransformationError; }
		}

		public string TransformToCss(string source, string fileName)
		{
			var declarations = new StringBuilder();
			if (_parameterSource != null)
			{
				foreach (var parameter in _parameterSource.GetParameters())
				{
					if (!string.IsNullOrEmpty(parameter.Key) && !string.IsNullOrEmpty(parameter.Value))
					{
						// Unlike dotless, declarations are not test-parsed, so an invalid value is
						// passed through rather than replaced by a comment.
						declarations.AppendFormat("@{0}: {1};", parameter.Key.TrimStart('@'), parameter.Value).AppendLine();
					}
				}
			}

			return Underlying.TransformToCss(declarations.ToString() + source, fileName);
		}
	}
}
