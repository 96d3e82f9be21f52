/*
 * Receives validation findings about an object, given its type, an optional subtype, a name and a
 * message.
 */
namespace SaaS.WebUI.AdminUI.Controllers
{
    public interface IValidationHandler
    {
        void Handle(object o, ValidationResultObjectType type, ValidationResultObjectType subType, string name, string message);

        void Handle(object o, ValidationResultObjectType type, string name, string message);
    }
}
