/*
 * Looks up one configuration value by name and returns it as a string.
 */
namespace SaaS.Shared.Configuration
{
    public interface IConfigurationProvider
    {
        string GetValue(string name);
    }
}
