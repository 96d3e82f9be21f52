/*
 * Names the employee profile table and its internal password field, both as constants and through
 * instance methods.
 */
namespace ServiceManager.DataLayer.Contract.Entities
{
    public class EmployeeRecord
    {
        public const string TableName = "Profile#Employee";
        public const string InternalAuthPasswdField = "InternalAuthPasswd";

        public string EntityName()
        {
            return TableName;
        }

        public string InternalAuthPasswdFieldName()
        {
            return InternalAuthPasswdField;
        }
    }
}
