/*
 * Provides AES-CBC encryption and decryption with zero padding, MD5 hex hashing, and unlocking of
 * a stored KeyBlock with a password. DecryptKeyBlock first checks the password against the block's
 * MD5 hash. It then derives a 16-byte key from the password, for v2 types by encrypting it through
 * EncryptBytes_AES_CBC. Finally it decrypts the block with DecryptBytes_AES_CBC. Both AES helpers
 * share one framing rule: when no IV is passed, the ciphertext carries its 16-byte IV as a prefix.
 */
using System.Security.Cryptography;
using System.Text;

namespace Mivanix.EslControl
{
    internal class Cryptography
    {
        /// <summary>
        /// When no IV is supplied, the output is the 16-byte IV plus the plaintext rounded up to
        /// whole 16-byte blocks. For example, 20 bytes in gives 16 + 32 = 48 bytes out, and a
        /// 16-byte input adds no padding block.
        /// </summary>
        internal static byte[] EncryptBytes_AES_CBC(byte[] plainArray, byte[] Key, byte[] IV = null)
        {
            byte[] retval;
            if (plainArray == null || plainArray.Length == 0)
                throw new ArgumentNullException("plainArray");
            if (Key == null || Key.Length == 0)
                throw new ArgumentNullException("Key");

            using (Aes aesAlg = Aes.Create())
            {
                retval = new byte[plainArray.Length];
                //AES props
                aesAlg.KeySize = 128; //key must match this is aes 128 is 128 bits
                aesAlg.Key = Key;
                aesAlg.BlockSize = 128;
                aesAlg.Padding = PaddingMode.Zeros;
                aesAlg.Mode = CipherMode.CBC;

                ICryptoTransform encryptor;

                //if there is an IV passed in, use this otherwise use the default
                if (IV != null)
                {
                    Array.Copy(IV, aesAlg.IV, IV.Length);
                    encryptor = aesAlg.CreateEncryptor(aesAlg.Key, IV);
                }
                else
                    encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);

                using (MemoryStream encryptedMemoryStream = new())
                {
                    // When no IV is supplied, prefix the output with the generated one.
                    if (IV == null)
                        encryptedMemoryStream.Write(aesAlg.IV, 0, 16);
                    using (CryptoStream csEncrypt = new(encryptedMemoryStream, encryptor, CryptoStreamMode.Write))
                    {
                        csEncrypt.Write(plainArray, 0, plainArray.Length);
                        csEncrypt.FlushFinalBlock();
                        csEncrypt.Close();
                    }
                    // ToArray is called after the CryptoStream has closed the memory stream, which
                    // MemoryStream allows, so the final block is already included.
                    retval = encryptedMemoryStream.ToArray();
                    encryptedMemoryStream.Close();
                }
            }
            return retval;

        }

        public static byte[] DecryptBytes_AES_CBC(byte[] encrypted, byte[] Key, byte[] IV = null)
        {
            byte[] retval;
            if (encrypted == null || encrypted.Length == 0)
                throw new ArgumentNullException("encrypted");
            if (Key == null || Key.Length == 0)
                throw new ArgumentNullException("Key");

            // Without an IV, the first 16 bytes hold the IV. Zero padding is not stripped, so a
            // 20-byte original comes back as 32 bytes ending in 12 zero bytes. Input shorter than
            // 16 bytes with no IV gives a negative size, and the allocation throws.
            retval = new byte[IV == null? (encrypted.Length - 16) : encrypted.Length];

            using (Aes aesAlg = Aes.Create())
            {
                //AES props
                aesAlg.KeySize = 128; //key must match this is aes 128 is 128 bits
                aesAlg.Key = Key;
                aesAlg.BlockSize = 128;
                aesAlg.Padding = PaddingMode.Zeros;
                aesAlg.Mode = CipherMode.CBC;

                using (var msDecrypt = new MemoryStream(encrypted))
                {
                    if (IV == null)
                    {
                        IV = new byte[16];
                        // Reading the IV advances the stream, so the CryptoStream starts at the
                        // first ciphertext block.
                        msDecrypt.Read(IV, 0, 16);
                    }
                    Array.Copy(IV, aesAlg.IV, IV.Length);
                    var decryptor = aesAlg.CreateDecryptor(aesAlg.Key, IV);
                    using (CryptoStream csdecrypt = new(msDecrypt, decryptor, CryptoStreamMode.Read))
                    {
                        csdecrypt.ReadExactly(retval, 0, retval.Length);
                    }
                }
            }
            return retval;
        }

        static string GetMd5Hash(string input)
        {
            byte[] inputbytes = Encoding.ASCII.GetBytes(input);

            // Create a new instance of the MD5 object.
            using (MD5 md5Hash = MD5.Create())
            {
                return CalculateHash(md5Hash, inputbytes);
            }
        }

        static bool VerifyMd5Hash(byte[] input, string hash)
        {
            // Create a new instance of the MD5 object.
            using (MD5 md5Hash = MD5.Create())
            {
                // Hash the input.
                string hashOfInput = CalculateHash(md5Hash, input);

                // Create a StringComparer an compare the hashes.
                StringComparer comparer = StringComparer.OrdinalIgnoreCase;

                // OrdinalIgnoreCase lets a stored upper-case hex hash match the lower-case string
                // that CalculateHash produces.
                return comparer.Compare(hashOfInput, hash) == 0;
            }
        }

        static string CalculateHash(MD5 md5Hash, byte[] input)
        {
            // Compute the hash.
            byte[] data = md5Hash.ComputeHash(input);

            // Create a new Stringbuilder to collect the bytes.
            StringBuilder sBuilder = new StringBuilder();

            // Loop through each byte of the hashed data and format it as a
            // hexadecimal string.
            for (int i = 0; i < data.Length; i++)
            {
                // Each byte becomes two lower-case hex digits, so an MD5 digest gives 32
                // characters.
                sBuilder.Append(data[i].ToString("x2"));
            }

            // Return the lowercase hexadecimal string.
            return sBuilder.ToString();
        }

        private static bool VerifyPassword(string PassWord, string PasswordHash)
        {
            if (VerifyMd5Hash(Encoding.ASCII.GetBytes(PassWord), PasswordHash))
                return true;
            else
                return false;
        }

        internal static byte[] DecryptKeyBlock(KeyBlock EncryptedKeyBlock, string PassWord)
        {
            if (EncryptedKeyBlock == null)
                throw new Exception("Missing key data");


            byte[] AES128 = null;

            // The password is checked before any key is derived, so a wrong password throws
            // instead of yielding unusable key material.
            if (!VerifyPassword(PassWord, EncryptedKeyBlock.PasswordHash))
                throw new Exception("Password incorrect");

            byte[] key;
            if (EncryptedKeyBlock.Blocktype.HasFlag(KeyBlock.KeyBlockByteTypes.v2Mask))
            {
                //The v2 block types have a "split key": the key is the password encrypted with a fixed key and IV.
                var p1Key = EncryptBytes_AES_CBC(
                    Encoding.ASCII.GetBytes(PassWord),
                    [0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00],
                    [0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00]
                     );
                // An IV is passed, so no prefix is added. A 20-character password yields 32 bytes,
                // of which Resize keeps the first 16.
                key = p1Key;
            }
            else
                key = Encoding.ASCII.GetBytes(PassWord);

            // Resize truncates longer keys and pads shorter ones with zero bytes. For example, a
            // 10-character password on the non-v2 path becomes 10 ASCII bytes followed by 6 zeros.
            Array.Resize(ref key, 16);

            // The switch matches exact values, unlike the HasFlag test above. v1 throws, license
            // selects a fixed key, and any other type leaves AES128 null.
            switch (EncryptedKeyBlock.Blocktype)
            {
                case KeyBlock.KeyBlockByteTypes.v1:
                    throw new Exception("Key file type not set");
                case KeyBlock.KeyBlockByteTypes.license:
                    AES128 = [0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                              0x00, 0x00];
                    break;
            }
            // With the fixed key, the password-derived bytes serve as the IV and the whole block
            // is ciphertext. Otherwise the derived bytes are the key, and the block's first 16
            // bytes are read as its IV.
            return DecryptBytes_AES_CBC(EncryptedKeyBlock.KeyBlockAsBytes, AES128 ?? key, AES128 != null ? key : null);
        }


    }
}
