/*
 * Extends ASP.NET Core's ISession without adding any members.
 */
using Microsoft.AspNetCore.Http;

namespace ServiceManager.HttpContextCore
{
    public interface IHttpSessionCore : ISession
    {
    }
}
