/*
 * Handles a license file stored next to the executable that ties use to a MAC address, an expiry
 * date and a user name. GenerateLicense builds the plain text "MAC|yyyyMMdd|name" and Encrypt
 * turns it into a base64 string, which SaveLicense writes to disk. Verify reads the file back,
 * decrypts it, splits the fields and checks the MAC before the expiry. Encrypt and Decrypt derive
 * the same AES key from the seed, and the random IV travels in front of the ciphertext.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace TaxAutoDown
{
    public static partial class LicenseManager
    {
        private static readonly string LicensePath =
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "license.dat");
        /// <summary>
        /// Encrypt and Decrypt both hash these bytes with SHA-256 into a 32-byte AES key, so a
        /// license only decrypts under the same seed that produced it.
        /// </summary>
        private static readonly byte[] _seed = SecretHelper.RevealBytes(new byte[]
        {
            0x00, 0x00, 0x00, 0x00 // 실제 키 바이트로 교체
        });
        private const int IV_SIZE = 16;

        /// <summary>
        /// (유효여부, 사용자이름, 만료일, MAC일치여부, 현재PC MAC주소)
        /// </summary>
        public static (bool Valid, string UserName, DateTime ExpiryDate, bool MacMatch, string CurrentMac) Verify()
        {
            string currentMac = GetMacAddress();

            if (!File.Exists(LicensePath))
                return (false, "", DateTime.MinValue, false, currentMac);

            try
            {
                string encrypted = File.ReadAllText(LicensePath).Trim();
                string decrypted = Decrypt(encrypted);

                string[] parts = decrypted.Split('|');
                // MacMatch is true on this path and on the parse and exception paths below,
                // because the MAC comparison was never reached; only a real mismatch reports
                // false.
                if (parts.Length < 3)
                    return (false, "", DateTime.MinValue, true, currentMac);

                string macAddress = parts[0];
                string expiryStr = parts[1];
                string userName = parts[2];

                // The comparison ignores case; GenerateLicense stores the MAC in upper case.
                if (!macAddress.Equals(currentMac, StringComparison.OrdinalIgnoreCase))
                    return (false, userName, DateTime.MinValue, false, currentMac);

                // The expiry must be exactly eight digits in the form yyyyMMdd, for example
                // "20301231".
                if (!DateTime.TryParseExact(expiryStr, "yyyyMMdd", null,
                    System.Globalization.DateTimeStyles.None, out DateTime expiry))
                    return (false, userName, DateTime.MinValue, true, currentMac);

                // The expiry day itself still counts as valid, since only dates earlier than today
                // fail.
                if (expiry < DateTime.Today)
                    return (false, userName, expiry, true, currentMac);

                return (true, userName, expiry, true, currentMac);
            }
            catch
            {
                // Unreadable base64, a wrong key, or broken padding all end here as invalid, with
                // empty name and minimum date.
                return (false, "", DateTime.MinValue, true, currentMac);
            }
        }

        /// <summary>
        /// 라이선스 생성 (제작자용)
        /// </summary>
        public static string GenerateLicense(string mac, string customerName, DateTime? expiry = null)
        {
            // Without an expiry the license runs until 9999-12-31. Verify reads only the third
            // '|'-separated field as the name.
            string expiryStr = (expiry ?? new DateTime(9999, 12, 31)).ToString("yyyyMMdd");
            string plain = $"{mac.ToUpperInvariant()}|{expiryStr}|{customerName}";
            return Encrypt(plain);
        }

        /// <summary>
        /// 라이선스 파일 저장 (제작자용)
        /// </summary>
        public static void SaveLicense(string encryptedContent)
        {
            File.WriteAllText(LicensePath, encryptedContent);
        }

        public static string Encrypt(string plain)
        {
            using var aes = Aes.Create();
            aes.Key = SHA256.Create().ComputeHash(_seed);
            aes.GenerateIV();

            using var encryptor = aes.CreateEncryptor();
            byte[] plainBytes = Encoding.UTF8.GetBytes(plain);
            byte[] cipherBytes = encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length);

            // Layout: a 16-byte IV followed by the ciphertext, which Decrypt splits at IV_SIZE.
            byte[] result = new byte[IV_SIZE + cipherBytes.Length];
            aes.IV.CopyTo(result, 0);
            cipherBytes.CopyTo(result, IV_SIZE);

            return Convert.ToBase64String(result);
        }

        private static string Decrypt(string cipherText)
        {
            byte[] fullBytes = Convert.FromBase64String(cipherText);

            byte[] iv = new byte[IV_SIZE];
            Array.Copy(fullBytes, 0, iv, 0, IV_SIZE);

            using var aes = Aes.Create();
            aes.Key = SHA256.Create().ComputeHash(_seed);
            aes.IV = iv;

            using var decryptor = aes.CreateDecryptor();
            // Uses the Aes defaults of CBC mode with PKCS7 padding, matching Encrypt; decryption
            // starts after the IV prefix.
            byte[] plainBytes = decryptor.TransformFinalBlock(fullBytes, IV_SIZE, fullBytes.Length - IV_SIZE);
            return Encoding.UTF8.GetString(plainBytes);
        }
    }
}
