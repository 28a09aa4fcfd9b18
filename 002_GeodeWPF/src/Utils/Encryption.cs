/*
 * AES encryption and decryption of whole byte arrays in memory, with the default mode and padding
 * of Aes.Create() (CBC and PKCS7 in .NET).
 */
using System;
using System.Security.Cryptography;
using System.IO;

namespace GeodeWPF.Utils
{
    public static class Encryption
    {
        public static byte[] AesEncrypt(byte[] bytesToEncrypt, byte[] keyBytes, byte[] ivBytes)
        {
            if (bytesToEncrypt == null)
                throw new ArgumentNullException("bytesToEncrypt");
            // The && tests bind tighter than ||, so this rejects null or any length other than 32,
            // 24 or 16 bytes.
            if (keyBytes == null || keyBytes.Length != 256 / 8 && keyBytes.Length != 192 / 8 && keyBytes.Length != 128 / 8)
                throw new ArgumentException("keyBytes must be 256, 192 or 128 bits");
            if (ivBytes == null || ivBytes.Length != 16)
                throw new ArgumentException("ivBytes must be 128 bits");

            using (Aes aes = Aes.Create())
            {
                aes.Key = keyBytes;
                aes.IV = ivBytes;

                using (MemoryStream outStream = new MemoryStream())
                {
                    using (CryptoStream cs = new CryptoStream(outStream, aes.CreateEncryptor(aes.Key, aes.IV), CryptoStreamMode.Write))
                    {
                        cs.Write(bytesToEncrypt, 0, bytesToEncrypt.Length);
                        // Writes the padded final block; without it, the last block would be
                        // missing from the output. Example: 20 input bytes give 32 output bytes,
                        // and exactly 16 input bytes also give 32.
                        cs.FlushFinalBlock();
                        // The array is taken while the CryptoStream is still open, after the final
                        // block was flushed.
                        return outStream.ToArray();
                    }
                }
            }
        }

        public static byte[] AesDecrypt(byte[] encryptedBytes, byte[] keyBytes, byte[] ivBytes)
        {
            if (encryptedBytes == null)
                throw new ArgumentNullException("encryptedBytes");
            if (keyBytes == null || keyBytes.Length != 256 / 8 && keyBytes.Length != 192 / 8 && keyBytes.Length != 128 / 8)
                throw new ArgumentException("keyBytes must be 256, 192 or 128 bits");
            if (ivBytes == null || ivBytes.Length != 16)
                throw new ArgumentException("ivBytes must be 128 bits");

            using (Aes aes = Aes.Create())
            {
                aes.Key = keyBytes;
                aes.IV = ivBytes;

                using (MemoryStream inputStream = new MemoryStream(encryptedBytes))
                {
                    using (CryptoStream cs = new CryptoStream(inputStream, aes.CreateDecryptor(aes.Key, aes.IV), CryptoStreamMode.Read))
                    {
                        using (MemoryStream outStream = new MemoryStream())
                        {
                            // Reading to the end removes the padding; a wrong key, wrong IV or
                            // damaged data can make the padding check throw a
                            // CryptographicException.
                            cs.CopyTo(outStream);
                            return outStream.ToArray();
                        }
                    }
                }
            }
        }
    }
}
