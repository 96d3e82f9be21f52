/*
 * Checks a stored expression before insert or delete, and before update, where the previous
 * version is passed alongside the new one.
 */
using MetaDataDefinition.Revisions.R1;

namespace SaaS.WebUI.AdminUI.StoredExpressions
{
   public interface IStoredExpressionsValidator
   {
      void ValidateForInsert(StoredExpressionMetaData storedExpression);

      void ValidateForUpdate(StoredExpressionMetaData storedExpression, StoredExpressionMetaData oldStoredExpression);

      void ValidateForDelete(StoredExpressionMetaData storedExpression);
   }
}
