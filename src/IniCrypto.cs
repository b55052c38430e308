/*
 * Encrypts and decrypts a configuration file's bytes with AES-256 in CBC mode and PKCS7 padding.
 * The ciphertext is wrapped in a 23-byte header made of six magic bytes, one version byte and the
 * 16-byte IV. Encrypt and Decrypt each derive the same 32-byte key from the fixed password through
 * DeriveKey, so output from one can be read by the other. IsEncrypted is the gate Decrypt uses to
 * reject any input without that header.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace MineFen
{
    /// <summary>
    /// game_client.ini 内容加密（AES-256-CBC）。格式：
    ///   [6]"ZFSCFG" + [1]版本 + [16]IV + 密文。
    /// </summary>
    internal static class IniCrypto
    {
        private const string Magic = "ZFSCFG";
        private const byte Version = 1;
        public const string Password = "CHANGE_ME_PASSWORD";

        public static bool IsEncrypted(byte[] data)
        {
            // 23 is the header alone (6 + 1 + 16), so a buffer holding only a header with no
            // ciphertext still passes; each magic character is compared as its byte value.
            if (data == null || data.Length < 23) return false;
            for (int i = 0; i < 6; i++) if (data[i] != Magic[i]) return false;
            return data[6] == Version;
        }

        public static byte[] Decrypt(byte[] data)
        {
            if (!IsEncrypted(data)) return null;
            byte[] key = DeriveKey(Password);
            byte[] iv = new byte[16];
            // The IV sits at offsets 7 to 22, and the ciphertext runs from 23 to the end.
            Buffer.BlockCopy(data, 7, iv, 0, 16);
            byte[] cipher = new byte[data.Length - 23];
            Buffer.BlockCopy(data, 23, cipher, 0, cipher.Length);
            using (Rijndael aes = Rijndael.Create())
            {
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                // KeySize is set before Key so the 32-byte key from DeriveKey is accepted; the
                // 16-byte IV matches the default 128-bit block of Rijndael.Create.
                aes.KeySize = 256;
                aes.Key = key;
                aes.IV = iv;
                using (ICryptoTransform dec = aes.CreateDecryptor())
                using (MemoryStream ms = new MemoryStream(cipher))
                using (CryptoStream cs = new CryptoStream(ms, dec, CryptoStreamMode.Read))
                using (MemoryStream outS = new MemoryStream())
                {
                    byte[] b = new byte[4096];
                    int n;
                    while ((n = cs.Read(b, 0, b.Length)) > 0) outS.Write(b, 0, n);
                    return outS.ToArray();
                }
            }
        }

        public static byte[] Encrypt(byte[] plain)
        {
            byte[] key = DeriveKey(Password);
            byte[] iv = new byte[16];
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
            {
                // A fresh random IV on each call makes repeated encryption of the same text
                // differ, and the header stores it so Decrypt can recover it.
                rng.GetBytes(iv);
            }
            using (Rijndael aes = Rijndael.Create())
            {
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.KeySize = 256;
                aes.Key = key;
                aes.IV = iv;
                using (ICryptoTransform enc = aes.CreateEncryptor())
                using (MemoryStream ms = new MemoryStream(plain))
                using (CryptoStream cs = new CryptoStream(ms, enc, CryptoStreamMode.Read))
                using (MemoryStream outS = new MemoryStream())
                {
                    byte[] b = new byte[4096];
                    int n;
                    while ((n = cs.Read(b, 0, b.Length)) > 0) outS.Write(b, 0, n);
                    // PKCS7 always adds 1 to 16 bytes, so 20 plain bytes give 32 cipher bytes and
                    // a 55-byte result.
                    byte[] cipher = outS.ToArray();
                    byte[] prefix = new byte[23];
                    for (int i = 0; i < 6; i++) prefix[i] = (byte)Magic[i];
                    prefix[6] = Version;
                    Buffer.BlockCopy(iv, 0, prefix, 7, 16);
                    byte[] full = new byte[prefix.Length + cipher.Length];
                    Buffer.BlockCopy(prefix, 0, full, 0, prefix.Length);
                    Buffer.BlockCopy(cipher, 0, full, prefix.Length, cipher.Length);
                    return full;
                }
            }
        }

        private static byte[] DeriveKey(string pwd)
        {
            string salt = "MineFenCfg@2026";
            byte[] pwdBytes = Encoding.UTF8.GetBytes(pwd + salt);
            using (SHA256 sha = new SHA256Managed())
            {
                // SHA-256 yields exactly 32 bytes, the AES-256 key length.
                return sha.ComputeHash(pwdBytes);
            }
        }
    }
}
