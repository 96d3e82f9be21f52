/*
 * Looks up metadata definitions by id, by table reference, or as whole collections, and returns
 * either the bare definition or one wrapped in a MetaDataEntity. Each public lookup has two
 * overloads: one opens a Connection from the session context and disposes it once the result is
 * returned, and the other runs on a connection the caller supplies. Single lookups go through
 * GetDefinitionAsMetaDataEntity, which picks a loader for the metadata type and wraps the result.
 * GetDefinition unwraps that wrapper again, and FindAll reuses GetDefinition for the kinds it
 * reads from definition tables.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.RegularExpressions;
using HEAT.Form;
using HEAT.ObjectMatching;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.StandardizedMetadata;
using SaaS.WebUI.MetadataServices;
using SaaS.WebUI.WorkflowMetadataServices;
using ServiceManager.Logging;
using DataLayer.Revisions.R1;
using IFormMetaDataBreif = MetaDataDefinition.Revisions.R1.ReadOnly.IFormMetaDataBreif;
using IRuleOverrideMetaData = MetaDataDefinition.Revisions.R1.ReadOnly.IRuleOverrideMetaData;


namespace DataLayer
{
    /// <summary>
    /// The constructor is private, so callers reach instance members only through the shared
    /// Accessor instance declared at the end of the class.
    /// </summary>
    [SuppressMessage("ReSharper", "UnusedMember.Global")]
    public class Metadata: IMetadata, Contract.IMetadata
    {
        private Metadata()
        {}

        public T Find<T>(string id, ISessionContext sessionContext) where T : class, new()
        {
            using (var connection = new Connection(sessionContext))
            {
                return Find<T>(id, sessionContext, connection);
            }
        }

        /// <summary>
        /// Maps T to a MetadataType and casts the unwrapped definition to T, so an unsupported T or
        /// a definition of another shape throws InvalidCastException; a missing definition gives
        /// null.
        /// </summary>
        public T Find<T>(string id, ISessionContext sessionContext, IConnection connection) where T : class, new()
        {
            return (T)GetDefinition(typeof (T).ToMetadataType(), id, sessionContext, connection);
        }

        public MetaDataEntity<T> FindMetaDataEntity<T>(string id, ISessionContext sessionContext) where T : class, new()
        {
            using (var connection = new Connection(sessionContext))
            {
                return FindMetaDataEntity<T>(id, sessionContext, connection);
            }
        }

        public MetaDataEntity<T> FindMetaDataEntity<T>(string id, ISessionContext sessionContext, IConnection connection) where T : class, new()
        {
            return (MetaDataEntity<T>) GetDefinitionAsMetaDataEntity(typeof(T).ToMetadataType(), id, sessionContext, connection);
        }

        public static object GetDefinition(MetadataType metadataType, string id, ISessionContext sessionContext)
        {
            using (var connection = new Connection(sessionContext))
            {
                return GetDefinition(metadataType, id, sessionContext, connection);
            }
        }

        /// <summary>
        /// A validation list id that does not look like a GUID is taken as a list name and first
        /// resolved to its RecId. For example, a plain name fails IsRecId and goes through
        /// FindValidationListRecIdByName. The wrapper is then unwrapped by reading its MetaData
        /// property through reflection.
        /// </summary>
        public static object GetDefinition(MetadataType metadataType, string id, ISessionContext sessionContext, IConnection connection)
        {
            if (metadataType == MetadataType.ValidationList && !IsRecId.IsMatch(id))
            {
                id = MetadataUtils.FindValidationListRecIdByName(id, sessionContext);
            }

            object metadataEntity = GetDefinitionAsMetaDataEntity(metadataType, id, sessionContext, connection);

            return metadataEntity == null ? null : metadataEntity.GetType().GetProperty("MetaData").GetGetMethod().Invoke(metadataEntity, null);
        }

        /// <summary>
        /// The generic argument of the new MetaDataEntity is the object's runtime type, not the
        /// type that was asked for, and the object is passed to the constructor taking one
        /// argument.
        /// </summary>
        private static object CreateMetaDataEntity(object obj)
        {
            if (obj == null) return null;
            var type = obj.GetType();

            return Activator.CreateInstance(
                typeof(MetaDataEntity<>).MakeGenericType(type),
                obj);
        }

        public static object GetDefinitionAsMetaDataEntity(MetadataType metadataType, string id, ISessionContext sessionContext, IConnection connection)
        {
            // The CLR type is only used by the default case, which needs it to close the generic
            // Get method.
            var type = metadataType.ToClrType();
            object def;
            switch (metadataType)
            {
                case MetadataType.RuleOverride:
                    {
                        // A rule override is stored under its form, so the form definition is read
                        // with the same id and its TableRef picks which form's override to load.
                        var formId = ((IFormMetaDataBreif)Meta.Readonly.Get<IFormMetaData>(id, sessionContext, connection)).TableRef;
                        def = Meta.Get<IRuleOverrideMetaData>(Meta.Readonly, formId, id, sessionContext, connection);
                        break;
                    }

                case MetadataType.BusinessRule:
                    def = SaaS.BusinessRules.BusinessRule.GetBusinessRule(sessionContext, id, connection);
                    break;

                case MetadataType.ValidationList:
                    def = Meta.Readonly.Get<IValidationListDefinition>(id, sessionContext, connection);
                    break;

                case MetadataType.IObjectMatching:
                    def = HEAT.ObjectMatching.Controllers.SearchController.GetSearchDefinitionWithConditions(id, sessionContext, connection);
                    break;
                default:
                    // Calls IMetaDataRegistry.Get with the type found from the metadata type, by
                    // reflection; the fourth argument is passed as null.
                    def = typeof (IMetaDataRegistry).GetMethod("Get").MakeGenericMethod(type)
                                                       .Invoke(Meta.Readonly, new object[]
                                                           {
                                                               id, sessionContext, connection, null
                                                           });
                    break;
            }

            // A null from any loader stays null rather than becoming an empty wrapper.
            return def == null ? null : CreateMetaDataEntity(def);
        }

        public IEnumerable<T> FindAll<T>(ISessionContext sessionContext) where T : class, new()
        {
            using (var connection = new Connection(sessionContext))
            {
                return FindAll<T>(sessionContext, connection);
            }
        }

        /// <summary>
        /// Enters a log entry and maps T to a metadata type. Kinds held in the registry are
        /// returned straight from GetAll; search, business rule and validation list definitions are
        /// read key by key from their definition tables. Only these three query cases reach the
        /// closing log entry; the others return from inside the switch.
        /// </summary>
        public IEnumerable<T> FindAll<T>(ISessionContext sessionContext, IConnection connection) where T : class, new()
        {
            new LogAccess().LogInfo(
                "Metadata",
                SubSystemID.ACTIONS,
                LoggingContext.FromSessionContext(sessionContext),
                string.Format("+FindAll<{0}>", typeof(T)));
            IEnumerable<T> result;

            switch (typeof(T).ToMetadataType())
            {
                case MetadataType.Table:
                    return Meta.Readonly.GetAll<ITableMetaData>(sessionContext, connection).Cast<T>();
              
                case MetadataType.Form:
                    return Meta.Readonly.GetAll<IFormMetaData>(sessionContext, connection).Cast<T>();
                case MetadataType.Grid:
                    return Meta.Readonly.GetAll<IGridMetaData>(sessionContext, connection).Cast<T>();
                case MetadataType.Layout:
                    return Meta.Readonly.GetAll<ILayoutMetaData>(sessionContext, connection).Cast<T>();
                case MetadataType.Rule:
                    return Meta.Readonly.GetAll<IRuleMetaData>(sessionContext, connection).Cast<T>();
                case MetadataType.RuleOverride:
                    return Meta.Readonly.GetAll<IRuleOverrideMetaData>(sessionContext, connection).Cast<T>();

                case MetadataType.QuickAction:
                    // Quick action ids tied to request offerings are compared without regard to
                    // case.
                    var qaIds = new HashSet<string>(
                        Helper.GetRequestOfferingQAIds(connection),
                        StringComparer.InvariantCultureIgnoreCase);
                    // An internal quick action is dropped only when its id is in that set; a quick
                    // action that is not internal is always kept.
                    return (from r in Meta.Readonly.GetAll<IQuickActionMetaData>(sessionContext, connection)
                           where !r.IsInternal || !qaIds.Contains(r.Id)
                           select r).Cast<T>();
                
                case MetadataType.Counter:
                    return Meta.Readonly.GetAll<ICounterMetaData>(sessionContext, connection).Cast<T>();

                case MetadataType.IObjectMatching:
                    var q1 = new Query { Connection = connection };
                    q1.AddTable("Frs_def_searches");
                    q1.AddFields("Id");

                    // Each search Id is loaded in full through GetDefinition, and ToList loads
                    // them all while the connection is still open.
                    result = q1
                        .Select(r => GetDefinition(MetadataType.IObjectMatching, r.tf["Id"].GetValue().ToString(), sessionContext, connection))
                        .ToList().Cast<T>();

                    break;

                case MetadataType.BusinessRule:
                    var q2 = new Query { Connection = connection };
                    q2.AddTable("Frs_def_businessrules");
                    q2.AddFields("Name");

                     // Business rules are keyed by Name here, which matches how GetBusinessRule is
                     // called in GetDefinitionAsMetaDataEntity.
                     result = q2
                        .Select(r => GetDefinition(MetadataType.BusinessRule, r.tf["Name"].GetValue().ToString(), sessionContext, connection))
                        .ToList().Cast<T>();

                    break;

                case MetadataType.ValidationList:
                    var q3 = new Query { Connection = connection };
                    q3.AddTable("Frs_def_validation_lists");
                    q3.AddFields("RecId");

                    // RecId values match IsRecId, so GetDefinition loads them directly without a
                    // name lookup.
                    result = q3
                        .Select(r => GetDefinition(MetadataType.ValidationList, r.tf["RecId"].GetValue().ToString(), sessionContext, connection))
                       .ToList().Cast<T>();

                    break;
                default:
                    // Any other metadata type, such as one with no loader in this switch, is
                    // rejected.
                    throw new NotImplementedException();

            }
            new LogAccess().LogInfo(
                "Metadata",
                SubSystemID.ACTIONS,
                LoggingContext.FromSessionContext(sessionContext),
                string.Format("-FindAll<{0}>", typeof(T)));
            return result;
        }

        public MetaDataEntity<T> FindDefault<T>(string tableRef, ISessionContext sessionContext) where T : class, new()
        {
            using (var connection = new Connection(sessionContext))
            {
                return FindDefault<T>(tableRef, sessionContext, connection);
            }
        }

        /// <summary>
        /// Finds the definition attached to a table reference and wraps it. A null definition is
        /// still wrapped rather than returned as null.
        /// </summary>
        public MetaDataEntity<T> FindDefault<T>(string tableRef, ISessionContext sessionContext, IConnection connection) where T : class, new()
        {
            var def = FindDefaultInternal<T>(tableRef, sessionContext, connection);

            var result = new MetaDataEntity<T>((T)def);

            // LastModified is copied only when T has a public instance property of that name whose
            // value is a DateTime; a null value or a value of any other type leaves the wrapper's
            // default.
            var lastModifiedProp = typeof(T).GetProperty("LastModified", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            
            if (lastModifiedProp != null)
            {
                object lastModified = lastModifiedProp.GetValue(def);
                if (lastModified is DateTime)
                {
                    result.LastModified = (System.DateTime)lastModified;
                }
            }

            return result;
            
        }

        /// <summary>
        /// Tests T against each metadata interface in turn and returns the first match, so the
        /// order of the checks decides which loader serves a type that implements more than one.
        /// Legacy classes are matched by full name because they do not implement these interfaces.
        /// Any other type throws NotSupportedException carrying its name.
        /// </summary>
        private static object FindDefaultInternal<T>(string tableRef, ISessionContext sessionContext, IConnection connection) where T : class, new()
        {
            var t = typeof(T);

            if (typeof(ITableMetaData).IsAssignableFrom(t) || t.FullName == "MetaDataDefinition.Legacy.TableMetaData")
            {
                return MetadataUtils.FindByTableRef<ITableMetaData>(tableRef, sessionContext, connection);
            }
            if (typeof(IRuleMetaData).IsAssignableFrom(t) || t.FullName == "MetaDataDefinition.Legacy.RuleMetaData")
            {
                return MetadataUtils.FindByTableRef<IRuleMetaData>(tableRef, sessionContext, connection);
            }

            if (typeof(IRuleOverrideMetaData).IsAssignableFrom(t) || t.FullName == "MetaDataDefinition.Legacy.RuleOverrideMetaData")
            {
                return MetadataUtils.FindByTableRef<IRuleOverrideMetaData>(tableRef, sessionContext, connection);
            }

            if (typeof(IFormMetaData).IsAssignableFrom(t) || t.FullName == "MetaDataDefinition.Legacy.FormMetaData")
            {
                return MetadataUtils.FindByTableRef<IFormMetaData>(tableRef, sessionContext, connection);
            }

            if (typeof(IGridMetaData).IsAssignableFrom(t) || t.FullName == "MetaDataDefinition.Legacy.GridMetaData")
            {
                return MetadataUtils.FindByTableRef<IGridMetaData>(tableRef, sessionContext, connection);
            }

            if (typeof(ILayoutMetaData).IsAssignableFrom(t) || t.FullName == "MetaDataDefinition.Legacy.LayoutMetaData")
            {
                return MetadataUtils.FindByTableRef<ILayoutMetaData>(tableRef, sessionContext, connection);
            }

            if (typeof(IQuickActionMetaData).IsAssignableFrom(t) || t.FullName == "MetaDataDefinition.Legacy.QuickActionMetaData")
            {
                return MetadataUtils.FindByTableRef<IQuickActionMetaData>(tableRef, sessionContext, connection);
            }

            throw new NotSupportedException(t.FullName);
        }

        /// <summary>
        /// The single instance behind the private constructor.
        /// </summary>
        public static readonly IMetadata Accessor = new Metadata();
        /// <summary>
        /// Matches a GUID of 32 hex digits in groups of 8-4-4-4-12, with optional hyphens between
        /// the groups and optional braces around it; IDs of any other form are taken as validation
        /// list names.
        /// </summary>
        static readonly Regex IsRecId = new Regex(@"^(\{){0,1}[0-9a-fA-F]{8}(\-){0,1}[0-9a-fA-F]{4}(\-){0,1}[0-9a-fA-F]{4}(\-){0,1}[0-9a-fA-F]{4}(\-){0,1}[0-9a-fA-F]{12}(\}){0,1}$",
            RegexOptions.Compiled);
    }
}
