// Stands in for the report server (SQL Server Reporting Services, ReportService2005.asmx) that
// 006_ServiceManager/src/SSRS/RptProvisioning/ReportServices/ReportingService2005 calls: the catalog operations
// (folders, reports, data sources, properties, subscriptions) over ReportCatalog, report parameters read from the
// RDL, and rendering a report's data set from the tenant database as an HTML table for the report viewer.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml.Linq;
using DataLayer;
using ServiceManager.SSRS.RptProvisioning.ReportServices;

namespace ReportServerStandIn
{
	public static class ReportServer
	{
		private static readonly string[] EventTypes = { "TimedSubscription", "SharedSchedule", "SnapshotUpdated", "ReportHistorySchedule", "ReportExecutionUpdateSchedule", "DataDrivenSubscription" };

		public static CatalogItem[] ListChildren(string item, bool recursive)
		{
			return ReportCatalog.Open().ListChildren(item, recursive).Select(ToCatalogItem).ToArray();
		}

		public static CatalogItem[] FindItems(string folder, BooleanOperatorEnum booleanOperator, SearchCondition[] conditions)
		{
			var items = ReportCatalog.Open().ListChildren(folder, true).Select(ToCatalogItem);
			if (conditions == null || conditions.Length == 0)
			{
				return items.ToArray();
			}

			return items.Where(i => booleanOperator == BooleanOperatorEnum.Or ? conditions.Any(c => Matches(i, c)) : conditions.All(c => Matches(i, c))).ToArray();
		}

		public static Warning[] CreateReport(string report, string parent, bool overwrite, byte[] definition, Property[] properties, string user)
		{
			// The definition is only checked for a Report root and at least one data set; it is
			// not compiled as the report server compiles it, so no warnings ever come back, and a
			// report with no data sets, which the report server accepts, is refused.
			var rdl = new RdlReport(definition);
			var values = new Dictionary<string, object>
			{
				{ "Definition", Convert.ToBase64String(definition) },
				{ "Description", rdl.Description },
				{ "ModifiedBy", user },
				{ "DataSources", rdl.DataSourceNames.Select(n => (object)new Dictionary<string, object> { { "Name", n } }).ToList() }
			};
			var catalog = ReportCatalog.Open();
			var item = catalog.CreateItem(parent, report, "Report", overwrite, values);
			if (!item.ContainsKey("CreatedBy"))
			{
				item["CreatedBy"] = user;
			}

			SetProperties(item, properties);
			catalog.Save(item);
			return new Warning[0];
		}

		public static void CreateFolder(string folder, string parent, Property[] properties, string user)
		{
			var catalog = ReportCatalog.Open();
			var item = catalog.CreateItem(parent, folder, "Folder", false, new Dictionary<string, object> { { "CreatedBy", user }, { "ModifiedBy", user } });
			SetProperties(item, properties);
			catalog.Save(item);
		}

		public static void CreateDataSource(string dataSource, string parent, bool overwrite, DataSourceDefinition definition, Property[] properties, string user)
		{
			var catalog = ReportCatalog.Open();
			var item = catalog.CreateItem(parent, dataSource, "DataSource", overwrite, new Dictionary<string, object>
			{
				{ "Extension", definition == null ? null : definition.Extension },
				{ "ConnectString", definition == null ? null : definition.ConnectString },
				{ "UserName", definition == null ? null : definition.UserName },
				{ "CreatedBy", user },
				{ "ModifiedBy", user }
			});
			SetProperties(item, properties);
			catalog.Save(item);
		}

		public static byte[] GetReportDefinition(string report)
		{
			return Convert.FromBase64String((string)ReportCatalog.Open().Get(report, "Report")["Definition"]);
		}

		public static void DeleteItem(string item)
		{
			ReportCatalog.Open().Delete(item);
		}

		/// <summary>
		/// An embedded data source always comes back with Extension SQL, whatever provider the
		/// definition names. A data source that the definition points at by reference is listed
		/// without that reference until SetItemDataSources sets one, while the report server
		/// returns the reference.
		/// </summary>
		public static DataSource[] GetItemDataSources(string item)
		{
			var report = ReportCatalog.Open().Get(item, "Report");
			return ((IEnumerable<object>)report["DataSources"]).Cast<Dictionary<string, object>>().Select(d => new DataSource
			{
				Name = (string)d["Name"],
				Item = d.ContainsKey("Reference")
					? (DataSourceDefinitionOrReference)new DataSourceReference { Reference = (string)d["Reference"] }
					: new DataSourceDefinition { Extension = "SQL", ConnectString = d.ContainsKey("ConnectString") ? (string)d["ConnectString"] : null }
			}).ToArray();
		}

		public static void SetItemDataSources(string item, DataSource[] dataSources)
		{
			var catalog = ReportCatalog.Open();
			var report = catalog.Get(item, "Report");
			var current = ((IEnumerable<object>)report["DataSources"]).Cast<Dictionary<string, object>>().ToList();
			foreach (var dataSource in dataSources ?? new DataSource[0])
			{
				var entry = current.FirstOrDefault(d => string.Equals((string)d["Name"], dataSource.Name, StringComparison.OrdinalIgnoreCase));
				if (entry == null)
				{
					throw ReportCatalog.Fault("rsDataSourceNotFound", string.Format("The data source '{0}' cannot be found.", dataSource.Name));
				}

				var reference = dataSource.Item as DataSourceReference;
				if (reference != null)
				{
					catalog.Get(reference.Reference, "DataSource");
					entry.Remove("ConnectString");
					entry["Reference"] = reference.Reference;
				}
				else
				{
					entry.Remove("Reference");
					entry["ConnectString"] = ((DataSourceDefinition)dataSource.Item).ConnectString;
				}
			}

			report["DataSources"] = current;
			catalog.Save(report);
		}

		public static Property[] GetProperties(string item, Property[] properties)
		{
			var found = ReportCatalog.Open().Get(item);
			var stored = (Dictionary<string, object>)found["Properties"];
			var all = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
			{
				{ "ID", (string)found["ID"] },
				{ "Name", (string)found["Name"] },
				{ "Description", found.ContainsKey("Description") ? (string)found["Description"] : null },
				{ "CreationDate", found.ContainsKey("CreationDate") ? (string)found["CreationDate"] : null },
				{ "ModifiedDate", found.ContainsKey("ModifiedDate") ? (string)found["ModifiedDate"] : null }
			};
			foreach (var property in stored)
			{
				all[property.Key] = (string)property.Value;
			}

			var names = properties == null || properties.Length == 0 ? all.Keys.ToArray() : properties.Select(p => p.Name).ToArray();
			return names.Where(all.ContainsKey).Select(n => new Property { Name = n, Value = all[n] }).ToArray();
		}

		public static void SetProperties(string item, Property[] properties)
		{
			var catalog = ReportCatalog.Open();
			var found = catalog.Get(item);
			SetProperties(found, properties);
			catalog.Save(found);
		}

		public static ReportParameter[] GetReportParameters(string report, bool forRendering, ParameterValue[] values, ISessionContext context)
		{
			var rdl = new RdlReport(GetReportDefinition(report));
			var given = ToValues(values);
			var result = new List<ReportParameter>();
			foreach (XElement p in rdl.Parameters)
			{
				string name = (string)p.Attribute("Name");
				string hidden = RdlReport.Value(p, "Hidden");
				string prompt = RdlReport.Value(p, "Prompt");
				// Dependencies are always empty, and default values come only from static Values,
				// never from a DataSetReference query. The report server lists the parameters that
				// a parameter's queries use, and runs default-value queries when rendering.
				var parameter = new ReportParameter
				{
					Name = name,
					Type = ParseType(RdlReport.Value(p, "DataType")),
					TypeSpecified = true,
					Nullable = RdlReport.Value(p, "Nullable") == "true",
					NullableSpecified = true,
					AllowBlank = RdlReport.Value(p, "AllowBlank") == "true",
					AllowBlankSpecified = true,
					MultiValue = RdlReport.Value(p, "MultiValue") == "true",
					MultiValueSpecified = true,
					Prompt = prompt,
					PromptUser = hidden != "true" && prompt != null,
					PromptUserSpecified = true,
					DefaultValues = RdlReport.Elements(p, "DefaultValue", "Values", "Value").Select(v => v.Value).ToArray(),
					DefaultValuesQueryBased = RdlReport.Elements(p, "DefaultValue", "DataSetReference").Any(),
					DefaultValuesQueryBasedSpecified = true,
					Dependencies = new string[0]
				};
				var staticValues = RdlReport.Elements(p, "ValidValues", "ParameterValues", "ParameterValue").ToList();
				var dataSetReference = RdlReport.Elements(p, "ValidValues", "DataSetReference").FirstOrDefault();
				parameter.ValidValuesQueryBased = dataSetReference != null;
				parameter.ValidValuesQueryBasedSpecified = true;
				if (staticValues.Count > 0)
				{
					parameter.ValidValues = staticValues.Select(v => new ValidValue { Value = RdlReport.Value(v, "Value"), Label = RdlReport.Value(v, "Label") ?? RdlReport.Value(v, "Value") }).ToArray();
				}
				else if (dataSetReference != null && forRendering)
				{
					var rows = rdl.Run(RdlReport.Value(dataSetReference, "DataSetName"), given, context);
					string valueField = RdlReport.Value(dataSetReference, "ValueField");
					string labelField = RdlReport.Value(dataSetReference, "LabelField") ?? valueField;
					parameter.ValidValues = rows.Rows.Cast<DataRow>()
						.Select(r => new ValidValue { Value = Convert.ToString(r[valueField]), Label = Convert.ToString(r[labelField]) })
						.ToArray();
				}

				string[] value;
				bool hasValue = given.TryGetValue(name, out value) ? value.Length > 0 : parameter.DefaultValues.Length > 0;
				if (!given.ContainsKey(name))
				{
					value = parameter.DefaultValues;
				}

				if (!hasValue && !parameter.Nullable)
				{
					parameter.State = ParameterStateEnum.MissingValidValue;
				}
				else if (value != null && value.Any(v => v != null && !IsOfType(v, parameter.Type) || parameter.ValidValues != null && parameter.ValidValues.All(vv => !string.Equals(vv.Value, v, StringComparison.OrdinalIgnoreCase))))
				{
					parameter.State = ParameterStateEnum.MissingValidValue;
					parameter.ErrorMessage = string.Format("The value provided for the report parameter '{0}' is not valid for its type.", name);
				}
				else
				{
					parameter.State = ParameterStateEnum.HasValidValue;
				}

				parameter.StateSpecified = true;
				result.Add(parameter);
			}

			return result.ToArray();
		}

		public static DataTable Run(string report, ParameterValue[] values, ISessionContext context)
		{
			var parameters = GetReportParameters(report, true, values, context);
			var missing = parameters.FirstOrDefault(p => p.State != ParameterStateEnum.HasValidValue);
			if (missing != null)
			{
				throw ReportCatalog.Fault("rsReportParameterValueNotSet", missing.ErrorMessage ?? string.Format("The '{0}' parameter is missing a value.", missing.Name));
			}

			var given = ToValues(values);
			foreach (var parameter in parameters.Where(p => !given.ContainsKey(p.Name)))
			{
				given[parameter.Name] = parameter.DefaultValues;
			}

			var rdl = new RdlReport(GetReportDefinition(report));
			return rdl.Run(rdl.MainDataSet, given, context);
		}

		// What the ReportViewer control asks the server for: the parameters of the report it shows, and its body.
		public static Microsoft.Reporting.WebForms.ReportParameterInfoCollection GetViewerParameters(string reportPath, IEnumerable<Microsoft.Reporting.WebForms.ReportParameter> current)
		{
			return new Microsoft.Reporting.WebForms.ReportParameterInfoCollection(GetReportParameters(reportPath, true, ToParameterValues(current), CurrentSession())
				.Select(p => new Microsoft.Reporting.WebForms.ReportParameterInfo
				{
					Name = p.Name,
					Prompt = p.Prompt,
					PromptUser = p.PromptUser,
					DataType = (Microsoft.Reporting.WebForms.ParameterDataType)(int)p.Type,
					Nullable = p.Nullable,
					AllowBlank = p.AllowBlank,
					MultiValue = p.MultiValue,
					Visible = p.PromptUser,
					Values = ToValues(ToParameterValues(current)).TryGetValue(p.Name, out var values) ? values.ToList() : p.DefaultValues.ToList()
				}).ToList());
		}

		public static string RenderHtml(string reportPath, IEnumerable<Microsoft.Reporting.WebForms.ReportParameter> current)
		{
			try
			{
				// Only the main data set's rows are shown, as a bare table. The report body's
				// layout, its other data regions and its expressions are not rendered, as the
				// report server's HTML rendering would render them.
				return RdlReport.ToHtml(Run(reportPath, ToParameterValues(current), CurrentSession()), reportPath.Substring(reportPath.LastIndexOf('/') + 1));
			}
			catch (Exception e) when (e is System.Web.Services.Protocols.SoapException || e is System.Data.Common.DbException)
			{
				return "<div class=\"report-error\">" + System.Web.HttpUtility.HtmlEncode(e.Message) + "</div>";
			}
		}

		private static ParameterValue[] ToParameterValues(IEnumerable<Microsoft.Reporting.WebForms.ReportParameter> parameters)
		{
			return (parameters ?? new Microsoft.Reporting.WebForms.ReportParameter[0])
				.SelectMany(p => p.Values.Count == 0 ? new[] { new ParameterValue { Name = p.Name } } : p.Values.Cast<string>().Select(v => new ParameterValue { Name = p.Name, Value = v }))
				.ToArray();
		}

		private static ISessionContext CurrentSession()
		{
			return System.Web.HttpContext.Current == null ? null : System.Web.HttpContext.Current.Items[SaaS.WebUI.ContextConst.SessionContext] as ISessionContext;
		}

		/// <summary>
		/// No shared schedules exist here, so every id gives rsScheduleNotFound, while the report
		/// server returns a schedule that it holds.
		/// </summary>
		public static Schedule GetScheduleProperties(string scheduleId)
		{
			throw ReportCatalog.Fault("rsScheduleNotFound", string.Format("The schedule '{0}' cannot be found.", scheduleId));
		}

		public static string CreateSubscription(string report, ExtensionSettings extensionSettings, string description, string eventType, string matchData, ParameterValue[] parameters, string owner)
		{
			ReportCatalog.Open().Get(report, "Report");
			// Only the event type is checked; the delivery extension, its settings and the
			// schedule XML in matchData are stored as given, where the report server validates
			// them. No subscription is ever run here.
			var subscription = ToSubscription(extensionSettings, description, eventType, matchData, parameters);
			subscription["Report"] = report;
			subscription["Owner"] = owner;
			return ReportCatalog.Open().SaveSubscription(subscription);
		}

		public static void SetSubscriptionProperties(string subscriptionId, ExtensionSettings extensionSettings, string description, string eventType, string matchData, ParameterValue[] parameters)
		{
			var catalog = ReportCatalog.Open();
			var stored = catalog.GetSubscription(subscriptionId);
			foreach (var value in ToSubscription(extensionSettings, description, eventType, matchData, parameters))
			{
				stored[value.Key] = value.Value;
			}

			catalog.SaveSubscription(stored);
		}

		public static string GetSubscriptionProperties(string subscriptionId, out ExtensionSettings extensionSettings, out string description, out ActiveState active, out string status, out string eventType, out string matchData, out ParameterValue[] parameters)
		{
			var stored = ReportCatalog.Open().GetSubscription(subscriptionId);
			extensionSettings = new ExtensionSettings { Extension = (string)stored["Extension"], ParameterValues = ToParameterValues(stored["ExtensionParameters"]) };
			description = (string)stored["Description"];
			active = new ActiveState();
			// Status stays "New Subscription" and the active state stays empty because no delivery
			// ever runs; the report server reports the outcome of the last delivery.
			status = "New Subscription";
			eventType = (string)stored["EventType"];
			matchData = (string)stored["MatchData"];
			parameters = ToParameterValues(stored["Parameters"]).Cast<ParameterValue>().ToArray();
			return (string)stored["Owner"];
		}

		public static void DeleteSubscription(string subscriptionId)
		{
			ReportCatalog.Open().DeleteSubscription(subscriptionId);
		}

		public static Subscription[] ListSubscriptions(string report, string owner)
		{
			return ReportCatalog.Open().ListSubscriptions()
				.Where(s => string.IsNullOrEmpty(report) || string.Equals((string)s["Report"], report, StringComparison.OrdinalIgnoreCase))
				.Where(s => string.IsNullOrEmpty(owner) || string.Equals((string)s["Owner"], owner, StringComparison.OrdinalIgnoreCase))
				.Select(s => new Subscription
				{
					SubscriptionID = (string)s["ID"],
					Owner = (string)s["Owner"],
					Path = (string)s["Report"],
					VirtualPath = (string)s["Report"],
					Report = ((string)s["Report"]).Substring(((string)s["Report"]).LastIndexOf('/') + 1),
					DeliverySettings = new ExtensionSettings { Extension = (string)s["Extension"], ParameterValues = ToParameterValues(s["ExtensionParameters"]) },
					Description = (string)s["Description"],
					Status = "New Subscription",
					Active = new ActiveState(),
					ModifiedBy = (string)s["Owner"],
					ModifiedDate = DateTime.Parse((string)s["ModifiedDate"], null, System.Globalization.DateTimeStyles.RoundtripKind),
					EventType = (string)s["EventType"]
				}).ToArray();
		}

		public static Event[] ListEvents()
		{
			return EventTypes.Select(t => new Event { Type = t }).ToArray();
		}

		private static Dictionary<string, object> ToSubscription(ExtensionSettings extensionSettings, string description, string eventType, string matchData, ParameterValue[] parameters)
		{
			if (string.IsNullOrEmpty(eventType) || !EventTypes.Contains(eventType, StringComparer.OrdinalIgnoreCase))
			{
				throw ReportCatalog.Fault("rsInvalidParameter", string.Format("The value for parameter 'EventType' is not valid: '{0}'.", eventType));
			}

			return new Dictionary<string, object>
			{
				{ "Extension", extensionSettings == null ? null : extensionSettings.Extension },
				{ "ExtensionParameters", extensionSettings == null || extensionSettings.ParameterValues == null ? new List<object>() : extensionSettings.ParameterValues.OfType<ParameterValue>().Select(ToEntry).ToList() },
				{ "Description", description },
				{ "EventType", eventType },
				{ "MatchData", matchData },
				{ "Parameters", (parameters ?? new ParameterValue[0]).Select(ToEntry).ToList() }
			};
		}

		private static object ToEntry(ParameterValue value)
		{
			return new Dictionary<string, object> { { "Name", value.Name }, { "Value", value.Value }, { "Label", value.Label } };
		}

		private static ParameterValueOrFieldReference[] ToParameterValues(object entries)
		{
			return ((IEnumerable<object>)entries ?? new object[0]).Cast<Dictionary<string, object>>()
				.Select(e => (ParameterValueOrFieldReference)new ParameterValue { Name = (string)e["Name"], Value = (string)e["Value"], Label = (string)e["Label"] })
				.ToArray();
		}

		private static Dictionary<string, string[]> ToValues(ParameterValue[] values)
		{
			return (values ?? new ParameterValue[0]).GroupBy(v => v.Name, StringComparer.OrdinalIgnoreCase)
				.ToDictionary(g => g.Key, g => g.Where(v => v.Value != null).Select(v => v.Value).ToArray(), StringComparer.OrdinalIgnoreCase);
		}

		private static void SetProperties(Dictionary<string, object> item, Property[] properties)
		{
			var stored = (Dictionary<string, object>)item["Properties"];
			foreach (var property in properties ?? new Property[0])
			{
				if (string.Equals(property.Name, "Description", StringComparison.OrdinalIgnoreCase))
				{
					item["Description"] = property.Value;
				}
				else
				{
					stored[property.Name] = property.Value;
				}
			}
		}

		private static bool Matches(CatalogItem item, SearchCondition condition)
		{
			string value = condition.Name == "Description" ? item.Description : item.Name;
			return condition.Condition == ConditionEnum.Equals
				? string.Equals(value, condition.Value, StringComparison.OrdinalIgnoreCase)
				: (value ?? string.Empty).IndexOf(condition.Value ?? string.Empty, StringComparison.OrdinalIgnoreCase) >= 0;
		}

		private static ParameterTypeEnum ParseType(string dataType)
		{
			ParameterTypeEnum type;
			return Enum.TryParse(dataType, true, out type) ? type : ParameterTypeEnum.String;
		}

		private static bool IsOfType(string value, ParameterTypeEnum type)
		{
			var culture = System.Globalization.CultureInfo.InvariantCulture;
			switch (type)
			{
				case ParameterTypeEnum.Boolean:
					return bool.TryParse(value, out _);
				case ParameterTypeEnum.DateTime:
					return DateTime.TryParse(value, culture, System.Globalization.DateTimeStyles.None, out _);
				case ParameterTypeEnum.Integer:
					return int.TryParse(value, System.Globalization.NumberStyles.Integer, culture, out _);
				case ParameterTypeEnum.Float:
					return double.TryParse(value, System.Globalization.NumberStyles.Float, culture, out _);
				default:
					return true;
			}
		}

		private static CatalogItem ToCatalogItem(Dictionary<string, object> item)
		{
			ItemTypeEnum type;
			Enum.TryParse((string)item["Type"], out type);
			string definition = item.ContainsKey("Definition") ? (string)item["Definition"] : null;
			// Size is three quarters of the Base64 length, so it can exceed the definition's byte
			// count by up to two: a 10-byte definition is 16 Base64 characters and shows as 12
			// bytes, where the report server gives the real size.
			return new CatalogItem
			{
				ID = (string)item["ID"],
				Name = (string)item["Name"],
				Path = (string)item["Path"],
				VirtualPath = (string)item["Path"],
				Type = type,
				Description = item.ContainsKey("Description") ? (string)item["Description"] : null,
				Size = definition == null ? 0 : definition.Length * 3 / 4,
				SizeSpecified = definition != null,
				CreationDate = DateTime.Parse((string)item["CreationDate"], null, System.Globalization.DateTimeStyles.RoundtripKind),
				CreationDateSpecified = true,
				ModifiedDate = DateTime.Parse((string)item["ModifiedDate"], null, System.Globalization.DateTimeStyles.RoundtripKind),
				ModifiedDateSpecified = true,
				CreatedBy = item.ContainsKey("CreatedBy") ? (string)item["CreatedBy"] : null,
				ModifiedBy = item.ContainsKey("ModifiedBy") ? (string)item["ModifiedBy"] : null
			};
		}
	}
}
