/*
 * Collects validation failures as ValidationResult entries in the public Errors list instead of
 * throwing. A caller runs validation with this handler and then reads Errors. The object argument
 * is ignored.
 */
using System.Collections.Generic;

namespace SaaS.WebUI.AdminUI.Controllers.TableMetaDataValidation
{
    public class ReportBackValidationHandler : IValidationHandler
    {
        public List<ValidationResult> Errors = new List<ValidationResult>();

        public void Handle(object o, ValidationResultObjectType type, ValidationResultObjectType subType, string name, string message)
        {
            var err = new ValidationResult();
            err.ErrorMessage = message;
            err.ObjectName = name;
            err.ObjectType = type;
            err.ObjectSubType = subType;
            Errors.Add(err);
        }

        /// <summary>
        /// Same as the overload above, except that ObjectSubType is left at its default value.
        /// </summary>
        public void Handle(object o, ValidationResultObjectType type, string name, string message)
        {
            var err = new ValidationResult();
            err.ErrorMessage = message;
            err.ObjectName = name;
            err.ObjectType = type;

            Errors.Add(err);
        }
    }
}
