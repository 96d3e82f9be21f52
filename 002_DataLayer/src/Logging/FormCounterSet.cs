/*
 * Named counter categories for forms; all four properties return TenantCounterObject.Forms, so
 * every category counts into the same object.
 */
using ServiceManager.Logging;

namespace DataLayer.Logging
{
    public sealed class FormCounterSet
    {
        public TenantCounterObject Form => TenantCounterObject.Forms;

        public TenantCounterObject FormSession => TenantCounterObject.Forms;

        public TenantCounterObject FormDependent => TenantCounterObject.Forms;

        public TenantCounterObject FormValidationList => TenantCounterObject.Forms;
    }
}
