/*
 * Serves the escalation setup screens for Incident records. It supplies lookup lists: quick
 * actions, DateTime fields, validated fields with their values, and hours of operation. It
 * forwards reads, saves and deletes to EscalationScheduleReaderWriter. Every method builds its
 * SessionContext from HttpContext.Current, so it must run inside an HTTP request.
 */
using DataLayer;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.WebUI.Action;
using SaaS.WebUI.Context;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web;

namespace SaaS.WebUI.AppSetup
{
    public interface IEscalationService
    {
        Dictionary<string, DisplayValueHolder> GetQuickActionList();
        IEnumerable<DisplayValueHolder> GetDateTimeFields();
        IEnumerable<DisplayValueHolder> GetValidatedFieldList();
        IEnumerable<HopListItem> GetHOPList();
        IEnumerable<EscalationDetails> GetEscalations(EscalationType escalationType, string parentEscId);
        IEnumerable<DisplayValueHolder> GetFieldValidationList(string fieldName);
        void UpdateEscalationData(UpdatePackage<EscalationDetails> package);
        void DeleteAllExceptions(EscalationType escalationType, string parentEscId);
    }

    public enum EscalationType
    {
        Response,
        Resolution
    }

    /// <summary>
    /// A value paired with its display text. GetQuickActionList keys its dictionary by Value.
    /// </summary>
    public class DisplayValueHolder
    {
        public DisplayValueHolder(string value, string displayValue)
        {
            Value = value;
            DisplayValue = displayValue;
        }
        public string Value { get; set; }
        public string DisplayValue { get; set; }
    }

    /// <summary>
    /// The client's changes split into three arrays. Any of them may be null, and
    /// UpdateEscalationData skips null or empty ones.
    /// </summary>
    public class UpdatePackage<T>
    {
        public T[] Added { get; set; }
        public T[] Modified { get; set; }
        public T[] Deleted { get; set; }
    }

    public class EscalationService : IEscalationService
    {
        #region Fields

        private static class Tags
        {
            public const string IncidentTable = "Incident#";
            public const string EscScheduleTable = "Frs_def_escalation_schedule#";
            public const string HOPTable = "Frs_def_hours_of_operation#";
            public const string EscSettingTable = "frs_def_escalation_setting#";

            public const string ResponseType = "Response";
            public const string ResolutionType = "Resolution";
        }

        /// <summary>
        /// Drops actions of type TemplateItem and UIAction (case-insensitive) and sorts the rest by
        /// name. The result is keyed by action id, so two actions with the same id make
        /// ToDictionary throw.
        /// </summary>
        public Dictionary<string, DisplayValueHolder> GetQuickActionList()
        {
            var context = new SessionContext(ContextConverter.Convert(HttpContext.Current));
            var actions = ActionController.GetActionsList(Tags.IncidentTable, string.Empty, context, true, true);

            return actions.Where(a => !string.Equals(a.ActionType, "TemplateItem", StringComparison.OrdinalIgnoreCase) && !string.Equals(a.ActionType, "UIAction", StringComparison.OrdinalIgnoreCase)).OrderBy(a => a.Name).Select(a => new DisplayValueHolder(a.ActionId.Value.ToString(), a.Name)).ToDictionary(x => x.Value);
        }

        /// <summary>
        /// Returns the non-system DateTime fields of Incident as key/display-name pairs, and throws
        /// if the table metadata is missing. The Select is lazy and runs when the caller enumerates
        /// it.
        /// </summary>
        public IEnumerable<DisplayValueHolder> GetDateTimeFields()
        {
            var context = new SessionContext(ContextConverter.Convert(HttpContext.Current));
            var table = DataLayer.Meta.Readonly.Get<ITableMetaData>(Tags.IncidentTable, context);
            if (table == null)
            {
                throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "Object {0} doesn't exist.", Tags.IncidentTable));
            }

            return table.Fields.Where(f => f.Value.DataType == DBDataType.DateTime && !f.Value.System)
                .Select(f => new DisplayValueHolder(f.Key, f.Value.DisplayName));
        }

        /// <summary>
        /// Each validated field key is looked up in table.Fields, so it must also exist there. The
        /// projection is lazy, like GetDateTimeFields.
        /// </summary>
        public IEnumerable<DisplayValueHolder> GetValidatedFieldList()
        {
            var context = new SessionContext(ContextConverter.Convert(HttpContext.Current));
            var table = DataLayer.Meta.Readonly.Get<ITableMetaData>(Tags.IncidentTable, context);
            return table.ValidatedFields.Keys.Select(key =>
            {
                var field = table.Fields[key];
                return new DisplayValueHolder(field.FieldName, field.DisplayName);
            });
        }

        public IEnumerable<HopListItem> GetHOPList()
        {
            using (var conn = new Connection(new SessionContext(ContextConverter.Convert(HttpContext.Current))))
            {
                return HOPdatabase.GetHopList(conn);
            }
        }

        /// <summary>
        /// Wraps the reader call in a Connection scope for the current session.
        /// </summary>
        public IEnumerable<EscalationDetails> GetEscalations(EscalationType escalationType, string parentEscId)
        {
            using (new Connection(new SessionContext(ContextConverter.Convert(HttpContext.Current))))
            {
                return EscalationScheduleReaderWriter.GetEscalations(escalationType, parentEscId);
            }
        }

        /// <summary>
        /// Looks up the field's validation list and queries the distinct display values from that
        /// list's table, returning each value as both Value and DisplayValue. A field name that is
        /// not a validated field of Incident leaves fieldRef null and gives an empty list.
        /// </summary>
        public IEnumerable<DisplayValueHolder> GetFieldValidationList(string fieldName)
        {
            var context = new SessionContext(ContextConverter.Convert(HttpContext.Current));
            var incidentTable = DataLayer.Meta.Readonly.Get<ITableMetaData>(Tags.IncidentTable, context);
            IValidatedFieldMetaData field;
            string fieldRef = null, tableRef = null;
            if (incidentTable.ValidatedFields.TryGetValue(fieldName, out field))
            {
                var validationDefinition = DataLayer.Meta.Readonly.Get<IValidationListDefinition>(field.ValidatorRef, context);
                fieldRef = FieldRefOrigin.ToOtherRecord(validationDefinition.DisplayValue == null ? null : validationDefinition.DisplayValue.FieldRef);
                tableRef = validationDefinition.TableRef;
            }

            var resultList = new List<string>();
            if (fieldRef != null)
            {
                using (var conn = new Connection(context))
                {
                    var query = new ObjectQuery(context) { Connection = conn, Distinct = true };
                    query.AddTable(tableRef);
                    var displayField = query.AddField(null, fieldRef, query.FirstTable.TableKey);
                    // Each display value is cast to string as it is read.
                    resultList.AddRange(query.Select(r => (string)r.of[displayField].GetValue()));
                }
            }

            return resultList.Select(x => new DisplayValueHolder(x, x));
        }

        /// <summary>
        /// A null package does nothing. Modified is saved first, then Added, then Deleted. Added
        /// and Modified both go through SaveEscalations, which chooses insert or update from RecId,
        /// not from the array the record came in.
        /// </summary>
        public void UpdateEscalationData(UpdatePackage<EscalationDetails> package)
        {
            if (package == null) return;

            if (package.Modified != null && package.Modified.Any())
            {
                EscalationScheduleReaderWriter.SaveEscalations(package.Modified);
            }

            if (package.Added != null && package.Added.Any())
            {
                EscalationScheduleReaderWriter.SaveEscalations(package.Added);
            }

            if (package.Deleted != null && package.Deleted.Any())
            {
                EscalationScheduleReaderWriter.DeleteEscalations(package.Deleted);
            }
        }

        /// <summary>
        /// Removes every escalation record for the given type and parent through
        /// DeleteAllEscalations.
        /// </summary>
        public void DeleteAllExceptions(EscalationType escalationType, string parentEscId)
        {
            EscalationScheduleReaderWriter.DeleteAllEscalations(escalationType, parentEscId);
        }

        #endregion
    }
}
