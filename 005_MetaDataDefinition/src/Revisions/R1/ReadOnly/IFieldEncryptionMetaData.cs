/*
 * Names an encryption key and gives the encryption type as an int.
 */
namespace MetaDataDefinition.Revisions.R1.ReadOnly
{
	public interface IFieldEncryptionMetaData
	{
		string EncryptionKeyName { get; }
		int EncryptionType { get; }
	}
}
