/*
 * Converts string values to and from base64 ciphertext. A symmetric key either uses AES with a
 * random IV stored ahead of the ciphertext, or another algorithm that uses the key object's own
 * settings. An RSA key instead encrypts the UTF-8 bytes in fixed-size OAEP blocks. The public
 * EncryptString and DecryptString overloads pick the path by key type and hand off to private
 * helpers, and the DataLength overloads size a text column for the result. ReEncrypt uses these on
 * a database column: it loads the old and new symmetric keys, decrypts every stored value with the
 * old key and writes it back encrypted with the new one.
 */
using System;
using System.Collections;
using System.IO;
using System.Security.Cryptography;
using ServiceManager.MetaDataDefinition.Revisions.R1.ReadOnly;
using System.Collections.Generic;
using static DataLayer.QuerySyntax;
using ServiceManager.MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using System.Text;

namespace DataLayer
{
    /// <summary>
    /// Field with encrypted value allows to operate with such fields.
    /// </summary>
    public sealed class SecuredField
    {
        /// <summary>
        /// Calculates the length of string in base64 column to store encrypted value.
        /// The encryption is done with the symmetric key.
        /// </summary>
        /// <returns>Length of the string containing the ecrypted value.</returns>
        public static int DataLength(int EffectiveLength)
        {
            // Worst-case UTF-8 byte count for the given number of characters; for example, 10
            // characters give 33 bytes.
            int maxByteCount = Encoding.UTF8.GetMaxByteCount(EffectiveLength);

            int modResult = maxByteCount % 3;

            // Base64 produces 4 characters for each started group of 3 bytes, and that figure is
            // then multiplied by four. Trace: 33 bytes, 33 % 3 = 0, 11 * 4 = 44 characters, times
            // 4 = 176.
            return (modResult != 0 ? maxByteCount / 3 * 4 + 4 : maxByteCount / 3 * 4) * 4;
        }

        /// <summary>
        /// Calculates the length of string in base64 column to store encrypted value.
        /// The encryption is done with the Asymmetric key.
        /// </summary>
        /// <returns>Length of the string containing encryption value.</returns>
        public static int DataLength(int EffectiveLength, AsymmetricKey key)
        {
            // Key size in bytes, rounded up. This is also the length of each RSA ciphertext block.
            int keyByteCount = Convert.ToInt32(Math.Ceiling((double)key.KeyStrength / (double)8));
            // OAEP with SHA-1 uses 2 * 20 + 2 = 42 bytes, so a 2048-bit key (256 bytes) carries
            // 214 plaintext bytes per block.
            int maxbytesToEncrypt = keyByteCount - 42; // for Optimal Asymmetric Encryption Padding = 42)
            // Example: EffectiveLength 100 gives 303 worst-case bytes, so Math.Ceiling(303 / 214)
            // = 2 blocks.
            int encryptedBlocksCount = Convert.ToInt32((Math.Ceiling((double)Encoding.UTF8.GetMaxByteCount(EffectiveLength) / (double)maxbytesToEncrypt)));
            int modResult = keyByteCount % 3;

            // Base64 length of one encrypted block, computed the same way DecryptString splits its
            // input. For 256 bytes, 256 % 3 = 1, so 85 * 4 + 4 = 344 characters, and the example
            // above needs 688.
            int perBlockLength = modResult != 0 ? keyByteCount / 3 * 4 + 4 : keyByteCount / 3 * 4;

            return encryptedBlocksCount * perBlockLength;
        }

        /// <summary>
        /// Encrypts a string by SymmetricAlgorithm
        /// </summary>
        public static string EncryptString(string plainText, SymmetricKey key)
        {
            using (SymmetricAlgorithm algo = key.GetSymmetricAlgorithm())
            {
                // Only AES keys get the IV-prefixed CBC format; every other key type takes the
                // legacy path. DecryptString branches the same way, so a value must be decrypted
                // with a key of the same type it was encrypted with.
                if (key.GetKeyType() == SymmetricKeyType.AES)
                {
                    return EncryptToAES(algo, plainText, key);
                }

                return EncryptToLegacy(algo, plainText);
            }
        }

        private static string EncryptToAES(SymmetricAlgorithm algo, string plainText, SymmetricKey key)
        {
            algo.Mode = CipherMode.CBC;
            algo.Padding = PaddingMode.PKCS7;

            // A new random IV on every call means the same plaintext encrypts to different text
            // each time.
            algo.GenerateIV();

            var iv = algo.IV;

            var plainBuffer = Encoding.UTF8.GetBytes(plainText);
            var encryptor = algo.CreateEncryptor(algo.Key, iv);

            using (MemoryStream ms = new MemoryStream())
            using (CryptoStream cryptoStream = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
            using (var binaryWriter = new BinaryWriter(cryptoStream))
            {

                // The IV is written straight to the memory stream rather than through the
                // CryptoStream, so it stays unencrypted as the leading bytes that DecryptToAES
                // reads back. It must be written before any ciphertext reaches the stream.
                ms.Write(iv, 0, iv.Length);

                // BinaryWriter.Write(byte[]) writes the raw bytes with no length prefix, so only
                // plaintext goes into the cipher.
                binaryWriter.Write(plainBuffer);

                // Adds the PKCS7 padding and pushes the last block into the memory stream; without
                // it ToArray would miss the final block.
                cryptoStream.FlushFinalBlock();

                return Convert.ToBase64String(ms.ToArray());
            }
        }

        private static string DecryptToAES(SymmetricAlgorithm algo, string EncryptedText, SymmetricKey key)
        {
            algo.Mode = CipherMode.CBC;
            algo.Padding = PaddingMode.PKCS7;
            using (MemoryStream ms = new MemoryStream(Convert.FromBase64String(EncryptedText)))
            {
                // IV is the first 16 bytes of the data that was written
                byte[] iv = new byte[16];
                // Reads the 16-byte AES block-size IV and leaves the stream positioned at the
                // first ciphertext byte for the CryptoStream.
                ms.Read(iv, 0, 16);
                algo.IV = iv;

                // Create a decrytor to perform the stream transform.  
                ICryptoTransform dec = algo.CreateDecryptor(algo.Key, iv);

                // Create the streams used for decryption.  
                using (CryptoStream cs = new CryptoStream(ms, dec, CryptoStreamMode.Read))
                using (StreamReader sr = new StreamReader(cs))
                {
                    return sr.ReadToEnd();
                }
            }
        }

        private static string EncryptToLegacy(SymmetricAlgorithm algo, string plainText)
        {
            // The parameterless CreateEncryptor uses the algorithm's current Key and IV. The
            // output carries no IV, so decryption needs the same key settings.
            ICryptoTransform encryptor = algo.CreateEncryptor();
            byte[] plainBuffer = Encoding.UTF8.GetBytes(plainText);
            using (MemoryStream ms = new MemoryStream())
            {
                using (CryptoStream cryptoStream = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
                {
                    cryptoStream.Write(plainBuffer, 0, plainBuffer.Length);
                    // Without this final flush the padded last block never reaches the memory
                    // stream.
                    cryptoStream.FlushFinalBlock();
                    cryptoStream.Close();
                }

                string cipherText = Convert.ToBase64String(ms.ToArray());
                return cipherText;
            }
        }

        private static string DecryptToLegacy(SymmetricAlgorithm algo, string encryptedText)
        {
            // Decrypts through a write-mode CryptoStream into a memory stream and decodes the
            // collected bytes as UTF-8.
            ICryptoTransform decryptor = algo.CreateDecryptor();
            byte[] cipherTextBuffer = Convert.FromBase64String(encryptedText);
            using (MemoryStream ms = new MemoryStream())
            {
                using (CryptoStream cryptoStream = new CryptoStream(ms, decryptor, CryptoStreamMode.Write))
                {
                    cryptoStream.Write(cipherTextBuffer, 0, cipherTextBuffer.Length);
                    cryptoStream.FlushFinalBlock();
                    cryptoStream.Close();
                }

                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        /// <summary>
        /// Encrypts a string by Asymmetric key
        /// </summary>
        public static string EncryptString(string plainText, AsymmetricKey key)
        {
            if (!key.IsReadyToEncrypt)
            {
                throw new Exception(S._S("Given key is invalid"));
            }

            using (RSA algo = key.GetRSAAlgorithm())
            {
                byte[] Rawtext = Encoding.UTF8.GetBytes(plainText);
                // Plaintext bytes per RSA block, using the same 42-byte OAEP allowance as
                // DataLength.
                int maxbytesToEncrypt = ((key.KeyStrength / 8) - 42); // for Optimal Asymmetric Encryption Padding = 42)
                int RawLength = Rawtext.Length;
                int stepCount = RawLength / maxbytesToEncrypt; // round down
                StringBuilder stringBuilder = new StringBuilder();

                // The loop runs stepCount + 1 times, and the last chunk holds the remainder.
                // Example: 300 bytes with a 214-byte limit gives stepCount 1 and chunks of 214 and
                // 86. When the length is an exact multiple, or the text is empty, the last chunk
                // is empty and still produces a full encrypted block.
                for (int i = 0; i <= stepCount; i++)
                {
                    // Chunk size is the limit, or whatever is left if that is smaller.
                    byte[] arrayToEncrypt = new byte[RawLength - maxbytesToEncrypt * i > maxbytesToEncrypt ? maxbytesToEncrypt : RawLength - maxbytesToEncrypt * i];
                    Buffer.BlockCopy(Rawtext, maxbytesToEncrypt * i, arrayToEncrypt, 0, arrayToEncrypt.Length);
                    byte[] encryptedData = algo.Encrypt(arrayToEncrypt, RSAEncryptionPadding.OaepSHA1);
                    // Each block's base64 is appended with no separator. Every block has the same
                    // length, which lets DecryptString split the string back apart.
                    stringBuilder.Append(Convert.ToBase64String(encryptedData));
                }

                return stringBuilder.ToString();
            }
        }

        /// <summary>
        /// Decrypts the encrypted stored in the field.
        /// </summary>
        /// <returns>Decrypted value of the field.</returns>
        public static string DecryptString(string encryptedText, SymmetricKey key)
        {
            using (SymmetricAlgorithm algo = key.GetSymmetricAlgorithm())
            {
                if (key.GetKeyType() == SymmetricKeyType.AES)
                {
                    return DecryptToAES(algo, encryptedText, key);
                }

                return DecryptToLegacy(algo, encryptedText);
            }
        }

        /// <summary>
        /// Decrypts the encrypted stored in the field with the asymmetric key.
        /// </summary>
        /// <returns>Decrypted value of the field.</returns>
        public static string DecryptString(string plainText, AsymmetricKey key)
        {
            if (!key.IsReadyToDecrypt)
            {
                throw new Exception(S._S("Given key is invalid or has not enough values to be used for decryption"));
            }

            using (RSA rsa = key.GetRSAAlgorithm())
            {
                int keyByteCount = (key.KeyStrength / 8);
                int perBlockLength = ((keyByteCount % 3) != 0) ? (keyByteCount / 3) * 4 + 4 : (keyByteCount / 3) * 4;
                // Integer division, so trailing characters that do not fill a whole block are
                // ignored.
                int blockCount = plainText.Length / perBlockLength;
                ArrayList encryptedBlocks = new ArrayList();
                for (int q = 0; q < blockCount; q++)
                {
                    byte[] arrayToDecrypt = Convert.FromBase64String(plainText.Substring(perBlockLength * q, perBlockLength));

                    // Decrypted bytes of each block are collected in order, as boxed values, and
                    // then turned back into a byte array for UTF-8 decoding.
                    encryptedBlocks.AddRange(rsa.Decrypt(arrayToDecrypt, RSAEncryptionPadding.OaepSHA1));
                }

                // Get the decrypted data back from the RSA algorithm.

                return Encoding.UTF8.GetString(encryptedBlocks.ToArray(Type.GetType("System.Byte")) as byte[]);
            }
        }

        public static void ReEncrypt(IConnection conn, string tableName, string fieldName, IFieldEncryptionMetaData oldEncMetaData, FieldEncryptionMetaData newEncMetaData)
        {
            SymmetricKey oldKey = null, newKey = null;

            using (var q = new Query())
            {
                // A single query over the key table fetches the rows for both key names.
                q.AddTable(new Table("Bradalin_data_encryption_keys", "t1", null, null, null));
                q.AddFields("t1.Name");
                q.AddFields("t1.KeyIV");
                q.AddFields("t1.KeyValue");
                q.AddWhere((r) => r.tf["t1.Name"] == oldEncMetaData.EncryptionKeyName || r.tf["t1.Name"] == newEncMetaData.EncryptionKeyName);

                q.Connection = conn;
                foreach (Record r in q)
                {
                    string iv = (string)r.tf["t1.KeyIV"];
                    string keyValue = (string)r.tf["t1.KeyValue"];
                    string keyName = (string)r.tf["t1.Name"];
                    // These two checks are separate ifs rather than if/else, so when the old and
                    // new names match, one row supplies both keys.
                    if (keyName == oldEncMetaData.EncryptionKeyName)
                    {
                        // The metadata's EncryptionType decides whether the key takes the AES or
                        // the legacy path.
                        oldKey = new SymmetricKey(keyValue, iv, (SymmetricKeyType)oldEncMetaData.EncryptionType);
                    }

                    if (keyName == newEncMetaData.EncryptionKeyName)
                    {
                        newKey = new SymmetricKey(keyValue, iv, (SymmetricKeyType)newEncMetaData.EncryptionType);
                    }
                }
                // Fails when either key name has no row, before any data is read or changed.
                if (oldKey == null || newKey == null)
                {
                    throw new ApplicationException(S._S("Symmetric key hasn't been found in database for field {0} and table {1}", fieldName, tableName));
                }
                // Maps each distinct stored ciphertext to its replacement. Rows holding identical
                // values share one entry.
                var keyValues = new Dictionary<string, string>();
                using (var q2 = new Query())
                {
                    q2.AddTable(new Table(tableName, null, null, null, null));
                    q2.AddFields(fieldName);
                    // Rows with a null field are skipped and are not decrypted.
                    q2.AddWhere((r) => r.tf[fieldName] != null);
                    q2.Connection = conn;
                    foreach (Record r in q2)
                    {
                        string plainText = (string)r.tf[fieldName];
                        // 1. decrypt
                        // 2. encrypt with new key
                        string encryptedWithNewKey = EncryptString(DecryptString(plainText, oldKey), newKey);
                        keyValues[plainText] = encryptedWithNewKey;
                    }

                    // Updates run only after the q2 enumeration has finished, so the table is not
                    // changed while it is being read.
                    foreach (string key in keyValues.Keys)
                    {
                        using (var ship = new Update(tableName))
                        {
                            ship.Connection = conn;
                            // Matching on the old ciphertext updates every row that holds that
                            // value in a single statement.
                            ship.AddWhere((r) => r.tf[fieldName] == (string)key);
                            ship.SetValue(fieldName, keyValues[key]);
                            ship.Execute();
                        }
                    }
                }
            }
        }
    }
}
