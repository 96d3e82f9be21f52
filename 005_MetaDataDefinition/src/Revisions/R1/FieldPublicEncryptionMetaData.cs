/*
 * Holds a single string, EncryptionPublicKeyRule, for a field's public-key encryption.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public class FieldPublicEncryptionMetaData
	{
		public string EncryptionPublicKeyRule { get; set; }
	}
}
