/*
 * IGlobalConstant exposes one named constant's value and audit fields through methods, and
 * IGlobalConstants looks one up by name, with throwOnError defaulting to true.
 */
using System;
using DataLayer;

namespace SaaS.WebUI.RestAPI.Interfaces
{
    public interface IGlobalConstant
    {
        string RecId();
        string Name();
        string Value();
        string Type();
        string Description();
        DateTime LastModDateTime();
        DateTime CreatedDateTime();
        string CreatedBy();
        string LastModifiedBy();
        bool IsSystem();
    }

    public interface IGlobalConstants
    {
        IGlobalConstant GetGlobalConstantByName(string name, ISessionContext context, bool throwOnError = true);
    }
}
