/*
 * Argument holder with default argument strings and a table list that starts empty rather than
 * null.
 */
using System;
using System.Collections.Generic;
using static DataLayer.Expressions.ExpressionFunctionImpl;

namespace DataLayer.Expressions.Constants
{
    public class TestExtensionArguments
    {
        public string[] DefaultArguments { get; set; }
        public List<string> Tables { get; set; } = new List<string>();

        /// <summary>
        /// Returns a callback that appends the given tables, treating null as none, and then runs
        /// configure if one was given. Each invocation appends again, so repeated calls add
        /// duplicate tables.
        /// </summary>
        public static Action<TestExtensionArguments, FunctionImpl> FilterColumn(List<string> tables, Action<TestExtensionArguments> configure)
        {
            return (arguments, function) =>
            {
                arguments.Tables.AddRange(tables ?? new List<string>());
                configure?.Invoke(arguments);
            };
        }
    }
}
