namespace SaaS.WebUI.RuleDesigner.src
{
	using System;

	/// <summary>
	/// Not found exception
	/// </summary>
	[Serializable]
	public sealed class RuleNotFoundException : SaaS.Exceptions.ExceptionBase
	{
		/// <summary>  
		/// initializes new instance of <see cref="RuleNotFoundException"/> exception class.  
		/// </summary>  
		public RuleNotFoundException()
		{
		}

		/// <summary>  
		/// initializes new instance of <see cref="RuleNotFoundException"/> exception class.  
		/// </summary>  
		/// <param name="message"></param>  
		public RuleNotFoundException(Shared.ExceptionMessage message)
			: base(message)
		{
		}

		/// <summary>  
		/// initializes new instance of <see cref="RuleNotFoundException"/> exception class.  
		/// </summary>  
		/// <param name="message"></param>  
		/// <param name="innerException"></param>  
		public RuleNotFoundException(Shared.ExceptionMessage message, Exception innerException)
			: base(message, innerException)
		{
		}

		/// <summary>  
		/// initializes new instance of <see cref="RuleNotFoundException"/> exception class 
		/// </summary>  
		/// <param name="info"></param>  
		/// <param name="context"></param>  
		private RuleNotFoundException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
			: base(info, context)
		{
		}
	}
}
