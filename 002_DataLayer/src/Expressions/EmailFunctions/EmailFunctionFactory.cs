/*
 * Builds a new list of email expression functions, one for each supported email field property.
 * Properties whose name contains RecId or GetType anywhere are skipped, so a name ending in RecId
 * is excluded too.
 */
using DataLayer.Email;
using System.Collections.Generic;
using System.Reflection;

namespace DataLayer.Expressions.EmailFunctions
{
    public class EmailFunctionFactory
    {
        public static IEnumerable<IExpressionFunction> CreateExpressionFunctions()
        {
            List<IExpressionFunction> emailExpressionFunctions = new List<IExpressionFunction>();
            EmailExpressionFunction emailExpressionFunction;

            foreach (PropertyInfo fieldProperty in EmailFieldResolver.SupportedEmailFieldPropertyInfos)
            {
                if (fieldProperty.Name.Contains("RecId") || fieldProperty.Name.Contains("GetType"))
                {
                    continue;
                }
                emailExpressionFunction = new EmailExpressionFunction(fieldProperty.Name);
                emailExpressionFunctions.Add(emailExpressionFunction);
            }

            // Each call creates new function instances in a new list.
            return emailExpressionFunctions;
        }
    }
}
