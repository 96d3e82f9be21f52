/*
 * Extends expression metadata for use in designers. The copy constructor takes over the source
 * expression's fields, calls Clone on its field references and tree, and fills
 * ExpressionPrettyText by printing the source expression with the session context.
 */
using DataLayer.Expressions;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace DataLayer.Designers
{
    public class DesignerExpressionMetaData : ExpressionMetaData
    {
        public DesignerExpressionMetaData() { }

        public DesignerExpressionMetaData(ExpressionMetaData expression, ISessionContext sessionContext)
        {
            Description = expression.Description;
            FieldRefs = expression.FieldRefs.Clone();
            IsFullExpression = expression.IsFullExpression;
            Name = expression.Name;
            Tree = expression.Tree.Clone();
            ValidationStatus = expression.ValidationStatus;
            Source = expression.Source;
            // The text is printed once, from the source expression; later edits to Tree or
            // FieldRefs here do not refresh it.
            ExpressionPrettyText = ExpressionPrinter.ExpressionToString(expression, sessionContext);
        }

        public string ExpressionPrettyText { get; set; }
    }
}
