/*
 * Operations a field dependency runs on a form: read current or initial values, evaluate
 * expressions, set values, add validation lists, and toggle visibility, read-only and required
 * state.
 */
namespace SaaS.Mobile.Model.Metadata
{
    public interface IDependencyExecutionContext
    {
        void AddValidationList(string fieldName);

        void SetFieldValue(string fieldName, object value);

        object GetFieldValue(string fieldName, bool isInitial);

        object CalculateExpression(string expression, string targetFieldName);

        void SetControlVisible(string controlName, bool visible);

        void SetFieldReadOnly(string fieldName, bool readOnly);

        void SetFieldRequired(string fieldName, bool required);
    }
}
