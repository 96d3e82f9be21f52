/*
 * Script service for stored expressions. It can list all expressions, those for one object or the
 * unassociated ones, find one by table reference and name, and add, delete or update one. Each
 * method asserts only the session and then goes through InvokeController. InvokeController opens a
 * connection, builds a validator and a controller on it, runs the given call and disposes the
 * connection when the call returns. The write methods return an UpdateExpressionDefResponse.
 */
namespace SaaS.WebUI.Services
{
    using DataLayer;
    using MetaDataDefinition.Revisions.R1;
    using MetaDataDefinition.Revisions.R1.ReadOnly;
    using SaaS.WebUI.AdminUI;
    using SaaS.WebUI.AdminUI.Controllers;
    using SaaS.WebUI.AdminUI.StoredExpressions;
    using SaaS.WebUI.ChangeLoggerHelper;
    using System;
    using System.Collections.Generic;
    using System.Web.Services;

    /// <summary>
    /// Result returned to the client by add, delete and update. The members are public fields,
    /// which the script serializer writes out directly.
    /// </summary>
    public class UpdateExpressionDefResponse
    {
        public bool ok;
        public string message;
        public string errors;
        public List<string[]> data;
        public string recId;

        public DateTime tableLastModified;
    }

    [WebService(Namespace = "SaaS.WebUI.Services")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    [System.Web.Script.Services.ScriptService]
    public class StoredExpressionsService : AdminUiWebService
    {
        [WebMethod(Description = "Return all stored expressions", EnableSession = false)]
        public List<IStoredExpressionMetaData> GetAllStoredExpressions()
        {
            SessionAssert();

            return InvokeController(c => c.GetAllStoredExpressions());
        }

        [WebMethod(Description = "Return stored expressions for object", EnableSession = false)]
        public List<IStoredExpressionMetaData> GetAllExpressionsForObject(string tableRef)
        {
            SessionAssert();

            return InvokeController(c => c.GetAllExpressionsForObject(tableRef));
        }

        [WebMethod(Description = "Return all unassociated stored expressions", EnableSession = false)]
        public List<IStoredExpressionMetaData> GetUnassociatedStoredExpressions()
        {
            SessionAssert();

            return InvokeController(c => c.GetUnassociatedStoredExpressions());
        }

        [WebMethod(Description = "Return all unassociated stored expressions", EnableSession = false)]
        public IStoredExpressionMetaData GetStoredExpressionByTableRefAndName(string tableRef, string expressionName)
        {
            SessionAssert();

            return InvokeController(c => c.GetStoredExpressionByTableRefAndName(tableRef, expressionName));
        }

        [WebMethod(Description = "Add stored expression", EnableSession = false)]
        public UpdateExpressionDefResponse AddExpression(StoredExpressionMetaData storedExpression)
        {
            SessionAssert();

            return InvokeController(c => c.AddExpression(storedExpression));
        }

        [WebMethod(Description = "Delete stored expression", EnableSession = false)]
        public UpdateExpressionDefResponse DeleteExpression(string recId)
        {
            SessionAssert();

            return InvokeController(c => c.DeleteExpression(recId));
        }

        [WebMethod(Description = "Update stored expression", EnableSession = false)]
        public UpdateExpressionDefResponse UpdateExpression(StoredExpressionMetaData storedExpression)
        {
            SessionAssert();

            return InvokeController(c => c.UpdateExpression(storedExpression));
        }

        /// <summary>
        /// A new connection, validator and controller are created for every call. Whatever the
        /// lambda returns must not depend on the connection staying open, because the connection is
        /// disposed as soon as the lambda finishes.
        /// </summary>
        private T InvokeController<T>(Func<StoredExpressionsController, T> controllerAction)
        {
            using (Connection conn = new Connection(SessionContext))
            {
                // The validator and its ValidateOnSave2 share this connection with the controller,
                // so validation and writes go over the same connection.
                var validator = new StoredExpressionsValidator(Meta.Readonly, new ValidateOnSave2(SessionContext, conn), SessionContext, conn);
                // The controller gets both the read-only and the writable metadata, plus a
                // ChangeLoggerWrapper for recording changes.
                var controller = new StoredExpressionsController(SessionContext, Meta.Readonly, Meta.Writable, validator, conn, new ChangeLoggerWrapper());
                return controllerAction(controller);
            }
        }
    }
}
