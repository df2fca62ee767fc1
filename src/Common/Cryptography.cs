/*
 * Encrypts and decrypts byte arrays with AES in CBC mode with PKCS7 padding, using a key supplied
 * once through Initialize. Each AesEncrypt call creates a fresh provider with a new random IV and
 * returns the IV followed by the ciphertext. AesDecrypt expects that layout and takes the first 16
 * bytes as the IV. Initialize must come first, since both methods throw while no key is held.
 */
using System;
using System.Security.Cryptography;
using System.IO;

namespace PririTix.Common
{
    public class Cryptography
    {
        private byte[] key;
        private int AesKeySize;
        AesCryptoServiceProvider cspDecrypt;
        AesCryptoServiceProvider cspEncrypt;

        public Cryptography()
        {
        }
        
        /// <summary>
        /// Sets AesKeySize from the key's own length, so the length check in the other methods
        /// passes whenever a key is held. keySize and blockSize apply only to the two stored
        /// providers. AesEncrypt and AesDecrypt build their providers from the key alone, whose
        /// length must be one AES accepts, such as 16, 24 or 32 bytes.
        /// </summary>
        public void Initialize(byte[] key, int keySize = 128, int blockSize = 128)
        {
            AesKeySize = key.Length;
            this.key = new byte[AesKeySize];
            this.key = key;

            this.cspDecrypt = new AesCryptoServiceProvider();
            this.cspDecrypt.KeySize = keySize;
            this.cspDecrypt.BlockSize = blockSize;
            this.cspDecrypt.Padding = PaddingMode.PKCS7;
            this.cspDecrypt.Mode = CipherMode.CBC;
            this.cspDecrypt.Key = this.key;

            this.cspEncrypt = new AesCryptoServiceProvider();
            this.cspEncrypt.KeySize = keySize;
            this.cspEncrypt.BlockSize = blockSize;
            this.cspEncrypt.Padding = PaddingMode.PKCS7;
            this.cspEncrypt.Mode = CipherMode.CBC;
            this.cspEncrypt.Key = this.key;
        }

        public byte[] AesEncrypt(byte[] data)
        {
            if (data == null || data.Length == 0)
            {
                throw new ArgumentNullException("data cannot be empty");
            }

            if (key == null || key.Length != AesKeySize)
            {
                throw new ArgumentException(string.Format("{0} must be length of {1}",
                    nameof(key), AesKeySize));
            }

            AesCryptoServiceProvider aesProvider = new AesCryptoServiceProvider();
            aesProvider.Key = key;
            aesProvider.Mode = CipherMode.CBC;
            aesProvider.Padding = PaddingMode.PKCS7;
            using (aesProvider)
            {
                byte[] IV = aesProvider.IV;
                using (ICryptoTransform encryptTransform = aesProvider.CreateEncryptor(aesProvider.Key, IV))
                {
                    using (MemoryStream encryptedStream = new MemoryStream())
                    {
                        using (CryptoStream encryptStream = new CryptoStream(encryptedStream, encryptTransform, CryptoStreamMode.Write))
                        {
                            using (BinaryWriter encryptWriter = new BinaryWriter(encryptStream))
                            {
                                // The IV goes straight into the memory stream ahead of any
                                // ciphertext, because CryptoStream passes data on only after a
                                // block is transformed.
                                encryptedStream.Write(IV, 0, IV.Length);
                                // BinaryWriter writes the raw bytes with no length prefix.
                                encryptWriter.Write(data);
                                // Pads and emits the last block. For example, 5 bytes of data give
                                // 16 bytes of ciphertext and 16 bytes give 32, so with the IV the
                                // result is 32 or 48 bytes.
                                encryptStream.FlushFinalBlock();
                            }
                        }
                        // ToArray still returns the contents after the disposed CryptoStream has
                        // closed the memory stream.
                        return encryptedStream.ToArray();
                    }
                }
            }
        }

        //解密
        public byte[] AesDecrypt(byte[] data)
        {
            if (data == null || data.Length == 0)
            {
                throw new ArgumentNullException("data cannot be empty");
            }

            if (key == null || key.Length != AesKeySize)
            {
                throw new ArgumentException(string.Format("{0} must be length of {1}",
                    nameof(key), AesKeySize));
            }

            AesCryptoServiceProvider aesProvider = new AesCryptoServiceProvider();
            aesProvider.Key = key;
            aesProvider.Mode = CipherMode.CBC;
            aesProvider.Padding = PaddingMode.PKCS7;
            using (aesProvider)
            {
                // Fixed at 16 bytes, the AES block size; input shorter than that makes Array.Copy
                // throw.
                byte[] IV = new byte[16];
                Array.Copy(data, 0, IV, 0, IV.Length);
                using (MemoryStream decryptedStream = new MemoryStream())
                {
                    using (CryptoStream decryptStream = new CryptoStream(
                        decryptedStream,
                        aesProvider.CreateDecryptor(aesProvider.Key, IV),
                        CryptoStreamMode.Write))
                    {
                        using (BinaryWriter decryptWriter = new BinaryWriter(decryptStream))
                        {
                            // Only the bytes after the IV are decrypted. Padding is checked and
                            // removed when disposing the writer closes the CryptoStream, so bad
                            // padding or a wrong key can throw at that point.
                            decryptWriter.Write(data, IV.Length, data.Length - IV.Length);
                        }
                    }
                    return decryptedStream.ToArray();
                }
            }
        }
    }
}
