using System;
using System.Collections.Generic;
using System.Linq;
using BrideRa.Integration.Adapter.Connection;
using Newtonsoft.Json;

namespace BrideRa.Integration.Adapter.Configuration
{
	public class HelperBase
	{
		private static readonly string[] Operators = { "=", "<>", ">", ">=", "<", "<=", "like", "not like", "in", "not in", "is null", "is not null" };
		private static readonly string[] ODataOperators = { "eq", "ne", "gt", "ge", "lt", "le", "and", "or", "not" };
		private static readonly string[] RBVMOperators = { "=", "!=", ">", ">=", "<", "<=", "contains", "startswith", "endswith" };
		private static readonly string[] Tokens = { "$(TenantID)", "$(CurrentDateTime)", "$(LastSyncDateTime)", "$(BatchSize)" };

		protected static readonly Type[] ConnectionDefTypes = { typeof(ConnectionDef), typeof(FileAdapterConnectionDef) };

		public static ConnectionDef GetConnectionDef(string connectionType, string connectionDef)
		{
			var type = ResolveConnectionDefType(connectionType);
			var result = string.IsNullOrEmpty(connectionDef)
				? (ConnectionDef)Activator.CreateInstance(type)
				: (ConnectionDef)JsonConvert.DeserializeObject(connectionDef, type);
			return result ?? (ConnectionDef)Activator.CreateInstance(type);
		}

		public static IAdapterBaseFactory CreateAdapterBaseFactory(ConnectionDef connectionDef)
		{
			throw new NotImplementedException();
		}

		public static string TestConnection(IAdapter adapter)
		{
			try
			{
				adapter.Connect();
				return string.Empty;
			}
			catch (Exception ex)
			{
				return ex.Message;
			}
		}

		public static string GetAssetXML(SyncInfo syncInfo, DataMappingDef mappingDef, ConnectionDef sourceConnectionDef, ConnectionDef targetConnectionDef, bool bypassDownload)
		{
			throw new NotImplementedException();
		}

		public static IEnumerable<DisplayTransformMethodDef> GetTransformationMethods()
		{
			return new[]
			{
				new DisplayTransformMethodDef { Name = "Trim", DisplayName = "Trim", Parameters = new string[0] },
				new DisplayTransformMethodDef { Name = "Upper", DisplayName = "Upper case", Parameters = new string[0] },
				new DisplayTransformMethodDef { Name = "Lower", DisplayName = "Lower case", Parameters = new string[0] },
				new DisplayTransformMethodDef { Name = "Substring", DisplayName = "Substring", Parameters = new[] { "start", "length" } },
				new DisplayTransformMethodDef { Name = "Replace", DisplayName = "Replace", Parameters = new[] { "oldValue", "newValue" } },
				new DisplayTransformMethodDef { Name = "Concat", DisplayName = "Concatenate", Parameters = new[] { "value" } },
				new DisplayTransformMethodDef { Name = "DateFormat", DisplayName = "Date format", Parameters = new[] { "format" } }
			};
		}

		public static IEnumerable<string> GetTokens()
		{
			return Tokens;
		}

		public static IEnumerable<string> GetOperators()
		{
			return Operators;
		}

		public static IEnumerable<string> GetODataOperators()
		{
			return ODataOperators;
		}

		public static IEnumerable<string> GetRBVMOperators()
		{
			return RBVMOperators;
		}

		protected static Type ResolveConnectionDefType(string connectionType)
		{
			if (string.IsNullOrEmpty(connectionType))
			{
				return typeof(ConnectionDef);
			}

			return ConnectionDefTypes.FirstOrDefault(t => string.Equals(t.FullName, connectionType, StringComparison.OrdinalIgnoreCase)
					|| string.Equals(t.Name, connectionType, StringComparison.OrdinalIgnoreCase))
				?? Type.GetType(connectionType, false, true)
				?? typeof(ConnectionDef);
		}
	}
}
