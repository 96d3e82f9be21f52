/*
 * Extension form of the QuickActionsController id normalization, returning its result.
 */
namespace DataLayer
{
    public static class QuickActionIdExtensions
    {
        public static string NormalizeId(this string id)
        {
            return QuickAction.QuickActionsController.NormalizeId(id);
        }
    }
}
