namespace DataLayer.Models
{
    /// <summary>
    /// Model class for record content selector used in saveGoToFilterProperties method.
    /// </summary>
    public class GoToRecordContextModel
    {  
        /// <summary>
        /// Session Context of the user.
        /// </summary>
        public ISessionContext SessionContext { get;  }
        /// <summary>
        /// Table Reference for getting current object instance
        /// </summary>
        public string OriginalContextBusObId { get;  }
        /// <summary>
        /// Composite Action Id for the current running action
        /// </summary>
        public string CompositeActionId { get;  }
        /// <summary>
        /// Collection Variable Name i.e Name of the collection variable @Module_Promo_Name
        /// </summary>
        public string CollectionVariableName { get; }
        /// <summary>
        /// Instance Id of the ActionExecutionInstance
        /// </summary>
        public string ActionExecutionInstanceId { get; }

        /// <summary>
        ///  c'tor of GoToRecordContextModel. Initializes an instance of the property model class.
        /// </summary>        
        public GoToRecordContextModel(ISessionContext sessionContext, string originalContextBusObId, string compositeActionId, string collectionVariableName, string actionExecutionInstanceId)
        {
            SessionContext = sessionContext;
            OriginalContextBusObId = originalContextBusObId;
            CompositeActionId = compositeActionId;
            CollectionVariableName = collectionVariableName;
            ActionExecutionInstanceId = actionExecutionInstanceId;
        }
    }
}
