/*
 * Reads dashboard, chart, grid, MSP grid and special part definitions from the database and
 * returns them as standardized XML metadata. Get loads one definition and its translations over a
 * single connection, converting it with MetadataStandardizer.NativeToStandard, and turns a thrown
 * exception into an Exceptional result. GetAll loads every definition of each kind, each kind
 * guarded separately. When InMemoryValidator is set, Get wraps its reads in DdlController tracking
 * that starts from ValidatorSqlSchemaState and stores the new state back into that property. The
 * update class sets both properties before calling Get.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using DataLayer;
using SaaS.Shared;
using SaaS.Shared.DataLayer;
using SaaS.Shared.Extensions;
using SaaS.StandardizedMetadata;

namespace SaaS.WebUI.MetadataServices
{
    public class DashboardPartDefinitionAccess : IMetadataAccess
    {
        private readonly ISessionContext _sessionContext;

        /// <summary>
        /// When true, Get brackets its database reads with DdlController.BeginTracking and
        /// EndTracking. GetAll ignores this flag.
        /// </summary>
        public bool InMemoryValidator { get; set; }
        /// <summary>
        /// Schema state passed to BeginTracking and replaced by the result of EndTracking after
        /// every Get, on success and on failure.
        /// </summary>
        public Object ValidatorSqlSchemaState { get; set; }

        public DashboardPartDefinitionAccess(ISessionContext sessionContext)
        {
            _sessionContext = sessionContext;
        }

        /// <summary>
        /// Excluded columns
        /// </summary>
        public static readonly string[] ExcludedColumns = new[]
            {
                "Id",
                "localeInfo",
                "DashboardParts",
                "InMemoryValidator",
                "ValidatorSqlSchemaState",
            };

        /// <summary>
        /// Exclude columns
        /// </summary>
        /// <param name="row"></param>
        /// <returns></returns>
        public static Dictionary<string, object> FilterColumns(Dictionary<string, object> row)
        {
            // Keys are matched exactly and case-sensitively, so "id" would be kept while "Id" is
            // dropped. Example: {Id, Name, localeInfo} becomes {Name}. The result is a new
            // dictionary, and the input row is not changed.
            return row.Where(f => !ExcludedColumns.Contains(f.Key)).ToDictionary(f => f.Key, f => f.Value);
        }

        /// <summary>
        /// Gets DashboardPartDefinition
        /// </summary>
        /// <param name="metadataType">metadata type</param>
        /// <param name="id">metadata id</param>
        /// <returns>Metadata</returns>
        public Option<XElement> Get(MetadataType metadataType, string id)
        {
            // One connection serves both the translation lookup and the part query, so both run
            // inside the same tracking window.
            using (var connection = new Connection(_sessionContext))
            {
                try
                {
                    if (InMemoryValidator)
                    {
                        // Tracking starts before any read, so the translation query is covered
                        // too.
                        DdlController.BeginTracking(connection, ValidatorSqlSchemaState);
                    }

                    // Only the translations for this id are loaded, and the same dictionary is
                    // passed to whichever part loader the switch picks.
                    var locales = GetTranslations(id, connection);
                    // Stays null when the loader finds nothing or the type is not handled. Callers
                    // then get null instead of an empty Option, and the update class checks for
                    // exactly that.
                    Option<XElement> metadata = null;

                    switch (metadataType)
                    {
                        case MetadataType.ChartPart:
                            var chartpart = ChartpartMetadata.Get(connection, locales, id);
                            if (chartpart != null)
                            {
                                metadata = MetadataStandardizer.NativeToStandard(chartpart).ToOption();
                            }
                            break;
                        case MetadataType.GridPart:
                            // Plain grid parts and MSP grid parts share GridpartMetadata. Only the
                            // part-type string passed here tells them apart.
                            var gridpart = GridpartMetadata.Get(connection, locales, id, WebUI.Dashboard.DashboardPartType.dashboardobjectgrid.ToString());
                            if (gridpart != null)
                            {
                                metadata = MetadataStandardizer.NativeToStandard(gridpart).ToOption();
                            }
                            break;

                        case MetadataType.SpecialPart:
                            var mailpart = SpecialpartMetadata.Get(connection, locales, id);
                            if (mailpart != null)
                            {
                                metadata = MetadataStandardizer.NativeToStandard(mailpart).ToOption();
                            }
                            break;
                        case MetadataType.Dashboard:
                            var dashboard = Dashboard.Get(connection, locales, id);
                            if (dashboard != null)
                            {
                                metadata = MetadataStandardizer.NativeToStandard(dashboard).ToOption();
                            }
                            break;
                        case MetadataType.GridPartMSP:
                            // Same loader as the GridPart case, with the MSP part-type string.
                            var gridpartMSP = GridpartMetadata.Get(connection, locales, id, WebUI.Dashboard.DashboardPartType.dashboardmspgridpart.ToString());
                            if (gridpartMSP != null)
                            {
                                metadata = MetadataStandardizer.NativeToStandard(gridpartMSP).ToOption();
                            }
                            break;
                        default:
                            metadata = null;
                            break;
                    }

                    if (InMemoryValidator)
                    {
                        // On success, tracking ends with true and the returned state replaces the
                        // stored one for the next call.
                        ValidatorSqlSchemaState = DdlController.EndTracking(connection, true);
                    }

                    return metadata;
                }
                catch (Exception ex)
                {
                    if (InMemoryValidator)
                    {
                        // On failure, tracking ends with false before the exception is returned,
                        // so a tracking session is never left open.
                        ValidatorSqlSchemaState = DdlController.EndTracking(connection, false);
                    }
                    // The exception is returned wrapped instead of rethrown, so callers must
                    // inspect the result to see a failure.
                    return new Exceptional<XElement>(ex);
                }
            }
        }

        /// <summary>
        /// Gets DashboardPartDefinition by table name
        /// </summary>
        /// <param name="tableRef">DashboardPartDefinition table name</param>
        /// <returns>Metadata collection</returns>
        public IEnumerable<Option<XElement>> GetByTableRef(string tableRef)
        {
            // Definitions here are not addressed by table, so this always throws.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Gets all types of DashboardPartDefinition
        /// </summary>
        /// <returns>Metadata collection</returns>
        public IEnumerable<Option<XElement>> GetAll()
        {
            var results = new List<Option<XElement>>();
            // Loads translations for every record of the dashboard part type, with no id filter.
            // One dictionary is shared by all five loaders.
            var locales = GetTranslations();

            // Each kind has its own try, so a failure in one adds a single Exceptional to the
            // results and the remaining kinds still load. The results keep the order chart, grid,
            // MSP grid, special, dashboard.
            try
            {
                results.AddRange(ChartpartMetadata.GetAll(_sessionContext, locales).Select(p => MetadataStandardizer.NativeToStandard(p).ToOption()));
            }
            catch (Exception ex)
            {
                var error = new Exception("Invalid data detected while retrieving ChartpartMetadata", ex);
                results.Add(new Exceptional<XElement>(error));
            }
            try
            {

                results.AddRange(GridpartMetadata.GetAll(_sessionContext, locales, WebUI.Dashboard.DashboardPartType.dashboardobjectgrid.ToString()).Select(p => MetadataStandardizer.NativeToStandard(p).ToOption()));
            }
            catch (Exception ex)
            {
                var error = new Exception("Invalid data detected while retrieving GridpartMetadata", ex);
                results.Add(new Exceptional<XElement>(error));
            }
            try
            {
                results.AddRange(GridpartMetadata.GetAll(_sessionContext, locales, WebUI.Dashboard.DashboardPartType.dashboardmspgridpart.ToString()).Select(p => MetadataStandardizer.NativeToStandard(p).ToOption()));
            }
            catch (Exception ex)
            {
                var error = new Exception("Invalid data detected while retrieving GridpartMetadata for MSP", ex);
                results.Add(new Exceptional<XElement>(error));
            }
            try
            {
                results.AddRange(SpecialpartMetadata.GetAll(_sessionContext, locales).Select(p => MetadataStandardizer.NativeToStandard(p).ToOption()));
            }
            catch (Exception ex)
            {
                var error = new Exception("Invalid data detected while retrieving SpecialpartMetadata", ex);
                results.Add(new Exceptional<XElement>(error));
            }
            try
            {
                results.AddRange(Dashboard.GetAll(_sessionContext, locales).Select(p => MetadataStandardizer.NativeToStandard(p).ToOption()));
            }
            catch (Exception ex)
            {
                var error = new Exception("Invalid data detected while retrieving Dashboard", ex);
                results.Add(new Exceptional<XElement>(error));
            }
            // The list mixes converted definitions and error entries. When a kind throws, the
            // error entry stands in for every item of that kind.
            return results;
        }

        /// <summary>
        /// Gets path for current DashboardPartDefinition
        /// </summary>
        /// <param name="metadataType">DashboardPartDefinition type</param>
        /// <param name="id">DashboardPartDefinition id</param>
        /// <returns>DashboardPartDefinition path</returns>
        public string Path(MetadataType metadataType, string id)
        {
            // For example, if Name() gave "ChartPart" and Pluralize gave "ChartParts", id "42"
            // would yield /ChartParts/ChartPart[@FRS_ID="42"/value], with the closing bracket
            // after /value.
            var name = metadataType.Name().Pluralize();
            var path = string.Format("/{0}/{1}[@FRS_ID=\"{2}\"/{3}]", name, metadataType.Name(), id, "value");
            return path;
        }

        /// <summary>
        /// Gets DashboardPartDefinition definition
        /// </summary>
        /// <param name="metadataType">DashboardPartDefinition type</param>
        /// <param name="id">DashboardPartDefinition id</param>
        /// <returns>Metadata definition</returns>
        public MetadataDefinition Definition(MetadataType metadataType, string id)
        {
            // Only builds a descriptor from the arguments. Nothing is read from the database.
            return new MetadataDefinition
            {
                Type = metadataType,
                Id = id,
                Path = Path(metadataType, id)
            };
        }

        /// <summary>
        /// Gets field info
        /// </summary>
        /// <param name="tableRef">Table name</param>
        /// <param name="fieldRef">Field name</param>
        /// <returns>Field object</returns>
        public Option<XElement> GetField(string tableRef, string fieldRef)
        {
            // Field lookups are not offered for these definitions and always throw.
            throw new NotSupportedException();
        }

        #region Private methods
        /// <summary> Get Locale Info of Current Table </summary>
        /// <returns></returns>
        private Dictionary<string, List<FieldTranslation>> GetTranslations()
        {
            // Opens its own connection through the session context, unlike the overload below,
            // which reuses the caller's connection.
            return DashboardLocalizationController.GetTranslationsByType("Frs_def_DashboardPart", _sessionContext);
        }


        /// <summary> Get Locale Info of Current Table </summary>
        /// <returns></returns>
        private Dictionary<string, List<FieldTranslation>> GetTranslations(string Id, IConnection connection)
        {
            // Filters by record id and runs on the given connection, so it shares Get's tracking
            // window.
            return DashboardLocalizationController.GetTranslationsByType("Frs_def_DashboardPart", Id, _sessionContext, connection);
        }

        /// <summary>
        /// Gets the translation
        /// </summary>
        /// <param name="id"></param>
        /// <param name="locales">The kvp collection of the locales</param>
        /// <returns></returns>
        public static List<FieldTranslation> getTranslations(string id, Dictionary<string, List<FieldTranslation>> locales)
        {
            var localeInfo = new List<FieldTranslation>();

            // A null or empty dictionary, or a missing id, gives a new empty list, so callers
            // never receive null.
            if (locales != null && locales.Count > 0 && locales.ContainsKey(id))
            {
                // Returns the list stored in the dictionary itself, not a copy.
                localeInfo = locales[id];
            }
            return localeInfo;
        }
        #endregion Private methods
    }
}
