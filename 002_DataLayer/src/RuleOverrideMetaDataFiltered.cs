/*
 * Builds a filtered rule override object from any IRuleOverrideMetaData by cloning the source and
 * copying the clone's override key, defaults, read-only, required and validation settings onto the
 * new instance.
 */
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using static MetaDataDefinition.Revisions.R1.OldMetaFrameworkFilter;

namespace DataLayer
{
    public class RuleOverrideMetaDataFiltered : MetaDataDefinition.Revisions.R1.RuleOverrideMetaData, IRuleOverrideMetaDataFiltered
    {
        public RuleOverrideMetaDataFiltered() { }

        public RuleOverrideMetaDataFiltered(IRuleOverrideMetaData ruleMetaData)
        {
            RuleOverrideMetaData r = ruleMetaData.Clone() as RuleOverrideMetaData;
            // A clone that is not a RuleOverrideMetaData leaves every property at its default
            // instead of throwing.
            if (r == null) return;
            TableRef = r.TableRef;
            OverrideKey = r.OverrideKey;
            DefaultValues = r.DefaultValues;
            ReadOnly = r.ReadOnly;
            Required = r.Required;
            ReadOnlyDisabled = r.ReadOnlyDisabled;
            ReadOnlyStrict = r.ReadOnlyStrict;
            RequiredDisabled = r.RequiredDisabled;
            // Both complete-override flags are copied along with the read-only and required
            // settings.
            ReadOnlyCompleteOverride = r.ReadOnlyCompleteOverride;
            RequiredCompleteOverride = r.RequiredCompleteOverride;
            RegExValidationRules = r.RegExValidationRules;
        }
    }
}
