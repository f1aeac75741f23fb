/*
 * Encrypts and decrypts strings with AES (RijndaelManaged), using a key derived from a shared
 * secret through PBKDF2 (Rfc2898DeriveBytes) with a fixed salt. It also produces lowercase hex
 * SHA-256 digests. Encryption emits base64 of a 4-byte IV length, the random IV and then the
 * ciphertext. Decryption reads that same layout back through ReadByteArray, so both sides must use
 * the same secret and salt. An empty secret on decryption falls back to
 * StringExtensions.CompanyKey, but encryption has no such fallback.
 */
using Common.Common.Generics;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Common.Common.Helpers
{
    public class CryptoHelper : Singleton<CryptoHelper>
    {

        /// <summary>
        /// The salt is shared by encryption and decryption; changing it makes every earlier
        /// ciphertext undecryptable.
        /// </summary>
        private byte[] _salt = Encoding.ASCII.GetBytes("<salt-placeholder>");
        public string EncryptStringAES(string plainText, string sharedSecret)
        {
            // Empty input returns an empty string rather than ciphertext, and DecryptStringAES
            // maps empty input back to an empty string.
            if (plainText.IsNullOrEmpty())
                return string.Empty;
            if (string.IsNullOrEmpty(plainText))
                throw new ArgumentNullException("plainText");
            if (string.IsNullOrEmpty(sharedSecret))
                throw new ArgumentNullException("sharedSecret");

            string outStr = null;
            RijndaelManaged aesAlg = null;
            try
            {
                Rfc2898DeriveBytes key = new Rfc2898DeriveBytes(sharedSecret, _salt);
                aesAlg = new RijndaelManaged();
                // The default KeySize is 256 bits, so 32 derived bytes form the key; the IV is
                // generated randomly for each call.
                aesAlg.Key = key.GetBytes(aesAlg.KeySize / 8);
                ICryptoTransform encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);

                // Create the streams used for encryption. 
                using (MemoryStream msEncrypt = new MemoryStream())
                {
                    // The layout is a 4-byte length in machine byte order, then the IV: a 16-byte
                    // IV gives bytes 10 00 00 00 on little-endian hosts, then 16 IV bytes, then
                    // the ciphertext.
                    msEncrypt.Write(BitConverter.GetBytes(aesAlg.IV.Length), 0, sizeof(int));
                    msEncrypt.Write(aesAlg.IV, 0, aesAlg.IV.Length);
                    using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    {
                        using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
                        {
                            //Write all data to the stream.
                            swEncrypt.Write(plainText);
                        }
                    }
                    // Read only after the writer and CryptoStream are disposed, which flushes the
                    // final padded block; MemoryStream.ToArray still works after disposal.
                    outStr = Convert.ToBase64String(msEncrypt.ToArray());
                }
            }
            finally
            {
                // Clear the RijndaelManaged object.
                if (aesAlg != null)
                    aesAlg.Clear();
            }

            // Return the encrypted bytes from the memory stream. 
            return outStr;
        }
        public string DecryptStringAES(string cipherText, string sharedSecret)
        {
            // Text encrypted with an empty secret throws before encrypting, so it never pairs with
            // this fallback key.
            if (sharedSecret.IsNullOrEmpty())
                sharedSecret = StringExtensions.CompanyKey;
            if (cipherText.IsNullOrEmpty())
                return string.Empty;
            if (string.IsNullOrEmpty(cipherText))
                throw new ArgumentNullException("cipherText");
            if (string.IsNullOrEmpty(sharedSecret))
                throw new ArgumentNullException("sharedSecret");

            RijndaelManaged aesAlg = null;
            string plaintext = null;

            try
            {
                Rfc2898DeriveBytes key = new Rfc2898DeriveBytes(sharedSecret, _salt);
                using (MemoryStream msDecrypt = new MemoryStream(Convert.FromBase64String(cipherText)))
                {
                    aesAlg = new RijndaelManaged();
                    aesAlg.Key = key.GetBytes(aesAlg.KeySize / 8);
                    // Consumes the length prefix and IV, leaving the stream positioned at the
                    // ciphertext start for the CryptoStream.
                    aesAlg.IV = ReadByteArray(msDecrypt);

                    ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);

                    // Create the streams used for decryption. 
                    using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                    {
                        using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                        {
                            // Read the decrypted bytes from the decrypting stream and place them in a string.
                            plaintext = srDecrypt.ReadToEnd();
                        }
                    }
                }
            }
            finally
            {
                // Clear the RijndaelManaged object.
                if (aesAlg != null)
                    aesAlg.Clear();
            }

            return plaintext;
        }
        private byte[] ReadByteArray(Stream s)
        {
            byte[] rawLength = new byte[sizeof(int)];
            if (s.Read(rawLength, 0, rawLength.Length) != rawLength.Length)
            {
                throw new SystemException("Stream did not contain properly formatted byte array");
            }

            // The length is taken as read from the prefix; one Read is enough because a
            // MemoryStream returns every requested byte it holds.
            byte[] buffer = new byte[BitConverter.ToInt32(rawLength, 0)];
            if (s.Read(buffer, 0, buffer.Length) != buffer.Length)
            {
                throw new SystemException("Did not read byte array properly");
            }

            return buffer;
        }
        public string ComputeSha256Hash(byte[] byteArray)
        {
            using (SHA256 sha256Hash = SHA256.Create())
            {
                // Byte dizisinden hash hesapla
                byte[] byteArrayHash = sha256Hash.ComputeHash(byteArray);

                // Byte diz+isini 16 tabanlı bir stringe dönüştür
                StringBuilder builder = new StringBuilder();
                for (int i = 0; i < byteArrayHash.Length; i++)
                {
                    // "x2" pads each byte to two lowercase hex digits (0x0A becomes "0a"), so a
                    // 32-byte digest always gives 64 characters.
                    builder.Append(byteArrayHash[i].ToString("x2"));
                }
                return builder.ToString();
            }
        }
    }
}
