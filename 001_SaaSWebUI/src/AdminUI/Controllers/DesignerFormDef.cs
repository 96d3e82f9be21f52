/*
 * Builds a form definition for the form designer and prepares the form's rule overrides for
 * editing. The long constructor first passes its arguments to the base FormDef. It then loads the
 * form's RuleOverrideMetaData only when the metadata's LastModified differs from DateTime.MinValue
 * in UTC. It works on a clone in which null ReadOnly and Required rules become a literal-true
 * rule. After FormDesignerController.ProcessExpressions runs over FormMeta, every override
 * expression is wrapped in a DesignerExpressionMetaData, and control field errors are logged
 * rather than raised.
 */
using System;
using System.Collections.Generic;
using DataLayer;
using JsonReadWrite;
using SaaS.WebUI.UserInterface.JSONDef;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.WebUI.ViewModels;
using ServiceManager.Localization.Infrastructure;

namespace SaaS.WebUI.AdminUI.Controllers
{
    public partial class DesignerFormDef : DataLayer.FormDef
    {
        /// <summary>
        /// Stays null when the metadata has no modification time or when no override record is
        /// found for the form's table and name.
        /// </summary>
        public RuleOverrideMetaData FormRuleOverrides;
        public DesignerFormDef()
        {
        }

        /// <summary>
        /// Designer shortcut: no form name, no toolbar expression fields, and forDesigner set to
        /// true.
        /// </summary>
        public DesignerFormDef(ISessionContext context, IFormMetaData d, ObjectQuery q):
            this(context, null, d, null, q, true) { }


        public DesignerFormDef(ISessionContext context, string formName, IFormMetaData d, IEnumerable<string> toolbarExprFields, ObjectQuery q, bool forDesigner):
            base(context, formName, d, toolbarExprFields, q, forDesigner)
        {


            if (d.LastModified != DateTime.MinValue.ToUniversalTime())
            {
                FormRuleOverrides = (RuleOverrideMetaData)Meta.Get<RuleOverrideMetaData>(Meta.Readonly, d.TableRef, d.Name, context);
                if(FormRuleOverrides != null) {
                    // The null replacement below is applied through this clone, which then takes
                    // the place of the loaded object in the field.
                    var clone = (RuleOverrideMetaData)FormRuleOverrides.Clone();
                    //Replace empty override rules with an always-true rule
                    //ReadOnly override rules
                    ProcessEmptyOverrideRules(clone.ReadOnly);
                    // Required override rules
                    ProcessEmptyOverrideRules(clone.Required);
                    FormRuleOverrides = clone;
                }
            }

            FormDesignerController.ProcessExpressions(this.FormMeta, context);

            // Rebuilds both dictionaries with the same keys, wrapping each expression, including
            // the literal-true rules added above, in a DesignerExpressionMetaData bound to the
            // session context.
            if(FormRuleOverrides != null) {
                Dictionary<string, ExpressionMetaData> originalReadPermissons = new Dictionary<string, ExpressionMetaData>();
                foreach(var kvp in FormRuleOverrides.ReadOnly) {
                    originalReadPermissons.Add(kvp.Key, new DataLayer.Designers.DesignerExpressionMetaData(kvp.Value, context));
                }
                FormRuleOverrides.ReadOnly = originalReadPermissons;
                Dictionary<string, ExpressionMetaData> originalRequiredPermissons = new Dictionary<string, ExpressionMetaData>();
                foreach(var kvp in FormRuleOverrides.Required) {
                    originalRequiredPermissons.Add(kvp.Key, new DataLayer.Designers.DesignerExpressionMetaData(kvp.Value, context));
                }
                FormRuleOverrides.Required = originalRequiredPermissons;
            }

        }

        /// <summary>
        /// Entries are collected first and written afterwards, because assigning to a dictionary
        /// while enumerating it throws InvalidOperationException. Example: {"Status": null,
        /// "Owner": expr} becomes {"Status": literal true, "Owner": expr}.
        /// </summary>
        private static void ProcessEmptyOverrideRules(Dictionary<string, ExpressionMetaData> originalRules)
        {
            List<KeyValuePair<string, ExpressionMetaData>> newList = new List<KeyValuePair<string, ExpressionMetaData>>();
            foreach (var color in originalRules)
            {
                if (color.Value == null)
                {
                    newList.Add(new KeyValuePair<string, ExpressionMetaData>(color.Key,
                        new ExpressionMetaData
                        {
                            Tree = new ExpressionMetaData.LiteralNode { Value = true }
                        }));
                }
            }
            foreach (var nlist in newList)
                originalRules[nlist.Key] = nlist.Value;
        }

        /// <summary>
        /// Logs the related-field exception under the forms designer subsystem and returns true for
        /// every such exception.
        /// </summary>
        protected override bool HandleControlFieldException(ObjectQueryRelatedFieldException ex, ISessionContext sessionContext)
        {
            new ServiceManager.Logging.LogAccess().LogError(ServiceManager.Logging.SubSystemID.FormsDesigner, new ServiceManager.Logging.LoggingContext(), ex);
            return true;
        }
    }
}
