/*
 * Describes quick actions fired by business-rule triggers and decides whether two of them count as
 * the same. Two entries match when their action definitions share type, name (ignoring case) and
 * id, and their object ids agree. When both entries are tied to a relationship, the object pair
 * may also match in swapped order. RelationshipAction only holds an object pair, a relationship
 * name and an instance-rule flag.
 */
namespace DataLayer
{
    #region System
    using System;
    #endregion

    #region Common
    using MetaDataDefinition.Revisions.R1.ReadOnly;
    using SaaS.ComponentConfigDefinition;
    #endregion

    internal class TriggeredAction
    {
        public string Name;
        public string ObjectId;
        public string OtherObjectId;
        public String TableRef;
        public String RelationshipName;
        public IQuickActionMetaData ActionDef;
        public SaaS.ComponentConfigDefinition.BusinessRuleDef.Event TriggerEvent;
        public BusinessRuleTriggerCondition TriggerCondition;


        /// <summary>
        /// other must be non-null; Name, TableRef, TriggerEvent and TriggerCondition play no part
        /// in the match.
        /// </summary>
        public bool IsEqual(TriggeredAction other)
        {
            return this.IsEqual(
                           other.ActionDef,
                           other.ObjectId,
                           other.RelationshipName,
                           other.OtherObjectId

                          );
        }
        public bool IsEqual(IQuickActionMetaData actionDef, string objectId, string relationshipName, string otherObjectId)
        {
            if (!this.IsActionEqual(actionDef))
            {
                return false;
            }
            // With relationship names on both sides, (A,B) matches (A,B) or (B,A); otherwise only
            // ObjectId is compared, and OtherObjectId is ignored.
            if (this.RelationshipName != null && relationshipName != null)
            {
                if (this.ObjectId != objectId || this.OtherObjectId != otherObjectId)
                {
                    if (this.ObjectId != otherObjectId || this.OtherObjectId != objectId)
                    {
                        return false;
                    }
                }
                return true;
            }
            return (this.ObjectId == objectId);
        }

        public bool IsActionEqual(IQuickActionMetaData other)
        {
            // ActionDef and other must both be non-null.
            return (this.ActionDef.ActionType == other.ActionType && string.Equals(this.ActionDef.Name, other.Name, StringComparison.OrdinalIgnoreCase) && this.ActionDef.Id == other.Id);
        }
    }

    internal class RelationshipAction
    {
        public string ObjectId;
        public string OtherObjectId;
        public string RelationshipName;
        public bool IsInstanceRule;
    }
}
