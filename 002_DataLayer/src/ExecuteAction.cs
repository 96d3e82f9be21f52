/*
 * A concrete action type that adds nothing to its base except a public parameterless constructor.
 */
namespace DataLayer
{
    public class ExecuteAction : ExecuteActionBase
    {
         #region Constructor
        public ExecuteAction()
        {
        }
        #endregion
    }
}
