// Stands in for Ext.Direct.Mvc.DirectException of the Ext.Direct.Mvc library.
using System;
using System.Runtime.Serialization;

namespace Ext.Direct.Mvc
{
	[Serializable]
	public class DirectException : Exception
	{
		public DirectException()
		{
		}

		public DirectException(string message)
			: base(message)
		{
		}

		public DirectException(string message, Exception innerException)
			: base(message, innerException)
		{
		}

		protected DirectException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}
	}
}
