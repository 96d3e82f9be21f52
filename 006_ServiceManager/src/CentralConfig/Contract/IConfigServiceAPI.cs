/*
 * Re-declares the central config service contract under this namespace, with no added members.
 */
namespace ServiceManager.CentralConfig.Contract
{
    public interface IConfigServiceAPI : global::CentralConfig.Contract.IConfigServiceAPI
    {
    }
}
