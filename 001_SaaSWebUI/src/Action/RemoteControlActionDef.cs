using System.Collections.Generic;
using DataLayer;
using SaaS.ComponentConfigDefinition;
using SaaS.WebUI.RemoteControl.models;
using SaaS.WebUI.RemoteControl.services;

namespace SaaS.WebUI.Action
{
    public class RemoteControlActionDef : SystemActionDef
    {
        // Starts an unattended remote-control session from the record: the gateway opens it and its journal record
        // (Journal#RemoteControlSession) is linked to the record, whose RecId the response carries as insertedId; the
        // session itself goes to the client as a "RemoteControl" post action (RemoteControlClient/Default.aspx?sessionId=).
        protected override void Execute(ObjectTransaction transaction, bool gridCtx, string recId, SaveAndActionResponse response, List<object[]> postActions, RelatedObjectContext relatedObject, string compositeActionRecId = null)
        {
            RemoteControlSessionResult session = RemoteControlController.CreateNewUnattendedSession(transaction.SessionContext, transaction.Ops[recId].Table.TableName, recId, response, false, false);
            if (!session.SessionCreated)
            {
                response.errors.AddError(S._S("The remote control session could not be started: {0}", session.ErrorMessage));
                return;
            }
            postActions.Add(new object[] { "RemoteControl", session });
        }
    }
}
