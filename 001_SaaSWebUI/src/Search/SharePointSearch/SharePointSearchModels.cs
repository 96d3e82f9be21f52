/*
 * Enums for the search integration: request query types, authentication types marked Serializable,
 * and response statuses; the response status enum has no modifier, so it is internal.
 */
using System;
using System.Xml.Serialization;

namespace SaaS.WebUI.Search.SharePointSearch
{
    /// <summary>
    /// Search service request types
    /// </summary>
    public enum SearchServiceRequestType
    {
        STRING,
        MSSQLFT,
        FQL
    }

    /// <summary>
    /// Authentictaion types
    /// </summary>
    [Serializable]
    public enum AuthentificationType
    {
        Forms,
        DefaultCredentials,
        UserCredentials
    }

    enum SearchServiceResponseStatus
    {
        Success,
        NotFound,
        ErrorServer
    }

}
