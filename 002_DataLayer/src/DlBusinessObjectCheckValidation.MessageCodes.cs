/*
 * Gives two existing MessageEnum values, the related-field type and length mismatches, extra
 * constant names.
 */
namespace DataLayer
{
    public partial class DlBusinessObjectCheckValidation
    {
        public const MessageEnum DL_BO_INVALID_LOGINID_FIELD_TYPE = MessageEnum.RelatedFieldTypeMismatch;

        public const MessageEnum DL_BO_INVALID_VALIDATEDFIELD_LENGTH = MessageEnum.RelatedFieldLengthMismatch;
    }
}
