/*
 * Wraps a public field or public property behind one shape, so tree building can read, write and
 * inspect attributes without caring which kind of member it is. Fields are looked up before
 * properties, and the extension methods create wrappers for all public members of a type.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;

namespace DataLayer
{
	#region AbstractFieldInfo - for unifying fields and properties
    public class AbstractFieldInfo
    {
        /// <summary>
        /// Cache key of type full name and member name; it names the type passed in, not the
        /// declaring type.
        /// </summary>
        public KeyValuePair<string, string> MyInfo;

        public AbstractFieldInfo(Type type, string name)
        {
            this.MyInfo = new KeyValuePair<string, string>(type.FullName, name);

            this.Name = name;

            // Name-only GetField and GetProperty find public members only; a name that matches
            // neither throws ApplicationException.
            System.Reflection.FieldInfo fi = type.GetField(name);
            if (fi == null)
            {
                System.Reflection.PropertyInfo pi = type.GetProperty(name);
                if (pi == null)
                    throw new ApplicationException(S._S("Field/property {0} not found on type {1}", new string[] { name, type.FullName }));

                // A property goes through its public getter and setter on each call, while a field
                // binds directly to FieldInfo.GetValue and SetValue.
                this.GetValue = target => pi.GetGetMethod().Invoke(target, null);
                this.SetValue = (target, value) => pi.GetSetMethod().Invoke(target, new object[] { value });
                this.MemberInfo = pi;
                this.FieldType = pi.PropertyType;
            }
            else
            {
                this.GetValue = fi.GetValue;
                this.SetValue = fi.SetValue;
                this.MemberInfo = fi;
                this.FieldType = fi.FieldType;
            }
		}

		public Type FieldType { get; private set; }

		public Type DeclaringType { get { return MemberInfo.DeclaringType; } }

		public Type ReflectedType { get { return MemberInfo.ReflectedType; } }

		public MemberTypes MemberType { get { return MemberInfo.MemberType; } }

		public string Name { get; private set; }

		public Func<object, object> GetValue { get; private set; }

		public Action<object,object> SetValue { get; private set; }

		private MemberInfo MemberInfo { get; set; }

		public Object[] GetCustomAttributes(bool inherit)
		{
			return MemberInfo.GetCustomAttributes(inherit);
		}

		public Object[] GetCustomAttributes(Type attributeType, bool inherit)
		{
			return MemberInfo.GetCustomAttributes(attributeType, inherit);
		}
		
		public bool IsJsonLiteral
		{
			get
			{
				// True only for string members carrying JsonLiteralAttribute, counting inherited
				// attributes.
				return FieldType.Equals(typeof(string)) && GetCustomAttributes(typeof(MetaDataDefinition.Attributes.JsonLiteralAttribute), true).Any();
			}
		}
	}

	#region Extension methods
	public static class AbstractFieldInfoExtensions
	{
        public static AbstractFieldInfo GetAbstractField(this Type type, string name)
        {
            return new AbstractFieldInfo(type, name);
        }

		public static IEnumerable<AbstractFieldInfo> GetAbstractFields(this Type type)
		{
			// Fields come first, then properties. The sequence is lazy, so each enumeration builds
			// new wrappers by name.
			var fields = type.GetFields().Select(fi => new AbstractFieldInfo(type, fi.Name));
			var properties = type.GetProperties().Select(pi => new AbstractFieldInfo(type, pi.Name));
			return fields.Concat(properties);
		}
	}
	#endregion
	#endregion
}
