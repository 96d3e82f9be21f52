/*
 * Builds a filtered rule metadata object from any IRuleMetaData by cloning the source and copying
 * the clone's properties onto the new instance.
 */
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace DataLayer
{
    public class RuleMetaDataFiltered : MetaDataDefinition.Revisions.R1.RuleMetaData, IRuleMetaDataFiltered
    {
        public RuleMetaDataFiltered() { }

        public RuleMetaDataFiltered(IRuleMetaData ruleMetaData)
        {
            // Values are read from the clone rather than the argument, so the expression and rule
            // collections come from the clone. If the clone is not a RuleMetaData, every property
            // keeps its default.
            if (!(ruleMetaData.Clone() is RuleMetaData r)) return;
            TableRef = r.TableRef;
            Revision = r.Revision;
            ModifiedBy = r.ModifiedBy;
            LastModified = r.LastModified;
            DefaultValues = r.DefaultValues;
            AutoFill = r.AutoFill;
            BeforeSaveValues = r.BeforeSaveValues;
            FinalStateRule = r.FinalStateRule;
            ReadOnlyExpressions = r.ReadOnlyExpressions;
            RequiredExpressions = r.RequiredExpressions;
            RegExValidationRules = r.RegExValidationRules;
            ReadOnlyDisabled = r.ReadOnlyDisabled;
            ReadOnlyStrict = r.ReadOnlyStrict;
            RequiredDisabled = r.RequiredDisabled;
            ValidationOnSave = r.ValidationOnSave;
        }
    }
}
