/*
 * Reads metadata definitions from the data layer and returns each as standardized XML in an
 * Option: Just holds the XML, Nothing means nothing was found, and Exceptional carries a caught
 * exception. Single lookups go from Get to GetDefinition, which picks a native reader by metadata
 * type on a fresh connection and passes the result through Standardize. GetAll instead reads every
 * definition of a fixed set of kinds over one shared connection and standardizes them in bulk.
 * Path and Definition build an XPath-like address for a definition, and GetField looks up one
 * field inside a standardized table. When InMemoryValidator is set, each GetDefinition call
 * brackets its reads with DDL tracking and carries the schema state forward between calls in
 * ValidatorSqlSchemaState.
 */
using BusinessRules = SaaS.BusinessRules;
using ComponentConfigDefinition = SaaS.ComponentConfigDefinition;
using SaaS.Shared;
using SaaS.StandardizedMetadata;
using StandardizedMetadata = SaaS.StandardizedMetadata;
using WebUI = SaaS.WebUI;
using WorkflowMetadataServices = SaaS.WebUI.WorkflowMetadataServices;

using ObjectMatching = global::HEAT.ObjectMatching;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace SaaS.WebUI.MetadataServices
{
	using Logging = global::ServiceManager.Logging;
	using Extensions = global::SaaS.Shared.Extensions;

	public partial class MetadataAccess : StandardizedMetadata.IMetadataAccess
	{
		public DataLayer.ISessionContext SessionContext { get; private set; }
		/// <summary>
		/// When true, GetDefinition wraps its reads in DdlController tracking, seeded from and
		/// written back to ValidatorSqlSchemaState.
		/// </summary>
		public bool InMemoryValidator { get; set; }
		/// <summary>
		/// Opaque tracking state: BeginTracking takes it and EndTracking replaces it on each
		/// GetDefinition call, so each call starts from the state the previous call left.
		/// </summary>
		public object ValidatorSqlSchemaState { get; set; }

		public MetadataAccess(DataLayer.ISessionContext sessionContext)
		{
			SessionContext = sessionContext;
		}

		/// <summary>
		/// Funnels a single lookup through GetDefinition and the pass-through overload below.
		/// </summary>
		private Option<XElement> Add(StandardizedMetadata.MetadataType metadataType, string id)
		{
			return Add(GetDefinition(metadataType, id));
		}

		/// <summary>
		/// Returns its argument unchanged.
		/// </summary>
		private Option<XElement> Add(Option<XElement> standardizedDefinition)
		{
			return standardizedDefinition;
		}

		/// <summary>
		/// Runs the query on its own connection and resolves each row's idField value into a
		/// definition. Each resolution opens a further connection inside GetDefinition.
		/// </summary>
		private IEnumerable<Option<XElement>> Add(DataLayer.Query q, StandardizedMetadata.MetadataType metadataType, string idField)
		{
			using (var incomingLeafConnection = new DataLayer.Connection(SessionContext))
			{
				q.Connection = incomingLeafConnection;

				// ToArray reads all rows before the using block disposes the query's connection. A
				// lazy sequence would be enumerated after disposal.
				return q.Select(r => Add(metadataType, r.tf[idField].GetValue().ToString())).ToArray();
			}
		}

		/// <summary>
		/// Returns Just with the standardized XML, Nothing when the reader returns null, or
		/// Exceptional when reading or standardizing threw.
		/// </summary>
		public Option<XElement> Get(StandardizedMetadata.MetadataType metadataType, string id)
		{
			return Add(metadataType, id);
		}

		/// <summary>
		/// Drops table definitions flagged PureValidationObject and keeps every other definition,
		/// including non-table objects, in their input order.
		/// </summary>
		private IEnumerable<object> FilterPureValidationObjects(IEnumerable<object> definitions)
		{
			return
				definitions
				.Select(d => new { d = d, t = d as MetaDataDefinition.Revisions.R1.TableMetaData })
				.Where(a => a.t == null || !a.t.PureValidationObject)
				.Select(a => a.d)
				.ToArray()
				;
		}

		/// <summary>
		/// Unlike Get, this reads all kinds through one shared connection and calls Standardize
		/// directly, so no DDL tracking happens even when InMemoryValidator is set. Standardization
		/// failures become Exceptional entries, while a failing reader throws out of the method.
		/// </summary>
		public IEnumerable<Option<XElement>> GetAll()
		{
			new Logging.LogAccess().LogDebug(
				"Metadata",
				Logging.SubSystemID.TimeZoneServices,
				Logging.LoggingContext.FromSessionContext(SessionContext),
				"+MetadataAccess::GetAll");

			var all = new List<Option<XElement>>();

			using (var connection = new DataLayer.Connection(SessionContext))
			{
				// The Concat chain is lazy: no reader runs until the AddRange below enumerates it
				// while the connection is still open. Enumerating after the using block would read
				// on a disposed connection.
				var definitions = Enumerable.Empty<object>();

				// Table
				definitions = definitions.Concat(DataLayer.Meta.Readonly.GetAll<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData>(SessionContext, connection).Cast<object>());
				// Form Part
				definitions = definitions.Concat(DataLayer.Meta.Readonly.GetAll<MetaDataDefinition.Revisions.R1.ReadOnly.IViewPartMetaData>(SessionContext, connection).Cast<object>());
				// Rule
				definitions = definitions.Concat(DataLayer.Meta.Readonly.GetAll<MetaDataDefinition.Revisions.R1.ReadOnly.IRuleMetaData>(SessionContext, connection).Cast<object>());
				// Rule Override
				definitions = definitions.Concat(DataLayer.Meta.Readonly.GetAll<MetaDataDefinition.Revisions.R1.ReadOnly.IRuleOverrideMetaData>(SessionContext, connection).Cast<object>());
				// Form
				definitions = definitions.Concat(DataLayer.Meta.Readonly.GetAll<MetaDataDefinition.Revisions.R1.ReadOnly.IFormMetaData>(SessionContext, connection).Cast<object>());
				// Grid
				definitions = definitions.Concat(DataLayer.Meta.Readonly.GetAll<MetaDataDefinition.Revisions.R1.ReadOnly.IGridMetaData>(SessionContext, connection).Cast<object>());
				// Layout
				definitions = definitions.Concat(DataLayer.Meta.Readonly.GetAll<MetaDataDefinition.Revisions.R1.ReadOnly.ILayoutMetaData>(SessionContext, connection).Cast<object>());
				// Quick Action
				var qaIds = new HashSet<string>(WorkflowMetadataServices.Helper.GetRequestOfferingQAIds(connection), StringComparer.InvariantCultureIgnoreCase);
				// An internal quick action is dropped only when its Id is also in qaIds, matched
				// case-insensitively, and non-internal ones always stay. For example, an internal
				// "qa1" is skipped when qaIds holds "QA1".
				definitions = definitions.Concat(
					DataLayer.Meta.Readonly.GetAll<MetaDataDefinition.Revisions.R1.ReadOnly.IQuickActionMetaData>(SessionContext, connection)
						.Where(r => !r.IsInternal || !qaIds.Contains(r.Id)).Cast<object>());
				// Business Rule
				definitions = definitions.Concat(GetAllBusinessRules(SessionContext, connection).Cast<object>());
				// Search Definition
				definitions = definitions.Concat(GetAllSearchDefinitions(SessionContext, connection).Cast<object>());
				// Named Value
				definitions = definitions.Concat(DataLayer.Meta.Readonly.GetAll<MetaDataDefinition.Revisions.R1.ReadOnly.IValidationListDefinition>(SessionContext, connection).Cast<object>());
				// Number Sequence
				definitions = definitions.Concat(DataLayer.Meta.Readonly.GetAll<MetaDataDefinition.Revisions.R1.ReadOnly.ICounterMetaData>(SessionContext, connection).Cast<object>());
				// A.k.a. "Add all the previous"
				all.AddRange(definitions.Select(d => Add(Standardize(d))));
			}

			new Logging.LogAccess().LogDebug(
				"Metadata",
				Logging.SubSystemID.TimeZoneServices,
				Logging.LoggingContext.FromSessionContext(SessionContext),
				"-MetadataAccess::GetAll");

			return all;
		}

		// Gathers all existing Search Definitions
		private static IEnumerable<ObjectMatching.Models.SearchDefinition> GetAllSearchDefinitions(DataLayer.ISessionContext sessionContext, DataLayer.IConnection connection)
		{
			// Returns a lazy sequence in which each row's Id loads one search definition with its
			// conditions over the caller's connection, so the caller must enumerate it before
			// disposing that connection.
			var query = new DataLayer.Query() { Connection = connection };
			query.AddTable("Frs_def_searches");
			query.AddFields("Id");
			return query.Select(r => ObjectMatching.Controllers.SearchController.GetSearchDefinitionWithConditions(r.tf["Id"].GetValue().ToString(), sessionContext, connection));
		}

		// Gathers all existing Business Rules
		private static IEnumerable<ComponentConfigDefinition.BusinessRuleDef> GetAllBusinessRules(DataLayer.ISessionContext sessionContext, DataLayer.IConnection connection)
		{
			// Lazy like GetAllSearchDefinitions, but keyed on the Name column: each name loads one
			// business rule over the caller's connection.
			var query = new DataLayer.Query() { Connection = connection };
			query.AddTable("Frs_def_businessrules");
			query.AddFields("Name");
			return query.Select(r => BusinessRules.BusinessRule.GetBusinessRule(sessionContext, r.tf["Name"].GetString(), connection));
		}

		public string Path(StandardizedMetadata.MetadataType metadataType, string id)
		{
			var collection = Extensions.Inflector.Pluralize(metadataType.Name());
			var id2 = id;

			// Validation lists are addressed by the ID of their standardized definition
			if (metadataType == StandardizedMetadata.MetadataType.ValidationList)
			{
				// Only a Just result supplies a replacement id, and Nothing or Exceptional fall
				// back to the caller's id. This read goes through GetDefinition, so it opens a
				// connection and, under InMemoryValidator, advances the tracking state.
				var found = GetDefinition(metadataType, id) as Just<XElement>;
				id2 = found != null ? found.Value.Id() : id;
			}

			return $"/{collection}/{metadataType.Name()}[@FRS_ID=\"{id2}\"]";
		}

		/// <summary>
		/// Pairs the given type and id with the address from Path. For validation lists, that
		/// address may carry a different id than the Id property.
		/// </summary>
		public StandardizedMetadata.MetadataDefinition Definition(StandardizedMetadata.MetadataType metadataType, string id)
		{
			// Get path-based identifiers and filter
			return
				new StandardizedMetadata.MetadataDefinition()
				{
					Type = metadataType,
					Id = id,
					Path = Path(metadataType, id)
				};
		}

		/// <summary>
		/// Any non-Just table result is returned as it is. Otherwise the field is matched by Id
		/// among the children of the table's Fields element, giving Nothing when none matches and
		/// the first match when several do.
		/// </summary>
		public Option<XElement> GetField(string tableRef, string fieldRef)
		{
			var table = Get(StandardizedMetadata.MetadataType.Table, tableRef);
			var found = table as Just<XElement>;

			if (found == null)
			{
				return table;
			}

			return found.Value.Element("Fields").Elements().Where(x => x.Id() == fieldRef).FirstOrNothing();
		}

		/// <summary>
		/// Reads the native definition on a fresh connection and converts it to standardized XML.
		/// Exceptions raised inside the try are returned as Exceptional instead of propagating.
		/// </summary>
		private Option<XElement> GetDefinition(StandardizedMetadata.MetadataType metadataType, string id)
		{
			using (var connection = new DataLayer.Connection(SessionContext))
			{
				try
				{
					if (InMemoryValidator)
					{
						// Begin and EndTracking are paired on both ways out of the try: once after
						// the switch and once in the catch.
						DataLayer.DdlController.BeginTracking(connection, ValidatorSqlSchemaState);
					}

					object definition = null;

					// Several types share a reader: Table and BusinessObject use TableMetaData,
					// Form and TaskForm use FormMetaData, and ValidationList and TaskPickList use
					// ValidationListDefinition. A type with no case leaves definition null and
					// yields Nothing.
					switch (metadataType)
					{
						case StandardizedMetadata.MetadataType.Table:
						case StandardizedMetadata.MetadataType.BusinessObject:
							definition = DataLayer.Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.TableMetaData>(id, SessionContext, connection);
							break;
						case StandardizedMetadata.MetadataType.Rule:
							definition = DataLayer.Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.RuleMetaData>(id, SessionContext, connection);
							break;
						case StandardizedMetadata.MetadataType.RuleOverride:
							definition = DataLayer.Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.RuleOverrideMetaData>(id, SessionContext, connection);
							break;
						case StandardizedMetadata.MetadataType.Form:
						case StandardizedMetadata.MetadataType.TaskForm:
							definition = DataLayer.Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.FormMetaData>(id, SessionContext, connection);
							break;
						case StandardizedMetadata.MetadataType.Grid:
							definition = DataLayer.Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.GridMetaData>(id, SessionContext, connection);
							break;
						case StandardizedMetadata.MetadataType.Layout:
							definition = DataLayer.Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.LayoutMetaData>(id, SessionContext, connection);
							break;
						case StandardizedMetadata.MetadataType.QuickAction:
							definition = DataLayer.Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.QuickActionMetaData>(id, SessionContext, connection);
							break;
						case StandardizedMetadata.MetadataType.SearchDefinition:
							definition = ObjectMatching.Controllers.SearchController.GetSearchDefinitionWithConditions(id, SessionContext, connection);
							break;
						case StandardizedMetadata.MetadataType.BusinessRule:
							definition = BusinessRules.BusinessRule.GetBusinessRule(SessionContext, id, connection);
							break;
						case StandardizedMetadata.MetadataType.ValidationList:
						case StandardizedMetadata.MetadataType.TaskPickList:
							definition = DataLayer.Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ValidationListDefinition>(id, SessionContext, connection);
							break;
						case StandardizedMetadata.MetadataType.NumberSequence:
							definition = DataLayer.Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.CounterMetaData>(id, SessionContext, connection);
							break;
						case StandardizedMetadata.MetadataType.ViewPart:
							definition = DataLayer.Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ViewPartMetaData>(id, SessionContext, connection);
							break;
						case StandardizedMetadata.MetadataType.GanttChart:
							definition = DataLayer.Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.GanttChartMetaData>(id, SessionContext, connection);
							break;
						case StandardizedMetadata.MetadataType.Calendar:
							definition = DataLayer.Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.CalendarMetaData>(id, SessionContext, connection);
							break;
						case StandardizedMetadata.MetadataType.Permission:
							definition = DataLayer.Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.PermissionMetaData>(id, SessionContext, connection);
							break;
						case StandardizedMetadata.MetadataType.StoredValue:
							// a stored value is a row of its table, read as the change log (and so a package) holds it
							definition = new DataLayer.DataAccess().Get(connection, new DataAccess(SessionContext).GetBusinessObjectDefinition("Frs_def_stored_values#"), id);
							break;
						default:
							break;
					}

					if (InMemoryValidator)
					{
						ValidatorSqlSchemaState = DataLayer.DdlController.EndTracking(connection);
					}

					// Null becomes Nothing. An object that is already an XElement is wrapped as it
					// is without standardizing, and any other object goes through Standardize,
					// whose failures also come back as Exceptional.
					return definition == null ? new Nothing<XElement>() : definition is XElement row ? row.ToOption() : Standardize(definition);
				}
				catch (Exception x)
				{
					if (InMemoryValidator)
					{
						// Ends tracking on failure too, so the session begun above is closed and
						// its state stored before the exception is returned.
						ValidatorSqlSchemaState = DataLayer.DdlController.EndTracking(connection);
					}

					return new Exceptional<XElement>(x);
				}
			}
		}

		// For additional translations from some metadata types 
		// to other derived representations.
		private static Option<XElement> Standardize(object definition)
		{
			// Any exception here, including a business rule that lacks an ActionDefinition,
			// ActionType or TableRef element, is returned as Exceptional.
			try
			{
				var translational = DataLayer.MetadataStandardizer.NativeToStandard(definition);

				// Business Rule
				// we added attributes to the ActionDefinition section since the
				// ActionType and TableRef contained an underscore and scratch pads don't
				// like these in the global config.xsl.  This is a copy that add the
				// attributes we need to make import of BRs easier.  Left the underscore elements for 
				// temporary backwards compatibility.

				if (DataLayer.MetadataTypeExtensions.ToMetadataType(definition.GetType()) == StandardizedMetadata.MetadataType.BusinessRule)
				{
					// The values are copied, not moved, so ActionType and TableRef appear both as
					// child elements and as attributes on ActionDefinition.
					translational.Element("ActionDefinition").Add(new XAttribute("ActionType", translational.Element("ActionType").Value));
					translational.Element("ActionDefinition").Add(new XAttribute("TableRef", translational.Element("TableRef").Value));
				}

				return translational.ToOption();
			}
			catch (Exception x)
			{
				return new Exceptional<XElement>(x);
			}
		}
	}
}
