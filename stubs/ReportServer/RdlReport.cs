// Stands in for the report server (SQL Server Reporting Services) behind 006_ServiceManager/src/SSRS: reads a
// report definition (RDL, any schema version): its parameters, data sets (command text, query parameters, fields),
// and runs a data set's command text on the tenant database through the program's data layer (Connection and the
// configured provider), with the report parameters' values as command parameters, and shows the rows as an HTML table.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using DataLayer;

namespace ReportServerStandIn
{
	public class RdlReport
	{
		private readonly XDocument _document;

		public RdlReport(byte[] definition)
		{
			if (definition == null || definition.Length == 0)
			{
				throw ReportCatalog.Fault("rsInvalidReportDefinition", "The report definition is empty.");
			}

			try
			{
				using (var stream = new System.IO.MemoryStream(definition))
				{
					_document = XDocument.Load(stream);
				}
			}
			catch (System.Xml.XmlException e)
			{
				throw ReportCatalog.Fault("rsInvalidReportDefinition", "The report definition is not valid: " + e.Message);
			}

			if (_document.Root == null || _document.Root.Name.LocalName != "Report")
			{
				throw ReportCatalog.Fault("rsInvalidReportDefinition", "The report definition is not valid: the root element is not Report.");
			}

			if (!Elements(_document.Root, "DataSets", "DataSet").Any())
			{
				throw ReportCatalog.Fault("rsInvalidReportDefinition", "The report definition has no data set.");
			}
		}

		public string Description
		{
			get { return Value(_document.Root, "Description"); }
		}

		public IEnumerable<string> DataSourceNames
		{
			get { return Elements(_document.Root, "DataSources", "DataSource").Select(d => (string)d.Attribute("Name")); }
		}

		public IEnumerable<XElement> Parameters
		{
			get { return Elements(_document.Root, "ReportParameters", "ReportParameter"); }
		}

		// The data set that the report body shows: the one a data region names, else the first.
		public string MainDataSet
		{
			get
			{
				var region = _document.Root.Descendants().FirstOrDefault(e => e.Name.LocalName == "DataSetName" && e.Parent != null && e.Parent.Name.LocalName != "DataSetReference");
				return region != null ? region.Value : (string)Elements(_document.Root, "DataSets", "DataSet").First().Attribute("Name");
			}
		}

		public static string Value(XElement element, params string[] path)
		{
			var found = Elements(element, path).FirstOrDefault();
			return found == null ? null : found.Value;
		}

		public static IEnumerable<XElement> Elements(XElement element, params string[] path)
		{
			IEnumerable<XElement> current = new[] { element };
			foreach (string name in path)
			{
				current = current.SelectMany(e => e.Elements().Where(c => c.Name.LocalName == name)).ToList();
			}

			return current;
		}

		// Runs one data set; values: report parameter name -> values. Returns the field names and the rows.
		public DataTable Run(string dataSetName, IDictionary<string, string[]> values, ISessionContext context)
		{
			var dataSet = Elements(_document.Root, "DataSets", "DataSet").FirstOrDefault(d => string.Equals((string)d.Attribute("Name"), dataSetName, StringComparison.OrdinalIgnoreCase));
			if (dataSet == null)
			{
				throw ReportCatalog.Fault("rsDataSetNotFound", string.Format("The data set '{0}' cannot be found.", dataSetName));
			}

			string commandText = Value(dataSet, "Query", "CommandText");
			if (string.IsNullOrWhiteSpace(commandText) || commandText.TrimStart().StartsWith("=", StringComparison.Ordinal))
			{
				throw ReportCatalog.Fault("rsInvalidDataSetQuery", string.Format("The data set '{0}' has no command text that can be run.", dataSetName));
			}

			var table = new DataTable(dataSetName);
			using (var connection = new Connection(context))
			{
				connection.Open();
				var command = connection.CreateCommand();
				command.CommandText = commandText;
				foreach (XElement queryParameter in Elements(dataSet, "Query", "QueryParameters", "QueryParameter"))
				{
					string name = "@" + ((string)queryParameter.Attribute("Name")).TrimStart('@');
					string dataType;
					string[] value = ParameterValue(Value(queryParameter, "Value"), values, out dataType) ?? new string[] { null };
					// a multi-value parameter (IN (@Name)) becomes one command parameter per value, @Name in the text their list
					var names = value.Length == 1 ? new[] { name } : value.Select((v, i) => name + "_" + i.ToString(CultureInfo.InvariantCulture)).ToArray();
					if (value.Length > 1)
					{
						command.CommandText = Regex.Replace(command.CommandText, Regex.Escape(name) + @"\b", string.Join(", ", names), RegexOptions.IgnoreCase);
					}

					for (int i = 0; i < names.Length; i++)
					{
						var parameter = command.CreateParameter();
						parameter.ParameterName = names[i];
						parameter.Value = (object)value[i] ?? DBNull.Value;
						// a DateTime, Boolean, Integer or Float value goes in its type, as a report server passes it, so that a first use that
						// gives it none (@Until IS NULL OR ...) runs; a number meets a text column (Priority) as on SQL Server (99zn-numtext.sql)
						DateTime date;
						bool flag;
						int number;
						double real;
						if (dataType == "DateTime" || dataType == "Boolean" || dataType == "Integer" || dataType == "Float")
						{
							parameter.DbType = dataType == "DateTime" ? DbType.DateTime : dataType == "Boolean" ? DbType.Boolean : dataType == "Integer" ? DbType.Int32 : DbType.Double;
							parameter.Value = dataType == "DateTime" && DateTime.TryParse(value[i], CultureInfo.InvariantCulture, DateTimeStyles.None, out date) ? date
								: dataType == "Boolean" && bool.TryParse(value[i], out flag) ? flag
								: dataType == "Integer" && int.TryParse(value[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out number) ? number
								: dataType == "Float" && double.TryParse(value[i], NumberStyles.Float, CultureInfo.InvariantCulture, out real) ? real : parameter.Value;
						}
						command.Parameters.Add(parameter);
					}
				}

				using (var reader = command.ExecuteReader())
				{
					table.Load(reader);
				}
			}

			// the data set's fields name the columns the report shows (DataField is the query's column)
			var fields = Elements(dataSet, "Fields", "Field").ToList();
			if (fields.Count > 0)
			{
				var shown = new DataTable(dataSetName);
				foreach (var field in fields)
				{
					shown.Columns.Add((string)field.Attribute("Name"), typeof(object));
				}

				foreach (DataRow row in table.Rows)
				{
					shown.Rows.Add(fields.Select(f =>
					{
						string column = Value(f, "DataField") ?? (string)f.Attribute("Name");
						return table.Columns.Contains(column) ? row[column] : DBNull.Value;
					}).ToArray());
				}

				return shown;
			}

			return table;
		}

		public static string ToHtml(DataTable table, string title)
		{
			var html = new StringBuilder();
			html.Append("<div class=\"report\"><h2>").Append(System.Web.HttpUtility.HtmlEncode(title)).Append("</h2><table border=\"1\"><tr>");
			foreach (DataColumn column in table.Columns)
			{
				html.Append("<th>").Append(System.Web.HttpUtility.HtmlEncode(column.ColumnName)).Append("</th>");
			}

			html.Append("</tr>");
			foreach (DataRow row in table.Rows)
			{
				html.Append("<tr>");
				foreach (DataColumn column in table.Columns)
				{
					html.Append("<td>").Append(System.Web.HttpUtility.HtmlEncode(Format(row[column]))).Append("</td>");
				}

				html.Append("</tr>");
			}

			return html.Append("</table><p>").Append(table.Rows.Count.ToString(CultureInfo.InvariantCulture)).Append(" rows</p></div>").ToString();
		}

		private static string Format(object value)
		{
			if (value == null || value == DBNull.Value)
			{
				return string.Empty;
			}

			return value is DateTime ? ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) : Convert.ToString(value, CultureInfo.InvariantCulture);
		}

		// "=Parameters!Name.Value" takes the parameter's values (a parameter that is not multi-value its first); any other text is a constant.
		private string[] ParameterValue(string expression, IDictionary<string, string[]> values, out string dataType)
		{
			dataType = null;
			if (expression == null)
			{
				return null;
			}

			const string prefix = "=Parameters!";
			if (!expression.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
			{
				return new[] { expression };
			}

			string name = expression.Substring(prefix.Length);
			int dot = name.IndexOf('.');
			name = dot < 0 ? name : name.Substring(0, dot);
			string[] value;
			var reportParameter = Parameters.FirstOrDefault(p => string.Equals((string)p.Attribute("Name"), name, StringComparison.OrdinalIgnoreCase));
			bool multiValue = reportParameter != null && Value(reportParameter, "MultiValue") == "true";
			dataType = reportParameter == null ? null : Value(reportParameter, "DataType");
			return values != null && values.TryGetValue(name, out value) && value != null && value.Length > 0 ? (multiValue ? value : new[] { value[0] }) : null;
		}
	}
}
