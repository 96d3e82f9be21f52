/*
 * A null ConnectionRegistry makes the store use a new default registry.
 */
namespace Uno.Authentication.CentralConfigSession
{
    public class CentralConfigSessionStoreOptions
    {
        public OdbConnectionRegistry ConnectionRegistry { get; set; }
    }
}
