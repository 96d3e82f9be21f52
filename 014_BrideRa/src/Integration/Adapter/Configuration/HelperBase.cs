/*
 * Static helpers for integration adapters. ResolveConnectionDefType and GetConnectionDef build a
 * connection definition from a type name and JSON, and CreateAdapterBaseFactory picks the file or
 * database factory for it. GetAssetXML connects through that factory and reads rows from its
 * container. It turns each row into an Asset element by running every field map's expression
 * through Evaluate, which recurses through SplitArguments into nested calls and ends in Transform.
 * The operator and token lists are fixed arrays returned as they are.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using BrideRa.Integration.Adapter.Connection;
using BrideRa.Integration.Adapter.DBAccess;
using BrideRa.Integration.Adapter.Files;
using Newtonsoft.Json;

namespace BrideRa.Integration.Adapter.Configuration
{
	public class HelperBase
	{
		private static readonly string[] Operators = { "=", "<>", ">", ">=", "<", "<=", "like", "not like", "in", "not in", "is null", "is not null" };
		private static readonly string[] ODataOperators = { "eq", "ne", "gt", "ge", "lt", "le", "and", "or", "not" };
		private static readonly string[] RBVMOperators = { "=", "!=", ">", ">=", "<", "<=", "contains", "startswith", "endswith" };
		/// <summary>
		/// The token names GetAssetXML fills in; Evaluate returns a bare token's value and replaces
		/// tokens inside quoted literals.
		/// </summary>
		private static readonly string[] Tokens = { "$(TenantID)", "$(CurrentDateTime)", "$(LastSyncDateTime)", "$(BatchSize)" };

		protected static readonly Type[] ConnectionDefTypes = { typeof(ConnectionDef), typeof(FileAdapterConnectionDef) };

		/// <summary>
		/// An empty definition yields a new instance of the resolved type; JSON is deserialized
		/// into that type, and JSON that gives null, such as the text null, also falls back to a
		/// new instance.
		/// </summary>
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
			// files in a folder on this machine, else the tenant's own database (the TenantID of every ConnectionDef)
			var fileConnectionDef = connectionDef as FileAdapterConnectionDef;
			return fileConnectionDef != null ? new FileAdapterFactory(fileConnectionDef) : (IAdapterBaseFactory)new DBAccessFactory(connectionDef);
		}

		/// <summary>
		/// An empty string means the connection succeeded; otherwise the exception's message is
		/// returned instead of being thrown.
		/// </summary>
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

		/// <summary>
		/// The first batch of the source's rows as the mapping makes them: an Asset a row (its source table in Source), a Field
		/// a field map (the target field in Name) whose value is its SourceValueDef.Value: a column (also as table.column), a
		/// 'literal', a token or a transformation method applied to such a value, e.g. Upper(Trim(Title)), Concat(Title, ' - $(TenantID)').
		/// </summary>
		public static string GetAssetXML(SyncInfo syncInfo, DataMappingDef mappingDef, ConnectionDef sourceConnectionDef, ConnectionDef targetConnectionDef, bool bypassDownload)
		{
			// Connect runs first, so a missing folder or an unreachable database throws before any
			// table is read.
			var factory = CreateAdapterBaseFactory(sourceConnectionDef);
			factory.CreateAdapter().Connect();
			var container = factory.CreateContainer();
			// With no mapping, or no source objects listed, every table the container reports is
			// read.
			var tables = mappingDef != null && mappingDef.SourceObjects.Count > 0 ? mappingDef.SourceObjects : container.GetMetadataTableNames().ToList();
			var fieldMaps = mappingDef?.FieldMapDefs ?? new List<FieldMapDef>();
			// TenantID prefers the target definition's tenant, the time is the current UTC time in
			// a fixed invariant format, and LastSyncDateTime is empty.
			var tokens = new Dictionary<string, string>
			{
				["$(TenantID)"] = targetConnectionDef?.TenantID ?? sourceConnectionDef.TenantID,
				["$(CurrentDateTime)"] = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
				["$(LastSyncDateTime)"] = string.Empty,
				["$(BatchSize)"] = syncInfo.Batch.ToString(CultureInfo.InvariantCulture)
			};

			var assets = new XElement("Assets");
			// Rows are produced lazily, table after table, so Take stops reading once the batch is
			// full: with Batch 1 only the first row of the first table that has rows is read, and
			// a Batch of 0 or less reads everything.
			var rows = tables.SelectMany(t => container.GetRows(t).Select(r => new { Table = t, Row = r }));
			foreach (var item in syncInfo.Batch > 0 ? rows.Take(syncInfo.Batch) : rows)
			{
				// Each Asset carries its table as Source and one Field per field map, in map
				// order; a map without a SourceValueDef evaluates an empty expression.
				assets.Add(new XElement("Asset", new XAttribute("Source", item.Table),
					fieldMaps.Select(m => new XElement("Field", new XAttribute("Name", m.TargetField), Evaluate(m.SourceValueDef?.Value, item.Row, tables, tokens, false)))));
			}

			return assets.ToString();
		}

		/// <summary>
		/// Tries, in order, a quoted literal, a bare token, a transformation call and a row column;
		/// isParameter marks the arguments after the first, which may fall back to their own text.
		/// </summary>
		private static string Evaluate(string expression, IDictionary<string, string> row, List<string> tables, Dictionary<string, string> tokens, bool isParameter)
		{
			var text = (expression ?? string.Empty).Trim();
			// A literal in matching single or double quotes loses its quotes and has every token
			// replaced, e.g. ' - $(TenantID)' with tenant T1 gives " - T1".
			if (text.Length >= 2 && (text[0] == '\'' || text[0] == '"') && text[text.Length - 1] == text[0])
			{
				return tokens.Aggregate(text.Substring(1, text.Length - 2), (s, t) => s.Replace(t.Key, t.Value));
			}

			if (tokens.ContainsKey(text))
			{
				return tokens[text];
			}

			var open = text.IndexOf('(');
			// A call needs a name before the first '(' and a ')' at the end; the name is matched
			// case-insensitively, but Transform receives the listed Name, so upper(x) runs Upper.
			var method = open > 0 && text.EndsWith(")") ? GetTransformationMethods().FirstOrDefault(m => string.Equals(m.Name, text.Substring(0, open).Trim(), StringComparison.OrdinalIgnoreCase)) : null;
			if (method != null)
			{
				var args = SplitArguments(text.Substring(open + 1, text.Length - open - 2));
				// The first argument is the value to transform and is itself a full expression,
				// e.g. Upper(Trim(Title)) evaluates Trim(Title), which reads the Title column,
				// then upper-cases the result.
				var value = Evaluate(args[0], row, tables, tokens, false);
				// Later arguments are evaluated as parameters, so an unquoted word that is not a
				// column, such as a date format, stays as typed.
				var parameters = args.Skip(1).Select(a => Evaluate(a, row, tables, tokens, true)).ToArray();
				return Transform(method.Name, value, parameters);
			}

			// A table.column reference drops the prefix of the first listed table it starts with;
			// otherwise the whole text is the column name, and both containers build rows that
			// ignore case.
			var column = tables.Where(t => text.StartsWith(t + ".", StringComparison.OrdinalIgnoreCase)).Select(t => text.Substring(t.Length + 1)).FirstOrDefault() ?? text;
			string result;
			if (row.TryGetValue(column, out result))
			{
				return result;
			}

			// Parameters and empty expressions return their own text; an unknown column in a value
			// position throws.
			if (isParameter || text.Length == 0)
			{
				return text;
			}

			throw new InvalidOperationException("The source has no column " + column + ".");
		}

		/// <summary>
		/// Splits at commas that lie outside quotes and outside nested parentheses, without
		/// trimming; text with no top-level comma gives one element, so even "" yields one empty
		/// argument and args[0] always exists.
		/// </summary>
		private static List<string> SplitArguments(string text)
		{
			var args = new List<string>();
			int depth = 0, start = 0;
			char quote = '\0';
			for (var i = 0; i < text.Length; i++)
			{
				var ch = text[i];
				if (quote != '\0')
				{
					// Inside quotes only the opening quote character ends the run, so commas and
					// parentheses in a literal do not split it.
					quote = ch == quote ? '\0' : quote;
				}
				else if (ch == '\'' || ch == '"')
				{
					quote = ch;
				}
				else if (ch == '(' || ch == ')')
				{
					depth += ch == '(' ? 1 : -1;
				}
				else if (ch == ',' && depth == 0)
				{
					args.Add(text.Substring(start, i - start));
					start = i + 1;
				}
			}

			args.Add(text.Substring(start));
			return args;
		}

		private static string Transform(string method, string value, string[] parameters)
		{
			switch (method)
			{
				case "Trim":
					return value.Trim();
				case "Upper":
					return value.ToUpperInvariant();
				case "Lower":
					return value.ToLowerInvariant();
				case "Substring":
					// Start is clamped to the value's length and the length to what remains, e.g.
					// Hello with 2 and 10 gives start 2 and length min(10, 3) = 3, so "llo".
					var start = Math.Min(int.Parse(parameters[0], CultureInfo.InvariantCulture), value.Length);
					return parameters.Length > 1 ? value.Substring(start, Math.Min(int.Parse(parameters[1], CultureInfo.InvariantCulture), value.Length - start)) : value.Substring(start);
				case "Replace":
					// An empty old value returns the input unchanged; a missing new value removes
					// each occurrence.
					return parameters[0].Length == 0 ? value : value.Replace(parameters[0], parameters.Length > 1 ? parameters[1] : string.Empty);
				case "Concat":
					return value + string.Concat(parameters);
				default:
					// Reached for DateFormat, the only listed name without its own case: an empty
					// value stays empty, otherwise it is parsed as an invariant-culture date and
					// formatted with the first parameter.
					return value.Length == 0 ? value : DateTime.Parse(value, CultureInfo.InvariantCulture).ToString(parameters[0], CultureInfo.InvariantCulture);
			}
		}

		/// <summary>
		/// Evaluate matches call names against this list; a new entry also needs its own case in
		/// Transform, or it lands in the date-format branch.
		/// </summary>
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

		/// <summary>
		/// An empty name gives ConnectionDef; otherwise the lookup tries a known type by full or
		/// short name, ignoring case, then any type Type.GetType finds by that name, and finally
		/// falls back to ConnectionDef.
		/// </summary>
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
