/*
 * Lookups of user data through a session context: business object ID and type, email,
 * organizational unit, location, additional field values and the table metadata of the user
 * record. Each applies to the current user or to one given by user ID, login ID or record ID.
 */
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace DataLayer.Security
{
	public interface IUserInfo
	{
		string GetCurrentUserBusinessObjectId(ISessionContext context);
		string GetCurrentUserBusinessObjectType(ISessionContext context);
		string GetCurrentUserEmailAddress(ISessionContext context);
		string GetCurrentUserOrganizationalUnitId(ISessionContext context);
		string GetCurrentUserLocation(ISessionContext context);
		string GetCurrentUserLocationId(ISessionContext context);
		string GetCurrentUserAdditionalValue(ISessionContext context, string fieldName);
		string GetUserAdditionalValue(ISessionContext context, string userId, string fieldName);
		string GetUserBusinessObjectId(string loginId, ISessionContext context);
		string GetUserBusinessObjectType(string loginId, ISessionContext context);
		ITableMetaData GetCurrentUserTable(ISessionContext context);
		ITableMetaData GetUserTable(string loginId, ISessionContext context);
		ITableMetaData GetUserTableByRecId(string userRecId, ISessionContext sessionContext);
	}
}
