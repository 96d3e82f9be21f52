/*
 * Nested static classes hold string constants by path: one table id and one field name for a
 * license bundle model.
 */
namespace DataLayer
{
    public partial class S
    {
        public static class _RP
        {
            public static class Standard
            {
                public static class Model
                {
                    public static class NamedLicenseBundle
                    {
                        public const string ConstTableId = "NamedLicenseBundle#";
                        public const string LicenseCount_FieldName = "LicenseCount";
                    }
                }
            }
        }
    }
}
