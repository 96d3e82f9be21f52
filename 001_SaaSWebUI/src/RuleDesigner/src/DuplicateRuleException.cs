namespace SaaS.WebUI.RuleDesigner.src
{
	using System;

	/// <summary>
	/// Duplicate rule exception.
	/// </summary>
	[Serializable]
	public sealed class DuplicateRuleException : SaaS.Exceptions.ExceptionBase
	{
		/// <summary>  
		/// initializes new instance of <see cref="DuplicateRuleException"/> exception class.  
		/// </summary>  
		public DuplicateRuleException()
		{
		}

		/// <summary>  
		/// initializes new instance of <see cref="DuplicateRuleException"/> exception class.  
		/// </summary>  
		/// <param name="message"></param>  
		public DuplicateRuleException(Shared.ExceptionMessage message)
			: base(message)
		{
		}

		/// <summary>  
		/// initializes new instance of <see cref="DuplicateRuleException"/> exception class.  
		/// </summary>  
		/// <param name="message"></param>  
		/// <param name="innerException"></param>  
		public DuplicateRuleException(Shared.ExceptionMessage message, Exception innerException)
			: base(message, innerException)
		{
		}

		/// <summary>  
		/// initializes new instance of <see cref="DuplicateRuleException"/> exception class 
		/// </summary>  
		/// <param name="info"></param>  
		/// <param name="context"></param>  
		private DuplicateRuleException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
			: base(info, context)
		{
		}
	}
}
