/*
 * Result codes of subscription requests: Success is 0 and the rest count up from 1.
 */
namespace SaaS.WebUI.Services
{
	public enum SubscriptionResponseCodes
	{
		Success = 0,
		SubscriptionNotFound,
		FieldNotExists,
		RequestedFieldNotExists,
		RelationshipNotFound,
		OperationTimeout,
		InternalServerError
	}
}
