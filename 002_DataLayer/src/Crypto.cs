/*
 * Stores and checks salted password hashes in a versioned binary format, and builds symmetric and
 * RSA algorithm objects from key material held as strings or read from key tables through
 * ObjectQuery. For passwords, Create(algorithm, cost, password) draws a random salt and hashes
 * with it. ToBytes serializes the result, TryCreate and Create parse bytes or Base64 back, and
 * AuthenticatePassword recomputes the hash with the stored salt and parameters and compares.
 * SymmetricKey keeps key and IV text until GetSymmetricAlgorithm picks an algorithm by key type
 * and fits the ASCII bytes to its legal sizes. AsymmetricKey keeps RSA parameters as strings,
 * round-trips them through RSAKeyValue XML, and GetRSAAlgorithm loads that XML into an RSA
 * instance.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.Data;
using System.Xml.Serialization;
using System.Xml;
using System.IO;
using ServiceManager.CryptoFactory;
using System.Data.Common;
using System.Linq.Expressions;

namespace DataLayer
{
	/// <summary>
	/// Instances come only from the Create and TryCreate methods, because the constructor is
	/// private; all data fields are public readonly and set once.
	/// </summary>
	public sealed class PasswordHash
	{ // Parameters for the PBKDF algorithm.
		/// <summary>
		/// Used for every algorithm except Rfc2898SHA256, which gets a 32-byte salt in Create and
		/// GetStreamLength; it is also the salt length of the headerless 36-byte SHA1 layout.
		/// </summary>
		const int SALT_BYTELENGTH = 16; // use a 128-bit salt

		/// <summary>
		/// Hash lengths in bytes, read by GetHashSize and by the legacy SHA1 branch of ToBytes.
		/// </summary>
		static readonly int HashSizeSHA1;
		static readonly int HashSizeSHA256;
		static readonly int HashSizeSHA384;
		static readonly int HashSizeSHA512;

		static PasswordHash()
		{ // The hash sizes can actually be determined at runtime even in theory.
			HashSizeSHA1 = 20;
			HashSizeSHA256 = 32;
			HashSizeSHA384 = 48;
			HashSizeSHA512 = 64;

			// Each hard-coded size is replaced by the created algorithm's HashSize in bits divided
			// by 8, e.g. 256 / 8 = 32 for SHA-256; GetAlgorithm is called with throwOnError false
			// here.
			HashSizeSHA1 = GetAlgorithm(PasswordHashAlgorithm.SHA1, false).HashSize / 8;
			HashSizeSHA256 = GetAlgorithm(PasswordHashAlgorithm.SHA256, false).HashSize / 8;
			HashSizeSHA384 = GetAlgorithm(PasswordHashAlgorithm.SHA384, false).HashSize / 8;
			HashSizeSHA512 = GetAlgorithm(PasswordHashAlgorithm.SHA512, false).HashSize / 8;
		}

		/// <summary>
		/// Serialized as two big-endian bytes in the header, so only the low 16 bits of the enum
		/// value survive a round trip.
		/// </summary>
		public readonly PasswordHashAlgorithm Algorithm;
		public readonly byte AlgorithmImplRevision; // always zero since yet we only have one revision of each implementation
		public readonly byte Cost; // always zero since yet we use only algorithms with fixed cost (security level)
		public readonly byte[] Salt;
		public readonly byte[] Hash;

		/// <summary>
		/// The salt and hash arrays are stored by reference, not copied.
		/// </summary>
		PasswordHash(PasswordHashAlgorithm algorithm, byte algorithmImplRevision, byte cost, byte[] salt, byte[] hash)
		{ // Use Create... methods, this c'tor does not perform validation.
			Algorithm = algorithm;
			AlgorithmImplRevision = algorithmImplRevision;
			Cost = cost;
			Salt = salt;
			Hash = hash;
		}

		public int DataSize
		{
			// Format mark, two algorithm bytes, revision, cost, salt length, salt, hash length,
			// hash; e.g. SHA256 with a 16-byte salt gives 6 + 16 + 1 + 32 = 55 bytes.
			get { return 1 + 2 + 1 + 1 + 1 + Salt.Length + 1 + Hash.Length; }
		}

		/// <summary>
		/// Computes the versioned layout length from the algorithm alone, without an instance; an
		/// unknown algorithm throws via GetHashSize. For Rfc2898SHA256: 6 + 32 + 1 + 32 = 71.
		/// </summary>
		public static int GetStreamLength(PasswordHashAlgorithm algorithm)
		{
			int hashSize = GetHashSize(algorithm, true);
			int saltSize = algorithm == PasswordHashAlgorithm.Rfc2898SHA256 ? 32 : SALT_BYTELENGTH;
			return 1 + 2 + 1 + 1 + 1 + saltSize + 1 + hashSize;
		}

		public byte[] ToBytes()
		{ // Serialization: convert this hash to a byte array.

			byte[] data;
			if (Algorithm == PasswordHashAlgorithm.SHA1)
			{ // very old SHA1 format; do not generate it any more
				// Raw salt then hash with no header, 16 + 20 = 36 bytes; TryCreate recognizes this
				// layout by that length alone.
				data = new byte[SALT_BYTELENGTH + HashSizeSHA1];
				Array.Copy(Salt, 0, data, 0, Salt.Length);
				Array.Copy(Hash, 0, data, Salt.Length, Hash.Length);
			}
			else
			{ // header with format revision 1, algorithm, implementation revision, cost and salt length
				data = new byte[DataSize];

				data[0] = 1;
				// High byte first, low byte second; an enum value of 0x0102 is written as data[1]
				// = 1, data[2] = 2, and TryCreate reassembles it the same way.
				data[1] = (byte)((int)Algorithm >> 8);
				data[2] = (byte)((int)Algorithm);
				data[3] = AlgorithmImplRevision;
				data[4] = Cost;
				// Salt and hash lengths each take one byte, so the byte cast truncates a length
				// above 255.
				data[5] = (byte)Salt.Length;
				int p = 6;

				Array.Copy(Salt, 0, data, p, Salt.Length); p += Salt.Length;
				data[p++] = (byte)Hash.Length;
				Array.Copy(Hash, 0, data, p, Hash.Length); p += Hash.Length;
			}
			return data;
		}

		public static bool TryCreate(byte[] bytes, out PasswordHash passwordHash)
		{ // Deserialization: create a password hash from its byte array representation.
			passwordHash = null;

			if (bytes == null || bytes.Length == 0) // malformed binary input
				return false;

			byte[] salt, hash;
			// Any input of exactly 36 bytes is read as legacy SHA1 before the header is examined,
			// whatever its first byte is.
			if (bytes.Length == 36)
			{ // very old SHA1 format without cost & algorithm implementation indication
				salt = new byte[16];
				hash = new byte[20];
				Array.Copy(bytes, 0, salt, 0, salt.Length);
				Array.Copy(bytes, salt.Length, hash, 0, hash.Length);
				passwordHash = new PasswordHash(PasswordHashAlgorithm.SHA1, 0, 0, salt, hash);
				return true;
			}

			// Seven bytes is the smallest versioned record: six header bytes plus the hash-length
			// byte with an empty salt and hash.
			if (bytes.Length < 7 || bytes[0] != 1)
				return false; // malformed input or unknown mark revision

			PasswordHashAlgorithm algorithm = (PasswordHashAlgorithm)((int)bytes[1] << 8 | (int)bytes[2]);
			byte algorithmImplRevision = bytes[3];
			byte cost = bytes[4];

			salt = new byte[bytes[5]];
			int p = 6;
			// The +1 covers the hash-length byte after the salt, so bytes[p++] below cannot index
			// past the end.
			if (p + salt.Length + 1 > bytes.Length)
				return false;
			Array.Copy(bytes, p, salt, 0, salt.Length);
			p += salt.Length;
			hash = new byte[bytes[p++]];
			// Bytes after the hash are not rejected; p is advanced but never compared with
			// bytes.Length.
			if (p + hash.Length > bytes.Length)
				return false;
			Array.Copy(bytes, p, hash, 0, hash.Length);
			p += hash.Length;

			bool malformed = false;
			// Only the five known algorithms pass, each with revision 0 and cost 0; any other enum
			// value returns false.
			switch (algorithm)
			{ // At the moment we deal with one revision of each algorithm implementation, thus we check for zero value in the revision and default cost.
				case PasswordHashAlgorithm.SHA1:
					malformed = algorithmImplRevision != 0 || cost != 0;
					break;
				case PasswordHashAlgorithm.SHA256:
					malformed = algorithmImplRevision != 0 || cost != 0;
					break;
				case PasswordHashAlgorithm.SHA384:
					malformed = algorithmImplRevision != 0 || cost != 0;
					break;
				case PasswordHashAlgorithm.SHA512:
					malformed = algorithmImplRevision != 0 || cost != 0;
					break;
				case PasswordHashAlgorithm.Rfc2898SHA256:
					malformed = algorithmImplRevision != 0 || cost != 0;
					break;
				default:
					return false;
			}
			if (malformed) 
				return false;
			
			passwordHash = new PasswordHash(algorithm, algorithmImplRevision, cost, salt, hash);
			return true;
		}

		/// <summary>
		/// Convert.FromBase64String throws for null or malformed text, and both cases are turned
		/// into a false result here.
		/// </summary>
		public static bool TryCreate(string base64, out PasswordHash hash)
		{ // Deserialization: create a password hash from its Base64 string representation.
			hash = null;
			byte[] data;
			try
			{
				data = Convert.FromBase64String(base64);
			}
			catch
			{ // malformed encoded password content
				return false;
			}
			return TryCreate(data, out hash);
		}

		/// <summary>
		/// Throwing wrapper over TryCreate for callers that treat a malformed stored hash as an
		/// error.
		/// </summary>
		public static PasswordHash Create(byte[] bytes)
		{
			PasswordHash hash;
			if (TryCreate(bytes, out hash))
				return hash;
			throw new Exception(S._S("Corrupted password hash."));
		}

		public static PasswordHash Create(string base64)
		{
			PasswordHash hash;
			if (TryCreate(base64, out hash))
				return hash;
			throw new Exception(S._S("Corrupted password hash."));
		}

		/// <summary>
		/// The salt is 32 random bytes for Rfc2898SHA256 and 16 otherwise, and the revision is
		/// fixed at 0. A nonzero cost reaches ComputeHashValue, which throws for it.
		/// </summary>
		public static PasswordHash Create(PasswordHashAlgorithm algorithm, byte cost, string plainTextPassword)
		{
			using (RNGCryptoServiceProvider rand = Factory.CreateRng())
			{ // Generate new salt and hash the plain text password.
				byte[] salt;

				if (algorithm == PasswordHashAlgorithm.Rfc2898SHA256)
				{
					salt = new byte[32];
					rand.GetBytes(salt);					
				}
				else
				{
					salt = new byte[SALT_BYTELENGTH];
					rand.GetBytes(salt);
				}

				byte algorithmImplRevision = 0;
				byte[] hash = ComputeHashValue(algorithm, algorithmImplRevision, cost, salt, plainTextPassword);
				rand.Dispose();
				return new PasswordHash(algorithm, algorithmImplRevision, cost, salt, hash);
			}
		}

		/// <summary>
		/// Reuses this instance's algorithm, revision, cost and salt, so the result can be compared
		/// with Hash byte for byte.
		/// </summary>
		public byte[] ComputeHashValue(string plainTextPassword)
		{ // Computes this algorithm, implementation, and cost.
			return ComputeHashValue(Algorithm, AlgorithmImplRevision, Cost, Salt, plainTextPassword);
		}

		public bool AuthenticatePassword(string plainTextPassword)
		{ // compare MAC
			// A null password compares an empty array with Hash, so it matches only a zero-length
			// stored hash; an empty string is hashed like any other password.
			return CompareByteArray(plainTextPassword != null ? /*full support of empty passwords*/ComputeHashValue(plainTextPassword) : new byte[0], Hash);
		}

		public static byte[] ComputeHashValue(PasswordHashAlgorithm algorithm, byte algorithmImplRevision, byte cost, byte[] salt, string plainTextPassword)
		{
			if (plainTextPassword == null) return null; // empty string is acceptable (for authentication), null is not, Crypt Services must return null
			// SHA1 records hash UTF-16 password bytes and the other algorithms hash UTF-8;
			// changing either encoding stops stored hashes of that algorithm from matching.
			Encoding enc = (algorithm == PasswordHashAlgorithm.SHA1) ? System.Text.Encoding.Unicode : System.Text.Encoding.UTF8;
			using (HashAlgorithm ha = GetAlgorithm(algorithm, true))
			{
				if (algorithmImplRevision == 0 && cost == 0)
				{ // maintain existing implementation
					byte[] key = enc.GetBytes(plainTextPassword);
					// The hashed input is the password bytes followed by the salt; e.g. "ab" in
					// UTF-8 with a 16-byte salt gives 18 bytes.
					byte[] saltPassword = new byte[salt.Length + key.Length];
					key.CopyTo(saltPassword, 0);
					salt.CopyTo(saltPassword, key.Length);
					// This branch ignores both saltPassword and ha. It derives 32 bytes from the
					// password string and salt with 100000 iterations, and both numbers must stay
					// fixed for stored records to verify.
					if (algorithm == PasswordHashAlgorithm.Rfc2898SHA256)
					{
						using (var hasher = new Rfc2898DeriveBytes(plainTextPassword, salt, 100000))
							return hasher.GetBytes(32);
					}
					ha.Initialize();
					return ha.ComputeHash(saltPassword);
				}
			}
			// Reached only when the revision or cost is nonzero; an unknown algorithm has already
			// thrown inside GetAlgorithm.
			throw new Exception(S._S("Unknown implementation or cost for password hash algorithm {0}.", algorithm));
		}

		/// <summary>
		/// With throwOnError false, an unknown algorithm or a failing factory call returns null.
		/// With true, factory exceptions are rethrown and an unknown value throws. Rfc2898SHA256
		/// maps to a SHA-256 object.
		/// </summary>
		static HashAlgorithm GetAlgorithm(PasswordHashAlgorithm algorithm, bool throwOnError)
		{ // centralized fatory method imitating plug-in providers
			try
			{
				switch (algorithm)
				{
					case PasswordHashAlgorithm.SHA1:
						return Factory.CreateSHA1();
					case PasswordHashAlgorithm.SHA256:
						return Factory.CreateSHA256();
					case PasswordHashAlgorithm.SHA384:
						return Factory.CreateSHA384();
					case PasswordHashAlgorithm.SHA512:
						return Factory.CreateSHA512();
					case PasswordHashAlgorithm.Rfc2898SHA256:
						return Factory.CreateSHA256();					
					default:
						break;
				}
			}
			catch
			{
				if (throwOnError) 
					throw;
			}
			if (throwOnError)
				throw new Exception(S._S("Unknown password hash algorithm {0}.", algorithm));
			return null;
		}

		static int GetHashSize(PasswordHashAlgorithm algorithm, bool throwOnError)
		{ // Use local method so no need to activate SHA when not used - important for FIPS environments.
			switch (algorithm)
			{
				case PasswordHashAlgorithm.SHA1:
					return HashSizeSHA1;
				case PasswordHashAlgorithm.SHA256:
					return HashSizeSHA256;
				case PasswordHashAlgorithm.SHA384:
					return HashSizeSHA384;
				case PasswordHashAlgorithm.SHA512:
					return HashSizeSHA512;
				case PasswordHashAlgorithm.Rfc2898SHA256:
					// Rfc2898SHA256 reports 32 bytes, the same length requested from the
					// derivation in ComputeHashValue.
					return HashSizeSHA256;

				default:
					if (throwOnError)
						throw new Exception(S._S("Unknown password hash algorithm {0}.", algorithm));
					// Returns -1 as a sentinel only when the caller asked not to throw.
					return -1;
			}
		}

		static bool CompareByteArray( byte[] left, byte[] right )
		{	// compare MAC.
			// Two nulls compare equal and one null compares unequal; after that, equal lengths are
			// required.
			if( left == null || right == null )
				return left == right;
			if( left.Length != right.Length )
				return false;
			// i counts the bytes left to check while j indexes both arrays, and the first
			// differing byte returns false.
			for( int i = left.Length, j = 0; i > 0; i-- )
				if( left[j] != right[j++] )
					return false;
			return true;
		}
	}

	/// <summary>
	/// Holds key and IV as strings plus the algorithm type; they become bytes only in
	/// GetSymmetricAlgorithm.
	/// </summary>
	public sealed class SymmetricKey
	{
		string _key;
		string _initializationVector;
		SymmetricKeyType _keyType;

		public SymmetricKey(string Key, string InitializationVector, SymmetricKeyType KeyType)
		{
			_key = Key;
			_initializationVector = InitializationVector;
			_keyType = KeyType;
		}

		public SymmetricKeyType GetKeyType()
		{
			return _keyType;
		}

		/// <summary>
		/// Returns the ASCII bytes unchanged when their bit length lies between MinSize and MaxSize
		/// of any allowed range; SkipSize is not checked. Otherwise it picks the range bound
		/// nearest that length and truncates or zero-pads to it. For AES, 128 to 256 bits: a
		/// 10-character string is 80 bits, 48 from the minimum and 176 from the maximum, so it
		/// becomes 16 bytes with 6 zeros. A 40-character string is 320 bits, so it is cut to 32
		/// bytes.
		/// </summary>
		private byte[] AdjustStringToAlgorithm(KeySizes[] AllowedSizes, string adjustingString)
		{
			KeySizes nearestSize = new KeySizes(int.MaxValue, int.MinValue, 0);

			// Encoding.ASCII turns each non-ASCII character into '?', so such characters all give
			// the same key byte.
			byte[] sourceBytes = Encoding.ASCII.GetBytes(adjustingString);

			//pokusíme se najít hodnotu shodnou s některou povolenou velikostí v bitech
			int dMin = int.MaxValue;
			int dMax = int.MaxValue;
			foreach (KeySizes sizeToTry in AllowedSizes)
			{
				if (sourceBytes.Length * 8 <= sizeToTry.MaxSize && sourceBytes.Length * 8 >= sizeToTry.MinSize)
				{
					return sourceBytes;
					//shoda nalezena
				}
				else
				{
					int dMaxTMP = Math.Abs(sizeToTry.MaxSize - sourceBytes.Length * 8);
					int dMinTMP = Math.Abs(sizeToTry.MinSize - sourceBytes.Length * 8);

					// Starting both distances at int.MaxValue makes the first out-of-range entry
					// always replace the placeholder. A later range wins only if it is strictly
					// closer, so ties keep the earlier one.
					if (Math.Min(dMin, dMax) > Math.Min(dMinTMP, dMaxTMP))
					{
						nearestSize = sizeToTry;
						dMin = dMinTMP;
						dMax = dMaxTMP;
					}
				}
			}
			//shodu jsme nenašli -> zvolíme nejbližší
			//pokud je bližší nižší povolená velikost, nahradíme zdrojové pole novým a naplníme nulami
			int targetSize = dMin < dMax ? nearestSize.MinSize : nearestSize.MaxSize;
			targetSize /= 8;
			byte[] adjustedSourceBuffer = new byte[targetSize];
			for (int i = 0; i < Math.Min(sourceBytes.Length, targetSize); i++)
			{
				adjustedSourceBuffer[i] = sourceBytes[i];
			}
			if (targetSize > sourceBytes.Length)
				for (int i = sourceBytes.Length; i < targetSize; i++)
				{
					adjustedSourceBuffer[i] = 0;
				}

			return adjustedSourceBuffer;
		}

		/// <summary>
		/// Reads the key row whose Name equals the rule's EncryptionKeyName. If several rows match,
		/// the last one enumerated wins; if none match, it throws. The key type is a direct cast of
		/// the rule's EncryptionType.
		/// </summary>
		public static SymmetricKey GetByEncryptionKeyFieldEncryptionRule(MetaDataDefinition.Revisions.R1.ReadOnly.IFieldEncryptionMetaData EncRule, ISessionContext ctx)
		{

			ObjectQuery oq = new ObjectQuery(ctx, false, PasswordFieldBehavior.UI, null);
			using (Connection conn = new Connection(ctx))
			{
				oq.Connection = conn;
				string tableName = "Bradalin_data_encryption_keys#";
				ObjectTable t = oq.AddTable(tableName);
				oq.AddField(tableName, "Name", null);
				oq.AddField(tableName, "KeyIV", null);
				oq.AddField(tableName, "KeyValue", null);
				oq.AddWhere(r => ((DataValue)r.of[t, "Name"]) == /*implicit conversion*/EncRule.EncryptionKeyName, false);
				string InitializationVector = "";
				string Key = "";
				bool found = false;
				// The query is enumerated inside the using block, while the connection assigned to
				// it is still open.
				foreach (Record r in oq)
				{
					InitializationVector = (string)r.of[t, "KeyIV"];
					Key = (string)r.of[t, "KeyValue"];
					found = true;
				}
				if (!found)
					throw new Exception(S._S("Encryption key {0} not found.", EncRule.EncryptionKeyName));
				SymmetricKeyType KeyType = (SymmetricKeyType)EncRule.EncryptionType; ;
				return new SymmetricKey(Key, InitializationVector, KeyType);
			}
		}



		/// <summary>
		/// Rijndael and AES both create the object via Factory.CreateAes, but only AES skips the IV
		/// assignment. Rijndael goes through the else branch like DES, RC2 and TripleDES.
		/// </summary>
		internal SymmetricAlgorithm GetSymmetricAlgorithm()
		{
			SymmetricAlgorithm alg;

			switch (_keyType)
			{
				case SymmetricKeyType.DES:
					alg = Factory.CreateDes();
					break;
				case SymmetricKeyType.RC2:
					alg = Factory.CreateRc2();
					break;
				case SymmetricKeyType.Rijndael:
					alg = Factory.CreateAes();
					break;
				case SymmetricKeyType.AES:
					alg = Factory.CreateAes();
					break;
				case SymmetricKeyType.TripleDES:
					alg = Factory.CreateTripleDes();
					break;
				default:
					throw new Exception(S._S("Unknown encrypted algorithm"));
			}

			if (_keyType == SymmetricKeyType.AES)
			{
				//AES nepotřebuje initialization Vector, ale vyžaduje zarovnání délky klíče
				alg.Key = AdjustStringToAlgorithm(alg.LegalKeySizes, _key);
			}
			else
			{
				alg.Key = AdjustStringToAlgorithm(alg.LegalKeySizes, _key);
				// The IV is fitted to LegalBlockSizes because its length must equal the
				// algorithm's block size.
				alg.IV = AdjustStringToAlgorithm(alg.LegalBlockSizes, _initializationVector);
			}
			return alg;
		}
	}

    /// <summary>
    /// Holds RSA key parts as the text found in RSAKeyValue XML. Strength, modulus and exponent
    /// make a public key; all eight text parts present make a private key.
    /// </summary>
    public sealed class AsymmetricKey
	{
		int _KeyStrength = 0;
		string _Modulus = null;
		string _Exponent = null;
        string _P = null;
        string _Q = null;
        string _DP = null;
        string _DQ = null;
        string _InverseQ = null;
        string _D = null;
        public int KeyStrength
        {
            get { return _KeyStrength; }
        }
        public string Modulus
        {
            get { return _Modulus; }
        }
        public string Exponent
        {
            get { return _Exponent; }
        }
        public string P
        {
            get { return _P; }
        }
        public string Q
        {
            get { return _Q; }
        }
        public string DP
        {
            get { return _DP; }
        }
        public string DQ
        {
            get { return _DQ; }
        }
        public string InverseQ
        {
            get { return _InverseQ; }
        }
        public string D
        {
            get { return _D; }
        }
        public bool IsReadyToEncrypt
        {
            // A key strength of 0, or an empty modulus or exponent, makes the key unusable;
            // XMLDefinition and GetRSAAlgorithm then throw.
            get { return _KeyStrength > 0 && !string.IsNullOrEmpty(_Modulus) && !string.IsNullOrEmpty(_Exponent); }
        }
        public bool IsReadyToDecrypt
        {
            get { return IsReadyToEncrypt && !string.IsNullOrEmpty(_P) && !string.IsNullOrEmpty(_Q) && !string.IsNullOrEmpty(_DP) && !string.IsNullOrEmpty(_DQ) && !string.IsNullOrEmpty(_InverseQ) && !string.IsNullOrEmpty(_D); }
        }
		public string XMLDefinition
        {
            get {
                // The Modulus and Exponent elements are always written. The six private elements
                // are written only when every one of them is non-empty, so a partly filled private
                // key serializes as a public key.
                if (!IsReadyToEncrypt)
                    throw new Exception(S._S("Malformed asymetric key"));
                using (StringWriter ResultStream = new StringWriter())
                    using (XmlTextWriter WriteResult = new XmlTextWriter(ResultStream))
                    {
                        WriteResult.WriteStartElement("RSAKeyValue");
                        WriteResult.WriteStartElement("Modulus");
                        WriteResult.WriteString(_Modulus);
                        WriteResult.WriteEndElement();
                        WriteResult.WriteStartElement("Exponent");
                        WriteResult.WriteString(_Exponent);
                        WriteResult.WriteEndElement();
                        if (this.IsReadyToDecrypt)
                        {
                            WriteResult.WriteStartElement("P");
                            WriteResult.WriteString(_P);
                            WriteResult.WriteEndElement();
                            WriteResult.WriteStartElement("Q");
                            WriteResult.WriteString(_Q);
                            WriteResult.WriteEndElement();
                            WriteResult.WriteStartElement("DP");
                            WriteResult.WriteString(_DP);
                            WriteResult.WriteEndElement();
                            WriteResult.WriteStartElement("DQ");
                            WriteResult.WriteString(_DQ);
                            WriteResult.WriteEndElement();
                            WriteResult.WriteStartElement("InverseQ");
                            WriteResult.WriteString(_InverseQ);
                            WriteResult.WriteEndElement();
                            WriteResult.WriteStartElement("D");
                            WriteResult.WriteString(_D);
                            WriteResult.WriteEndElement();
                        }
                        WriteResult.WriteEndElement();
                        return ResultStream.ToString();
                    }
            }
        }
      
		/// <summary>
        /// Creates key pair for encription/decryption using asymmetrical algorithms
        /// </summary>
		/// <param name="theKeyStrength">Modulus length in bits</param>
		/// <param name="theModulus">Modulus</param>
		/// <param name="theExponent">Exponent</param>
		public AsymmetricKey(int theKeyStrength, string theModulus, string theExponent)
        {
            this._KeyStrength = theKeyStrength;
            this._Modulus = theModulus;
            this._Exponent = theExponent;
        }
        public AsymmetricKey(int theKeyStrength, string theModulus, string theExponent, string theP, string theQ, string theDP, string theDQ, string theInverseQ, string theD)
		{
            this._KeyStrength = theKeyStrength;
            this._Modulus = theModulus;
            this._Exponent = theExponent;
            this._P = theP;
            this._Q = theQ;
            this._DP = theDP;
            this._DQ = theDQ;
            this._InverseQ = theInverseQ;
            this._D = theD;
		}

        /// <summary>
        /// Tracks the name of the most recent start element and stores each non-empty text node
        /// into the field of that name. Whitespace between elements is a separate node type and is
        /// skipped, missing elements leave their fields null, and text under any other element name
        /// throws.
        /// </summary>
        public AsymmetricKey(int theKeyStrength, string XMLDefinition)
        {
            this._KeyStrength = theKeyStrength;
            string Element = "";
            using (StringReader sr = new StringReader(XMLDefinition))
            using (XmlTextReader reader = new XmlTextReader(sr))
            {
                // With no resolver, the reader does not fetch external DTDs or entities referenced
                // by the input.
                reader.XmlResolver = null;
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        Element = reader.Name;
                    }
                    else
                    {
                        if ((reader.NodeType == XmlNodeType.Text) && (reader.HasValue))
                        {
                            switch (Element)
                            {
                                case "Modulus":
                                    this._Modulus = reader.Value;
                                    break;
                                case "Exponent":
                                    this._Exponent = reader.Value;
                                    break;
                                case "P":
                                    this._P = reader.Value;
                                    break;
                                case "Q":
                                    this._Q = reader.Value;
                                    break;
                                case "DP":
                                    this._DP = reader.Value;
                                    break;
                                case "DQ":
                                    this._DQ = reader.Value;
                                    break;
                                case "InverseQ":
                                    this._InverseQ = reader.Value;
                                    break;
                                case "D":
                                    this._D = reader.Value;
                                    break;
                                default:
                                    throw new Exception(S._S("Unknown element {0}", Element));
                            }

                        }
                    }

                }
            }
        }
        internal RSA GetRSAAlgorithm()
        {
            // The RSA object is created for the stored key strength first, then FromXmlString
            // imports the public or full private key that XMLDefinition produces.
            RSA alg = Factory.CreateRsa(_KeyStrength);
            
            alg.FromXmlString(XMLDefinition);
            return alg;
        }

        /// <summary>
        /// Loads only the public part, so the result is never ready to decrypt. If several rows
        /// match, the last one wins. If none match, it returns strength 0 with empty modulus and
        /// exponent, and XMLDefinition and GetRSAAlgorithm throw later.
        /// </summary>
        public static AsymmetricKey GetByEncryptionKeyName(string keyName, ISessionContext ctx)
        {
            using (Connection conn = new Connection(ctx))
            {
                ObjectQuery oq = new ObjectQuery(ctx, false, PasswordFieldBehavior.UI, null);
                oq.Connection = conn;
                string tableName = "Bradalin_data_encryption_publickeys#";
                ObjectTable t = oq.AddTable(tableName);
                oq.AddField(tableName, "Name", null);
                oq.AddField(tableName, "KeyStrength", null);
                oq.AddField(tableName, "Modulus", null);
                oq.AddField(tableName, "Exponent", null);
                oq.AddWhere(r => ((DataValue)r.of[t, "Name"]) == keyName, false);
                int ks = 0;
                string m = "";
                string e = "";
                foreach (Record r in oq)
                {
                    // KeyStrength is cast straight to int, so the column value must unbox as an
                    // int.
                    ks = (int)r.of[t, "KeyStrength"];
                    m = (string)r.of[t, "Modulus"];
                    e = (string)r.of[t, "Exponent"];
                }
                return new AsymmetricKey(ks, m, e);
            }
        }
    }
}
