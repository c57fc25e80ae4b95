using System;
using System.Security.Cryptography;
using System.Text;

namespace CALSARIX.Security
{
    /// <summary>
    /// Keys, tokens, hashes and the authenticated encryption (AES-CBC then HMAC-SHA256) of the
    /// security protocol. Every string made here is printable and holds no CRLF.
    /// </summary>
    public static class Crypto
    {
        private const int KEY_LENGTH = 32;
        private const int TOKEN_LENGTH = 16;
        private const int IV_LENGTH = 16;
        private const int MAC_LENGTH = 32;
        private const int PIN_ITERATIONS = 10000;
        private static readonly byte[] PIN_SALT = Encoding.UTF8.GetBytes("CALSARIX pairing");

        private static RandomNumberGenerator random = RandomNumberGenerator.Create();

        /// <summary>A random token as a hex string.</summary>
        public static string GenerateToken()
        {
            return Utils.BytesToHexString(RandomBytes(TOKEN_LENGTH));
        }

        /// <summary>A random key.</summary>
        public static byte[] GenerateKey()
        {
            return RandomBytes(KEY_LENGTH);
        }

        /// <summary>The key derived from a pairing PIN: the same PIN gives the same key on both peers.</summary>
        public static byte[] GenerateKey(string pin)
        {
            using (Rfc2898DeriveBytes kdf = new Rfc2898DeriveBytes(pin, PIN_SALT, PIN_ITERATIONS))
            {
                return kdf.GetBytes(KEY_LENGTH);
            }
        }

        /// <summary>Encrypts a string into base64 of IV, cipher text and MAC.</summary>
        public static string Encrypt(byte[] key, string data)
        {
            byte[] iv = RandomBytes(IV_LENGTH);
            byte[] cipherText;
            using (Aes aes = CreateAes(key, iv))
            using (ICryptoTransform encryptor = aes.CreateEncryptor())
            {
                byte[] plainText = Encoding.UTF8.GetBytes(data);
                cipherText = encryptor.TransformFinalBlock(plainText, 0, plainText.Length);
            }
            byte[] mac = ComputeMac(key, iv, cipherText, cipherText.Length);

            byte[] result = new byte[iv.Length + cipherText.Length + mac.Length];
            Buffer.BlockCopy(iv, 0, result, 0, iv.Length);
            Buffer.BlockCopy(cipherText, 0, result, iv.Length, cipherText.Length);
            Buffer.BlockCopy(mac, 0, result, iv.Length + cipherText.Length, mac.Length);
            return Convert.ToBase64String(result);
        }

        /// <summary>Decrypts what Encrypt made.</summary>
        /// <exception cref="SecureCommException">if the data is damaged or the key is wrong</exception>
        public static string Decrypt(byte[] key, string data)
        {
            byte[] raw;
            try
            {
                raw = Convert.FromBase64String(data);
            }
            catch (FormatException)
            {
                throw new SecureCommException("Invalid encrypted data");
            }
            int cipherLength = raw.Length - IV_LENGTH - MAC_LENGTH;
            if (cipherLength <= 0)
            {
                throw new SecureCommException("Encrypted data is truncated");
            }
            byte[] iv = new byte[IV_LENGTH];
            byte[] cipherText = new byte[cipherLength];
            Buffer.BlockCopy(raw, 0, iv, 0, IV_LENGTH);
            Buffer.BlockCopy(raw, IV_LENGTH, cipherText, 0, cipherLength);

            byte[] mac = ComputeMac(key, iv, cipherText, cipherLength);
            int diff = 0;
            for (int i = 0; i < MAC_LENGTH; i++)
            {
                diff |= mac[i] ^ raw[IV_LENGTH + cipherLength + i];
            }
            if (diff != 0)
            {
                throw new SecureCommException("Wrong key or damaged data");
            }

            try
            {
                using (Aes aes = CreateAes(key, iv))
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(cipherText, 0, cipherLength));
                }
            }
            catch (CryptographicException e)
            {
                throw new SecureCommException(e.Message);
            }
        }

        public static string KeyToString(byte[] key)
        {
            return Utils.BytesToHexString(key);
        }

        public static byte[] KeyFromString(string key)
        {
            return Utils.HexStringToBytes(key);
        }

        /// <summary>SHA-256 of the UTF-8 string as a hex string (also used as a file name).</summary>
        public static string ComputeHash(string data)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return Utils.BytesToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(data)));
            }
        }

        /// <summary>A token as bytes (the TLS PSK identity).</summary>
        public static byte[] TokenToBytes(string token)
        {
            return Encoding.UTF8.GetBytes(token);
        }

        public static string TokenFromBytes(byte[] token)
        {
            return Encoding.UTF8.GetString(token);
        }

        private static byte[] RandomBytes(int count)
        {
            byte[] bytes = new byte[count];
            lock (random)
            {
                random.GetBytes(bytes);
            }
            return bytes;
        }

        /// <summary>The key for one use ("enc" or "mac"), so AES and HMAC never share a key.</summary>
        private static byte[] SubKey(byte[] key, string use)
        {
            using (HMACSHA256 hmac = new HMACSHA256(key))
            {
                return hmac.ComputeHash(Encoding.UTF8.GetBytes(use));
            }
        }

        private static Aes CreateAes(byte[] key, byte[] iv)
        {
            Aes aes = Aes.Create();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            aes.Key = SubKey(key, "enc");
            aes.IV = iv;
            return aes;
        }

        private static byte[] ComputeMac(byte[] key, byte[] iv, byte[] cipherText, int cipherLength)
        {
            using (HMACSHA256 hmac = new HMACSHA256(SubKey(key, "mac")))
            {
                hmac.TransformBlock(iv, 0, iv.Length, null, 0);
                hmac.TransformFinalBlock(cipherText, 0, cipherLength);
                return hmac.Hash;
            }
        }
    }
}
