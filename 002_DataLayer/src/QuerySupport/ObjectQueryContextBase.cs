/*
 * Turns a table specifier into a LINQ queryable whose element type carries that specifier. The
 * static constructor creates one run-only dynamic assembly and module for the process.
 * GetObjectResourceType defines an empty type for each specifier name in that module and caches it
 * in a shared dictionary. CreateQuery closes the given resource and queryable generic types over
 * that type, then instantiates the queryable with a fresh default parser and the executor the
 * subclass supplies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Resources;
using DataLayer.QuerySupport;
using Remotion.Linq;
using Remotion.Linq.Parsing.Structure;
using ResourceEntryInfo = System.Collections.DictionaryEntry;

namespace DataLayer.QuerySupport
{
	public abstract class ObjectQueryContextBase : IObjectQueryContext
	{
		static ObjectQueryContextBase()
		{
			ObjectResourceTypes = new Dictionary<string, Type>();

			AssemblyName assemblyName = Assembly.GetExecutingAssembly().GetName();
			DynamicAssemblyModuleNamespaceName = assemblyName.Name + ".DynamicTypes";

			AssemblyName objectContextTypesAssemblyName = new AssemblyName();
			objectContextTypesAssemblyName.Name = DynamicAssemblyModuleNamespaceName;

			// The assembly gets a fresh GUID as its name, while the module and the namespace of
			// the generated types use the DynamicTypes name.
			AssemblyName dynamicassemblyName = new AssemblyName(Guid.NewGuid().ToString());
			AssemblyBuilder assemblyBuilder = AssemblyBuilder.DefineDynamicAssembly(dynamicassemblyName, AssemblyBuilderAccess.Run);
			ObjectResourceTypesModuleBuilder = assemblyBuilder.DefineDynamicModule(DynamicAssemblyModuleNamespaceName);
		}

		protected ObjectQueryContextBase(ISessionContext sessionContext)
		{
			SessionContext = sessionContext;
		}

		public static string DynamicAssemblyModuleNamespaceName
		{
			get;
			private set;
		}

		protected static Dictionary<string, Type> ObjectResourceTypes
		{
			get;
			private set;
		}

		protected static ModuleBuilder ObjectResourceTypesModuleBuilder
		{
			get;
			private set;
		}

		protected ISessionContext SessionContext
		{
			get;
			private set;
		}

		protected virtual System.Linq.IOrderedQueryable CreateQuery<T>(T objectResourceSpecifier, Type objectResourceGenericType, Type objectQueryableGenericType)
		{
			IQueryParser queryParser = CreateQueryParser();

			IQueryExecutor queryExecutor = CreateQueryExecutor();

			Type objectResourceType = GetObjectResourceType(objectResourceSpecifier);

			// Example: with ObjectQueryContext, specifier "crm#contact" gives
			// ObjectResource<crm__contact>, and the result is
			// ObjectQueryable<ObjectResource<crm__contact>>, built through its (IQueryParser,
			// IQueryExecutor) constructor.
			Type objectResourceGenericTypeInstance = objectResourceGenericType.MakeGenericType(objectResourceType);

			return Activator.CreateInstance(objectQueryableGenericType.MakeGenericType(objectResourceGenericTypeInstance), queryParser, queryExecutor) as System.Linq.IOrderedQueryable;
		}

		protected abstract IQueryExecutor CreateQueryExecutor();

		protected virtual IQueryParser CreateQueryParser()
		{
			return QueryParser.CreateDefault();
		}

		protected abstract string GetObjectResourceTypeFullName<T>(T objectResourceSpecifier);

		protected abstract string GetObjectResourceTypeName<T>(T objectResourceSpecifier);

		protected virtual Type GetObjectResourceType<T>(T objectResourceSpecifier)
		{
			Type objectResourceType;
			string objectResourceTypeName = GetObjectResourceTypeName(objectResourceSpecifier);

			// The lock covers lookup, definition and insertion together, so concurrent callers
			// share one type per name; the dictionary is keyed by the short name, while the type
			// is defined under the full name.
			lock (ObjectResourceTypes)
			{
				if (!ObjectResourceTypes.TryGetValue(objectResourceTypeName, out objectResourceType))
				{
					string objectResourceTypeFullName = GetObjectResourceTypeFullName(objectResourceSpecifier);
					TypeBuilder typebuilder = ObjectResourceTypesModuleBuilder.DefineType(objectResourceTypeFullName);
					objectResourceType = typebuilder.CreateTypeInfo();
					ObjectResourceTypes.Add(objectResourceTypeName, objectResourceType);
				}
			}

			return objectResourceType;
		}
	}
}
