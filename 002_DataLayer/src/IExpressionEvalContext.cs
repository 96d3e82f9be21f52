using System.Collections.Generic;

namespace DataLayer
{
    /// <summary>
    /// Helps in expression evaluation.
    /// </summary>
    public interface IExpressionEvalContext
    {
        /// <summary>
        /// These are the real runtime params of the functions within the expression.
        /// For BR context it will always be null
        /// </summary>
        List<string> FieldRefs { get; set; }

        /// <summary>
        /// The single object to evaluate expressions against.
        /// </summary>
        IFieldResolver ThisRecord { get; set; }

        /// <summary>
        /// The second object to evaluate expressions against. Useful in comparisons.
        /// </summary>
        IFieldResolver OtherRecord { get; set; }

        /// <summary>
        /// Evaluates built-in and user-defined functions.
        /// </summary>
        IFunctionEval FunctionEval { get; set; }

        /// <summary>
        /// Evaluates prompts. Includes functions where OnCall load balancing applies.
        /// </summary>
        IPromptResolver PromptEval { get; set; }

        /// <summary>
        /// Evaluates current and predefined selections.
        /// </summary>
        ISelectionResolver SelectionEval { get; set; }

        /// <summary>
        /// Provides records read from SQLite by Id.
        /// </summary>
        ICachedRecordResolver RecordResolver { get; set; }

        /// <summary>
        /// Session context.
        /// </summary>
        ISessionContext SessionContext { get; set; }

        /// <summary>
        /// Indicates whether null values are considered equal when comparing.
        /// It's true for sorting, but false in queries.
        /// </summary>
        bool NullsAreEquals { get; set; }

        /// <summary>
        /// The name of the currently evaluated Business Rule.
        /// </summary>
        string RuleName { get; set; }
        string CompositeActionRecId { get; set; }
        string CurrentCollectionItem { get; set; }

    }
}
