/*
 * Classifies a form control as HTML when its Category is HtmlControl or Html; a null control
 * throws when Category is read.
 */
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace DataLayer.MetaData.Extensions
{
    public static class FormExtension
    {
        public static bool IsHtmlControl(this IFormControlMetaData formControlMeta)
        {
            return formControlMeta.Category == FormControlCategory.HtmlControl || formControlMeta.Category == FormControlCategory.Html;
        }
    }
}
