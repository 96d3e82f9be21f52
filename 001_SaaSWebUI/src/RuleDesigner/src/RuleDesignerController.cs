/*
 * Builds a form picker list for a table and collects the rule overrides bound to a table, both
 * reading through a session context.
 */
using System;
using System.Collections.Generic;
using DataLayer;
using MetaDataDefinition.MetaDataBaseObjects;
using MetaDataDefinition.Actions;
using ExpressionTree;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace SaaS.WebUI.RuleDesigner.src
{
	public partial class RuleDesignerController
	{
		private ISessionContext context;
		public RuleDesignerController(ISessionContext cont)
		{
			context = cont;
		}

		public List<Array> GetFormList(String tableRef)
		{
			// A fresh controller sharing this session context looks up the form names, then the
			// list is sorted in place.
			RuleDesignerController ctrl = new RuleDesignerController(context);
			List<String> forms = ctrl.GetFormsByTableRef(tableRef);
			forms.Sort();
			List<Array> retVal = new List<Array>();
			// Each entry is a value and label pair, and the empty-value Default entry always comes
			// first, so a table with no forms still yields one entry.
			retVal.Add(new String[] { "", "Default"});
			foreach (String form in forms)
			{
				retVal.Add(new String[] { form, form });
			}

			return retVal;
		}

        public static List<IRuleOverrideMetaData> FindTableRulesOverride(String tableRef, ISessionContext session)
        {
			IEnumerable<IRuleOverrideMetaData> overrides =
				DataLayer.Meta.Readonly.GetAll<IRuleOverrideMetaData>
				(session, null);
			List<IRuleOverrideMetaData> matchedOverrides = new List<IRuleOverrideMetaData>();
			foreach(var ovrd in overrides)
            {
				// Ordinal comparison is case-sensitive, so "Incident" and "incident" don't match,
				// and a null tableRef matches only overrides whose TableRef is null.
				if(String.Equals(ovrd.TableRef,tableRef,StringComparison.Ordinal))
                {
					matchedOverrides.Add(ovrd);
                }
            }
			return matchedOverrides;
		}

    }
}
