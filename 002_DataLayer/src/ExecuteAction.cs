namespace DataLayer
{
    internal class ExecuteAction : ExecuteActionBase
    {
         #region Constructor
        public ExecuteAction()
        {
        }
        #endregion
    }
}
