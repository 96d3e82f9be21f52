using System;
using System.Data.SqlClient;
using DataLayer;
using ReadOnly = MetaDataDefinition.Revisions.R1.ReadOnly;

namespace SaaS.WebUI.Services
{
    public partial class EventSubscriptionController
    {
        public static SubscriptionResponse Subscribe(ISessionContext context, string boType, short operationType, string filter, string fields,
            string subscriptionId, int escServiceId, string boRecId, string relationshipName)
        {
            SubscriptionResponse response = new SubscriptionResponse();

            try
            {
                using (var connection = new Connection(context))
                {
                    var tableMeta = Meta.Readonly.Get<ReadOnly.ITableMetaData>(boType, context, connection);
                    if (tableMeta == null)
                    {
                        response.ResultCode = SubscriptionResponseCodes.InternalServerError;
                        response.ExtraInfo = string.Format("Business object '{0}' was not found in database {1}", boType, context.ApplicationID());
                        response.ResultMsg = response.ExtraInfo;
                        return response;
                    }

                    ValidateSubscribeParamsForTenant(context, tableMeta, filter, fields, ref response, relationshipName, connection);
                    if (response.ResultCode != SubscriptionResponseCodes.Success)
                    {
                        response.ResultMsg = response.ExtraInfo;
                        return response;
                    }

                    string relationshipTag = null;
                    string otherTableRef = null;
                    if (!string.IsNullOrEmpty(relationshipName))
                    {
                        GetRelationshipInformation(context, tableMeta, relationshipName, out relationshipTag, out otherTableRef, connection);
                    }

                    CreateAndInsertBusinessRule(context, boType, operationType, filter, fields, subscriptionId, escServiceId, boRecId, otherTableRef, relationshipTag, connection);
                    response.Expires = SubscriptionExpirationPeriod;
                }
            }
            catch (SqlException ex)
            {
                response.ExtraInfo = ex.Message;
                if (ex.Message.IndexOf(@"Timeout", StringComparison.InvariantCultureIgnoreCase) != -1)
                {
                    response.ResultMsg = "Database is unavailable for now. Please try later.";
                    response.ResultCode = SubscriptionResponseCodes.OperationTimeout;
                    return response;
                }
                response.ResultCode = SubscriptionResponseCodes.InternalServerError;
                return response;
            }
            catch (Exception ex)
            {
                response.ExtraInfo = ex.Message;
                response.ResultCode = SubscriptionResponseCodes.InternalServerError;
                return response;
            }

            return response;
        }

        public static SubscriptionNotificationsResponse GetNotifications(ISessionContext context, int escServiceId, string subscriptionId, int maxRecords)
        {
            throw new NotImplementedException();
        }

        public static SubscriptionResponse ConfirmNotifications(ISessionContext context, int escServiceId, decimal[] eventIds)
        {
            throw new NotImplementedException();
        }
    }
}
