/*
 * Contract that takes a per-tenant landscape lookup function and returns a tenant's landscape
 * configuration.
 */
using System;

namespace ServiceManager.DataLayer.Contract
{
    public interface IUnoConfigProvider
    {
        void Initialize(Func<string, IUnoLandscape> func);

        IUnoLandscape GetUnoLandScapeConfigration(string tenantId);
    }
}
