/*
 * Joins with Environment.NewLine the texts of every statement whose type matches textType,
 * ignoring case. A null sequence counts as empty, and when nothing matches the result is null, not
 * an empty string.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SaaS.SAPShared
{
    public static class IctIncidentStatementExtensions
    {
        public static string GetStatementText(this IEnumerable<IctIncidentStatement> statements, string textType)
        {
            var texts = (statements ?? Enumerable.Empty<IctIncidentStatement>())
                .Where(s => string.Equals(s.TextType, textType, StringComparison.OrdinalIgnoreCase))
                .Select(s => s.GetText())
                .ToList();
            return texts.Count == 0 ? null : string.Join(Environment.NewLine, texts);
        }
    }
}
