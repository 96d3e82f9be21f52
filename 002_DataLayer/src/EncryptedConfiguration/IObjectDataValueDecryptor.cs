/*
 * Contract that attaches a decryptor to a data value for a given query field.
 */
namespace DataLayer.EncryptedConfiguration
{
    public interface IObjectDataValueDecryptor
    {
        void AttachDecryptor(QuerySyntax.Field field, ObjectDataValue dataValue);
    }
}
