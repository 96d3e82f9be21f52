/*
 * Serializable data for one entry of an action list: its identity, texts, owner, object and
 * tenant, its type, the expressions that disable or hide it, and flags for its state and for the
 * rights to update or delete it.
 */
using System;
using MetaDataDefinition.Revisions.R1;

namespace SaaS.WebUI.Action
{
    [Serializable]
    public class ActionListItem
    {
        public Guid? ActionId { get; set; }

        public string NodeStyle { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public string OwnerId { get; set; }

        public string ObjectId { get; set; }

        public string TenantUrl { get; set; }

        public string ActionType { get; set; }

        public ExpressionMetaData DisabledExpression { get; set; }

        public ExpressionMetaData HiddenExpression { get; set; }

        public bool IsDisabled { get; set; }

        public bool IsGadOnlyAction { get; set; }

        public bool CanUpdate { get; set; }

        public bool CanDelete { get; set; }
    }
}
