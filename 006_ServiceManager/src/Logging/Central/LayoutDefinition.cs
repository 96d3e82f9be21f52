/*
 * Holds a layout configuration as one public string field.
 */
namespace ServiceManager.Logging.Central
{
    public class LayoutDefinition
    {
        public string config;
    }
}
