// Stands in for Ext.Direct.Mvc.Attributes.DirectApiAttribute of the Ext.Direct.Mvc library (names the Ext.Direct namespace of a controller).
using System;

namespace Ext.Direct.Mvc.Attributes
{
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
	public sealed class DirectApiAttribute : Attribute
	{
		public DirectApiAttribute()
		{
		}

		public DirectApiAttribute(string name)
		{
			Name = name;
		}

		public string Name { get; set; }
	}
}
