/*
 * Validates metadata definitions for a fixed set of metadata types. Validate is an iterator that
 * yields one message per failed check. Each check runs only if the filter enables its name and the
 * results are enumerated.
 */
using System.Collections.Generic;
using System.Xml.Linq;
using SaaS.StandardizedMetadata;

namespace SaaS.WebUI.MetadataServices
{
    public class MetadataValidatorProvider : IMetadataValidationProvider
    {
        /// <summary>
        /// Only these types are reported as supported by Supports.
        /// </summary>
        private static readonly HashSet<MetadataType> Supported = new HashSet<MetadataType>
        {
            MetadataType.Object, MetadataType.Table, MetadataType.BusinessObject, MetadataType.Form, MetadataType.TaskForm, MetadataType.Grid,
            MetadataType.Layout, MetadataType.QuickAction, MetadataType.ValidationList, MetadataType.Rule, MetadataType.RuleOverride,
            MetadataType.BusinessRule, MetadataType.BusinessRuleOverride, MetadataType.Search, MetadataType.SearchEx,
            MetadataType.ViewPart, MetadataType.GanttChart, MetadataType.Calendar, MetadataType.Role, MetadataType.Branding,
            MetadataType.Counter, MetadataType.Desktop, MetadataType.ActionAwarenessTerm
        };

        public bool Supports(MetadataType metadataType)
        {
            return Supported.Contains(metadataType);
        }

        public IEnumerable<string> Validate(IMetadataAccess accessor, MetadataType metadataType, string id, XElement definition, MetadataValidationFilter filter)
        {
            // A missing definition can yield only the existence message, and then validation
            // stops.
            if (definition == null)
            {
                if (filter.IsEnabled("Existence"))
                {
                    yield return metadataType.Name() + " '" + id + "' was not found.";
                }
                yield break;
            }

            if (filter.IsEnabled("Identity") && string.IsNullOrEmpty(definition.Id()))
            {
                yield return metadataType.Name() + " has no Id.";
            }

            var businessObject = definition.ReadBusinessObject();
            // The business-object check skips business objects themselves and definitions with no
            // reference. A lookup that returns null or has no value counts as missing.
            if (filter.IsEnabled("BusinessObjectReference") && metadataType != MetadataType.BusinessObject && !string.IsNullOrEmpty(businessObject))
            {
                var target = accessor.Get(MetadataType.BusinessObject, businessObject);
                if (target == null || !target.HasValue)
                {
                    yield return metadataType.Name() + " '" + id + "' refers to the missing business object '" + businessObject + "'.";
                }
            }
        }
    }
}
