/*
 * Class attribute that holds a module's ID, name, description and alias, all set once by the
 * constructor. Only one may be applied per class, and subclasses do not inherit it.
 */
using System;

namespace DataLayer.Security.AccessRights
{
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
	public sealed class ModuleSecurityDefinitionAttribute : Attribute
	{
		public ModuleSecurityDefinitionAttribute(string id, string name, string description, string alias)
		{
			ID = id;
			Name = name;
			Description = description;
			Alias = alias;
		}

		public string ID { get; private set; }

		public string Name { get; private set; }

		public string Description { get; private set; }

		public string Alias { get; private set; }
	}
}
