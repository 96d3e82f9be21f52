/*
 * Field attribute that carries the descriptive data of one right: ID, name, description, alias and
 * an optional view verb. All values are fixed at construction, and the four-argument constructor
 * leaves ViewVerb null. Only one may be applied per field, and it is not inherited.
 */
using System;

namespace DataLayer.Security.AccessRights
{
	[AttributeUsage(AttributeTargets.Field, AllowMultiple = false, Inherited = false)]
	public sealed class ModuleRightDefinitionAttribute : Attribute
	{
		public ModuleRightDefinitionAttribute(string id, string name, string description, string alias)
			: this(id, name, description, alias, null)
		{
		}

		public ModuleRightDefinitionAttribute(string id, string name, string description, string alias, string viewVerb)
		{
			ID = id;
			Name = name;
			Description = description;
			Alias = alias;
			ViewVerb = viewVerb;
		}

		public string ID { get; private set; }

		public string Name { get; private set; }

		public string Description { get; private set; }

		public string Alias { get; private set; }

		public string ViewVerb { get; private set; }
	}
}
