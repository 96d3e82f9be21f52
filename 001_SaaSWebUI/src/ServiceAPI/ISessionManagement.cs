/*
 * Declares the WCF service contract for session handling. It covers user authentication, role
 * lookup and selection, issuing session keys, and logging in with credentials, a mobile client
 * request, an API key or a session key. Several login and role operations come in pairs: a
 * parameterless Get form and an Invoke form that takes a request object.
 */
using System.ServiceModel;
using SaaS.WebUI.Extensions;

namespace SaaS.WebUI.ServiceAPI
{
    [ServiceContract]
    public interface ISessionManagement
    {
        [OperationContract]
        string TestSessionManagementService(string username);

        [OperationContract]
        string AuthenticateUser(UserLoginInfo userLoginInfo);

        [OperationContract]
        string GetRolesForUser(string username);

        [OperationContract]
        string SetRoleForUserSession(UserRoleInfo rolenames);

        /// <summary>
        /// Takes the user name, password, tenant id and role as separate plain strings and returns
        /// the key as a string.
        /// </summary>
        [OperationContract]
        string GetSessionKey(string username, string password, string tenantID, string role);

        [OperationContract]
        string GetSessionKeyForRole(string sessionKey, string role);

        [OperationContract]
        Roles GetRoles(string sessionKey);

        /// <summary>
        /// The WithGet variants take no parameters, while each matching WithInvoke variant receives
        /// its input as a typed request data contract.
        /// </summary>
        [OperationContract]
        LoginResponse LoginWithGet();

        [OperationContract]
        LoginResponse LoginWithInvoke(LoginRequest loginRequest);

        [OperationContract]
        LoginResponse LoginToMobile(ClientLoginRequest loginRequest);

        [OperationContract]
        LoginResponse APIKeyLoginWithGet();

        [OperationContract]
        LoginResponse APIKeyLoginWithInvoke(APIKeyLoginRequest loginRequest);

        [OperationContract]
        LoginResponse SessionKeyLoginWithGet();

        [OperationContract]
        LoginResponse SessionKeyLoginWithInvoke(SessionKeyLoginRequest loginRequest);

        [OperationContract]
        RolesResponse GetRolesWithGet();

        [OperationContract]
        RolesResponse GetRolesWithInvoke(RolesRequest rolesRequest);

        [OperationContract]
        RoleResponse SetRoleWithGet();

        [OperationContract]
        RoleResponse SetRoleWithInvoke(RoleRequest roleRequest);
    }
}
