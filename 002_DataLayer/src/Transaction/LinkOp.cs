using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace DataLayer.Transaction
{
    internal class LinkOp
    {
        public enum Kind
        {
            Link,
            Unlink,
            Insert = Link,
            Add = Link,
            AddChild = Link,
            Create = Link,
            NormalLink = Link,
            Refer = Link
        }

        /// <summary>
        /// <see cref="OpKind"/> with <see cref="Kind.Link"/> or <see cref="Kind.Unlink"/>.
        /// </summary>
        public Kind OpKind;
        public string TargetId;
        public IRelationshipMetaData Relationship;
        /// <summary>
        /// Rel2 name has higher precedence than <see cref="IRelationshipMetaData.DesignerName"/>.
        /// </summary>
        public string OpRel2Name;
        /// <summary>
        /// Rel2 (link) instance data.
        /// </summary>
        public string OpRel2LinkDataRecID;
        public IRel2MetaData OpRel2;


        /// <summary>
        /// Constraint fields assigned already because it is an very important fixture
        /// for the order of processing these link ops.
        /// </summary>
        public bool IsConstraintFieldsAssigned;
        public bool IsRelationshipPushFieldsAssigned;

        /// <summary>
        /// Final processing step.
        /// </summary>
        public bool IsSaveReady;
        // A convenience flag when testing the order of processing.
        // Used to skip swapping again to true and false and back again.
        // SQL Commit order is however reversed when swapping fields between link ops
        // because fields have to be updated before changing link constraint fields, so avoid repeating works.
        public bool IsOrderSwapped;

        public IReadOnlyList<IRelationshipUpdateFields> RelationshipUpdateFields { get {
                if (OpRel2 != null)
                    return OpRel2.UpdateFields;

                return Relationship.UpdateFields;
            } }

        public string RelationshipName { get {
            
                if (OpRel2 != null)
                    return OpRel2Name;
                
                return Relationship.DesignerName;
            } }
    }
}
