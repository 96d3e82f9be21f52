/*
 * Contract for looking up one configuration value by key, as text.
 */
namespace ServiceManager.Service.Common.Configuration
{
    public interface IConfiguration
    {
        string GetValue(string key);
    }
}
