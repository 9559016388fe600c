/*
 * Encrypts and decrypts strings with AES for storage by the editor, using a key and IV derived
 * from values of the current machine, user and Unity install, so stored text only decrypts under
 * the same values. Encrypt and Decrypt recompute both on every call and report any failure as an
 * empty string. SetSecureString and GetSecureString wrap them around EditorPrefs, while
 * ApiConfigManager calls Encrypt and Decrypt directly for its file.
 */
using UnityEngine;
using UnityEditor;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace WebGLPublisher
{
    /// <summary>
    /// 安全凭证管理器
    /// 替代明文存储敏感配置的EditorPrefs方式
    /// </summary>
    public static class SecureCredentialsManager
    {
        // 使用机器唯一标识 + 盐值 + 额外的密钥种子进行加密
        private static readonly string MachineKey = SystemInfo.deviceUniqueIdentifier;
        
        // 额外的密钥种子，增加破解难度
        private static readonly string[] KeySeeds = new string[]
        {
            SystemInfo.operatingSystem,
            SystemInfo.processorType,
            Application.unityVersion,
            System.Environment.UserName,
            System.Environment.MachineName
        };
        
        /// <summary>
        /// 获取加密密钥（组合多个种子）
        /// </summary>
        private static byte[] GetEncryptionKey()
        {
            // The device identifier comes first, then each seed in array order; a null seed adds
            // nothing. Any change in these values, such as a new Unity version or user name, gives
            // a different key, and text encrypted earlier then decrypts to empty.
            StringBuilder keyBuilder = new StringBuilder();
            keyBuilder.Append(MachineKey);
            foreach (var seed in KeySeeds)
            {
                keyBuilder.Append(seed ?? "");
            }
            
            using (SHA256 sha256 = SHA256.Create())
            {
                // SHA-256 yields 32 bytes, an AES-256 key.
                return sha256.ComputeHash(Encoding.UTF8.GetBytes(keyBuilder.ToString()));
            }
        }
        
        /// <summary>
        /// 获取IV（固定但不直接暴露）
        /// </summary>
        private static byte[] GetIV()
        {
            // At most the first 16 characters of the device identifier are hashed. MD5 output is
            // 16 bytes, the block size the AES IV needs, and Decrypt recomputes the same value, so
            // nothing is stored beside the ciphertext.
            string ivSource = MachineKey.Substring(0, Math.Min(16, MachineKey.Length));
            using (var md5 = MD5.Create())
            {
                return md5.ComputeHash(Encoding.UTF8.GetBytes(ivSource));
            }
        }
        
        /// <summary>
        /// 加密字符串
        /// </summary>
        public static string Encrypt(string plainText)
        {
            // Empty input gives empty output without running the cipher, so an empty result does
            // not by itself mean failure.
            if (string.IsNullOrEmpty(plainText))
                return string.Empty;
                
            try
            {
                byte[] key = GetEncryptionKey();
                byte[] iv = GetIV();
                
                using (Aes aes = Aes.Create())
                {
                    aes.Key = key;
                    aes.IV = iv;
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;
                    
                    ICryptoTransform encryptor = aes.CreateEncryptor(aes.Key, aes.IV);
                    
                    using (MemoryStream ms = new MemoryStream())
                    {
                        using (CryptoStream cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
                        {
                            using (StreamWriter writer = new StreamWriter(cs))
                            {
                                writer.Write(plainText);
                            }
                        }
                        
                        // Read only after the writer and CryptoStream are disposed, because
                        // disposing flushes the final padded block; ToArray still works on the
                        // closed MemoryStream.
                        byte[] encryptedBytes = ms.ToArray();
                        
                        return Convert.ToBase64String(encryptedBytes);
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"加密失败: {ex.Message}");
                // Failure returns empty rather than throwing, so callers see it only as an empty
                // string.
                return string.Empty;
            }
        }
        
        /// <summary>
        /// 解密字符串
        /// </summary>
        public static string Decrypt(string cipherText)
        {
            if (string.IsNullOrEmpty(cipherText))
                return string.Empty;
                
            try
            {
                byte[] key = GetEncryptionKey();
                byte[] iv = GetIV();
                
                // Non-Base64 input throws here and is reported as empty.
                byte[] cipherBytes = Convert.FromBase64String(cipherText);
                
                using (Aes aes = Aes.Create())
                {
                    aes.Key = key;
                    aes.IV = iv;
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;
                    
                    ICryptoTransform decryptor = aes.CreateDecryptor(aes.Key, aes.IV);
                    
                    using (MemoryStream ms = new MemoryStream(cipherBytes))
                    {
                        using (CryptoStream cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
                        {
                            using (StreamReader reader = new StreamReader(cs))
                            {
                                // A wrong key or IV usually throws on the padding check at the end
                                // of the stream.
                                return reader.ReadToEnd();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"解密失败: {ex.Message}");
                return string.Empty;
            }
        }
        
        /// <summary>
        /// 保存加密的配置
        /// </summary>
        public static void SetSecureString(string key, string value)
        {
            // An empty value removes the key instead of storing empty ciphertext, so
            // GetSecureString then returns its default.
            if (string.IsNullOrEmpty(value))
            {
                EditorPrefs.DeleteKey(key);
                return;
            }
            
            string encryptedValue = Encrypt(value);
            EditorPrefs.SetString(key, encryptedValue);
        }
        
        /// <summary>
        /// 读取并解密配置
        /// </summary>
        public static string GetSecureString(string key, string defaultValue = "")
        {
            if (!EditorPrefs.HasKey(key))
                return defaultValue;
                
            string encryptedValue = EditorPrefs.GetString(key, "");
            if (string.IsNullOrEmpty(encryptedValue))
                return defaultValue;
            
            string decrypted = Decrypt(encryptedValue);
            // A missing key, empty stored text and a failed decryption all look the same to the
            // caller: defaultValue.
            return string.IsNullOrEmpty(decrypted) ? defaultValue : decrypted;
        }
        
        /// <summary>
        /// 安全地删除密钥
        /// </summary>
        public static void DeleteSecureKey(string key)
        {
            EditorPrefs.DeleteKey(key);
        }
        
        /// <summary>
        /// 混淆字符串用于日志显示（不暴露敏感信息）
        /// </summary>
        public static string ObfuscateForLog(string sensitive)
        {
            if (string.IsNullOrEmpty(sensitive))
                return "***";
            if (sensitive.Length <= 4)
                return "****";
            // Keeps the first two and last two characters, so abcdef gives ab***ef; four or fewer
            // characters give ****, and null or empty gives ***.
            return sensitive.Substring(0, 2) + "***" + sensitive.Substring(sensitive.Length - 2);
        }
    }
}
