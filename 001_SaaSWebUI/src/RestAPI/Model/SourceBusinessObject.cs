/*
 * Single-member enum; ChatConfig is zero, so it is also the default.
 */
namespace SaaS.WebUI.RestAPI.Model
{
    public enum SourceBusinessObject
    {
        ChatConfig
    }
}
