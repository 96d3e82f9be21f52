/*
 * Delegate type that maps a key string to a string result.
 */
namespace SaaS.WebUI.RelationDesigner.src
{
    public delegate string KeyWordOpDelegate(string key);
}
