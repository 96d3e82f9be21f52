/*
 * Creates one business object record inside a transaction and returns a response with the new
 * record id and, when a follow-up lookup succeeds, the stored object. Both public create methods
 * call one private routine and differ only in whether prompt data is attached to the transaction.
 * Exceptions are caught, logged and reported through the response's status and reason instead of
 * being thrown.
 */
namespace SaaS.WebUI.RestAPI.Helpers
{
    using System;
    using System.Collections.Generic;
    using Autofac;
    using Container;
    using DataLayer;
    using Interfaces;
    using Services;
    using ServiceManager.Logging;
    using SaaS.WebUI.RestAPI.Controllers.BusinessObject;

    /// <summary>
    /// Helper class for SaveBusinessObject
    /// </summary>
    public class SaveBusinessObjectHelper : ISaveBusinessObjectInstance
    {
        /// <summary>
        /// Data-access service that does the insert and the later lookup; it comes from the IoC
        /// container or from the caller.
        /// </summary>
        private IODataTransaction dataTransaction;
        /// <summary>
        /// Built when each instance is created, even when the constructor that takes an injected
        /// transaction is used.
        /// </summary>
        private IContainer container = IoCBuilder.GetContainer();
        public SaveBusinessObjectHelper()
        {
            this.dataTransaction = container.Resolve<IODataTransaction>();
        }
        /// <summary>
        /// Takes the data-access service directly instead of resolving it from the container.
        /// </summary>
        public SaveBusinessObjectHelper(IODataTransaction oDataTransaction)
        {
            this.dataTransaction = oDataTransaction;
        }
        /// <summary>
        /// Returns an empty response when the context or command data is null or the object type is
        /// blank; no transaction is opened and no status or recId is set.
        /// </summary>
        private  OBTATECIntegrationCreateBOResponse CreateObjectInternal(ISessionContext context, ObjectCommandData commandData, List<PromptData> promptData = null)
        {
            var createResult = new SaveAndActionResponse();
            var createResponse = new OBTATECIntegrationCreateBOResponse();
            var findResponse = new OBTATECIntegrationFindBOResponse();
            if (context != null && commandData != null && !string.IsNullOrWhiteSpace(commandData.ObjectType))
                using (var transaction = new ObjectTransaction(context))
                {
                    try
                    {
                        //Generate new recordID here
                        commandData.ObjectId = DataModel.GetNewRecordId();
                        transaction.AddInsert(true, commandData.ObjectType, commandData.ObjectId);
                        if (promptData != null)
                        {
                            transaction.PromptParams = promptData;
                        }
                        // Runs the create inside the open transaction and fills createResult with
                        // the ids that were assigned.
                        dataTransaction.ProcessData(context, transaction, commandData, createResult, CommandType.Create.ToString());
                        // Replaces the pre-generated id with the id that ProcessData recorded
                        // under it in newObjectIds.
                        commandData.ObjectId = createResult.newObjectIds[commandData.ObjectId];
                        createResponse.status = ResponseStatus.Success.ToString();
                        createResponse.recId = commandData.ObjectId;
                        // Reads the saved record back by type and final id.
                        findResponse = dataTransaction.FindBusinessObject(context, context.SessionKey(),
                           context.ApplicationID(), commandData.ObjectType, commandData.ObjectId);
                        // A failed lookup does not change the Success status; the response is
                        // returned without obj.
                        if (findResponse.status == ResponseStatus.Success.ToString())
                        {
                            createResponse.obj = findResponse.obj;
                        }
                    }
                    catch (Exception ex)
                    {
                        createResponse.status = ResponseStatus.Error.ToString();
                        createResponse.exceptionReason = ex.Message;
                        // The context is known to be non-null here because of the earlier guard.
                        new LogAccess().LogError("APP-ODA-04800", SubSystemID.ODATA, new LoggingContext(context.ApplicationID()),
                                    ex, "SaveBusinessObjectHelper- Exception found at CreateObject");
                    }
                }
    
            return createResponse;
        }
        /// <summary>
        /// CreateObject
        /// </summary>
        /// <param name="context"></param>
        /// <param name="commandData"></param>
        public OBTATECIntegrationCreateBOResponse CreateObject(ISessionContext context, ObjectCommandData commandData)
        {
            return CreateObjectInternal(context, commandData);
        }

        public OBTATECIntegrationCreateBOResponse CreateObjectWithPromptData(ISessionContext context, ObjectCommandData commandData, List<PromptData> promptData)
        {
            return CreateObjectInternal(context, commandData, promptData);
        }
    }
}
