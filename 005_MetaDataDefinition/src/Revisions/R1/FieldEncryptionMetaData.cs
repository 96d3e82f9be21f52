/*
 * Names the encryption key for a field and holds the encryption type as a plain integer.
 */
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public class FieldEncryptionMetaData : IFieldEncryptionMetaData
	{
		public string EncryptionKeyName { get; set; }
		public int EncryptionType { get; set; }
	}
}
