/*
 * Field-only container bundling a business rule definition with the field, relationship, action
 * and expression-tree data a rule wizard works with. It holds no logic, so callers fill and read
 * every field directly.
 */
using System;
using System.Collections.Generic;
using DataLayer;
using SaaS.ComponentConfigDefinition;
using MetaDataDefinition.Amt;
using MetaDataDefinition.Revisions.R1;
using System.Web.UI.WebControls;
using SaaS.WebUI.Action;
using SaaS.WebUI.Services;
using SaaS.WebUI.src;

namespace SaaS.BusinessRules
{
    public class BusinessRuleWizardData
    {
        public BusinessRuleDef RuleDef;
        public List<string> FieldNames;
        public List<string> FieldsWithValidationLists;
        public List<Array> RelationshipComboData;
        public List<ActionListItem> Actions;
        public FieldsTreeData ExpressionFieldsTree;
        public bool Creating;
    }
}
