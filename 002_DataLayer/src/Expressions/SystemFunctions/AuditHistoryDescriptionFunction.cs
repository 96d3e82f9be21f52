/*
 * Registers an expression function that takes one text argument naming an audit table and returns
 * text built for the record being evaluated. Eval resolves the argument through FetchIfDBValueImpl
 * and turns it into a string, or null if it resolved to null. It then hands that string, the
 * session and ec.ThisRecord to AuditHistory.CalcDescriptionField. Its visibility is None, so no
 * designer visibility flag is set, while it stays in the internal service and server scopes.
 */
using System.Collections.Generic;
using static MetaDataDefinition.Revisions.R1.ExpressionMetaData;

namespace DataLayer.Expressions.SystemFunctions
{
    /// <summary>The description of an audit history record (AuditHistoryDescription of Audit_&lt;Object&gt;#, AuditHistoryTableMetadata.AddDescriptionField): AuditHistory.CalcDescriptionField.</summary>
    internal class AuditHistoryDescriptionFunction : IExpressionFunction
    {
        public string Name => "AuditHistoryDescription";

        public bool IsEnabled => true;

        /// <summary>
        /// A new FunctionImpl is built on every read of this property. Eval reads args[0] without
        /// checking the array length, so it relies on the one-argument minimum and maximum having
        /// been applied first.
        /// </summary>
        public ExpressionFunctionImpl.FunctionImpl Implementation => new ExpressionFunctionImpl.FunctionImpl
        {
            MinimumArgumentCount = 1,
            MaximumArgumentCount = 1,
            Category = "System Functions",
            Visibility = ExpressionFunction.DesignerVisibility.None,
            Scope = ExpressionFunction.ImplementationScope.InternalService | ExpressionFunction.ImplementationScope.Server,
            ArgumentTypes = new List<ExpressionFunctionImpl.SignatureType> { new ExpressionFunctionImpl.SignatureType { Type = TypeDescriptor.Text, Name = "auditTableRef" } },
            ResultExpressionType = new ExpressionFunctionImpl.SignatureType { Type = TypeDescriptor.Text },
            ResultType = typeof(string),
            Eval = (object[] args, ExpressionEvalContext ec) => AuditHistory.CalcDescriptionField(ec.SessionContext, ec.ThisRecord, FunctionEvalImpl.FetchIfDBValueImpl(args[0])?.ToString())
        };
    }
}
