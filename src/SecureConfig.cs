/*
 * Reads four encrypted settings (server address, token and two API routes) from a file with one
 * value per line, and caches them in static fields. Every getter first calls LoadConfigIfNeeded,
 * which loads at most once until the cache is cleared. SaveConfig writes values the caller has
 * already passed through EncryptConfig, then clears the cache so the next getter rereads the file.
 * Each stored value is the Base64 form of a random IV followed by AES ciphertext.
 */
using UnityEngine;
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;

namespace WebGLPublisher
{
    /// <summary>
    /// 安全配置管理器
    /// 从加密的配置文件中读取敏感信息
    /// </summary>
    public static class SecureConfig
    {
        private static readonly string ConfigFilePath = "Assets/SeltaLin/Editor/.api_config";
        private static readonly string EncryptionKey = "YOUR_ENCRYPTION_KEY_HERE"; // 固定加密密钥，确保跨环境一致
        
        private static string cachedApiUrl = null;
        private static string cachedApiToken = null;
        private static string cachedLoginRoute = null;
        private static string cachedUploadRoute = null;
        /// <summary>
        /// Set before loading, so a missing file or a thrown error is not retried until ClearCache
        /// is called; only a decryption failure resets it.
        /// </summary>
        private static bool configLoaded = false;

        /// <summary>
        /// 获取API基础URL
        /// </summary>
        public static string GetApiBaseUrl()
        {
            LoadConfigIfNeeded();
            // Stays null until a load succeeds, so callers get an empty string rather than null.
            return cachedApiUrl ?? "";
        }

        /// <summary>
        /// 获取API令牌
        /// </summary>
        public static string GetApiToken()
        {
            LoadConfigIfNeeded();
            return cachedApiToken ?? "";
        }

        /// <summary>
        /// 获取登录API路由
        /// </summary>
        public static string GetLoginRoute()
        {
            LoadConfigIfNeeded();
            // Falls back to a built-in route when the file has fewer than four lines or the third
            // line decrypts to empty.
            return string.IsNullOrEmpty(cachedLoginRoute) ? "/wp-json/hub/api/aruser_login" : cachedLoginRoute;
        }

        /// <summary>
        /// 获取上传API路由
        /// </summary>
        public static string GetUploadRoute()
        {
            LoadConfigIfNeeded();
            return string.IsNullOrEmpty(cachedUploadRoute) ? "/wp-json/hub/api/publishARPost" : cachedUploadRoute;
        }

        /// <summary>
        /// 按需加载配置
        /// </summary>
        private static void LoadConfigIfNeeded()
        {
            if (!configLoaded)
            {
                // The flag is set first, and LoadConfig may clear it again.
                configLoaded = true;
                LoadConfig();
            }
        }

        /// <summary>
        /// 从配置文件加载
        /// </summary>
        private static void LoadConfig()
        {
            try
            {
                if (!File.Exists(ConfigFilePath))
                {
                    Debug.LogWarning($"[SecureConfig] 配置文件不存在: {ConfigFilePath}");
                    return;
                }

                string[] lines = File.ReadAllLines(ConfigFilePath);
                // The first two lines (address and token) are required; the two route lines are
                // optional, so a two-line file still loads.
                if (lines.Length >= 2)
                {
                    cachedApiUrl = DecryptConfig(lines[0].Trim());
                    cachedApiToken = DecryptConfig(lines[1].Trim());
                    
                    if (lines.Length >= 4)
                    {
                        cachedLoginRoute = DecryptConfig(lines[2].Trim());
                        cachedUploadRoute = DecryptConfig(lines[3].Trim());
                    }
                    
                    // 验证解密后的配置
                    if (string.IsNullOrEmpty(cachedApiUrl) || string.IsNullOrEmpty(cachedApiToken))
                    {
                        Debug.LogError("[SecureConfig] ❌ 配置解密失败！");
                        Debug.LogError("[SecureConfig] 这通常是因为加密密钥不匹配。");
                        Debug.LogError("[SecureConfig] 请删除配置文件并重新生成: Tools → WebGL Publisher → 生成加密配置");
                        configLoaded = false; // 重置标志，允许重试
                        return;
                    }
                }
                else
                {
                    Debug.LogError("[SecureConfig] 配置文件格式不正确");
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"[SecureConfig] 加载配置失败: {e.Message}");
            }
        }

        /// <summary>
        /// 保存配置到文件
        /// </summary>
        public static void SaveConfig(string encryptedUrl, string encryptedToken, string encryptedLoginRoute, string encryptedUploadRoute)
        {
            try
            {
                // The folder is created here so the first save works even when it does not yet
                // exist.
                string directory = Path.GetDirectoryName(ConfigFilePath);
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // 格式：第一行:API_BASE_URL, 第二行:API_TOKEN, 第三行:LOGIN_ROUTE, 第四行:UPLOAD_ROUTE
                string[] lines = new string[]
                {
                    encryptedUrl,
                    encryptedToken,
                    encryptedLoginRoute,
                    encryptedUploadRoute
                };

                // Overwrites the whole file. Values are stored exactly as given, so each must
                // already be EncryptConfig output, or the next load fails to decrypt it.
                File.WriteAllLines(ConfigFilePath, lines);
                
                // 清除缓存，强制重新加载
                ClearCache();
                
                Debug.Log($"[SecureConfig] ✅ 配置已保存到: {ConfigFilePath}");
            }
            catch (Exception e)
            {
                Debug.LogError($"[SecureConfig] 保存配置失败: {e.Message}");
                // Rethrown, unlike load failures, so the caller learns that nothing was saved.
                throw;
            }
        }

        /// <summary>
        /// 清除缓存
        /// </summary>
        public static void ClearCache()
        {
            cachedApiUrl = null;
            cachedApiToken = null;
            cachedLoginRoute = null;
            cachedUploadRoute = null;
            configLoaded = false;
        }

        /// <summary>
        /// 简单混淆URL（用于日志输出）
        /// </summary>
        private static string ObfuscateUrl(string url)
        {
            if (string.IsNullOrEmpty(url)) return "***";
            if (url.Length <= 4) return "****";
            return url.Substring(0, 2) + "***" + url.Substring(url.Length - 2);
        }

        /// <summary>
        /// 简单混淆Token（用于日志输出）
        /// </summary>
        private static string ObfuscateToken(string token)
        {
            if (string.IsNullOrEmpty(token)) return "***";
            if (token.Length <= 4) return "****";
            return token.Substring(0, 2) + "***" + token.Substring(token.Length - 2);
        }

        /// <summary>
        /// 加密配置字符串
        /// </summary>
        public static string EncryptConfig(string plainText)
        {
            try
            {
                using (Aes aes = Aes.Create())
                {
                    // SHA-256 turns the key string into 32 bytes, which makes this AES-256.
                    byte[] keyBytes = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(EncryptionKey));
                    aes.Key = keyBytes;
                    // A fresh random IV on each call, so the same text encrypts differently each
                    // time; the IV is stored in front of the ciphertext for DecryptConfig to read
                    // back.
                    aes.GenerateIV();
                    
                    byte[] iv = aes.IV;
                    ICryptoTransform encryptor = aes.CreateEncryptor(aes.Key, iv);
                    
                    byte[] plainBytes = Encoding.UTF8.GetBytes(plainText);
                    byte[] cipherBytes = encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length);
                    
                    // 将IV和密文组合
                    byte[] result = new byte[iv.Length + cipherBytes.Length];
                    Buffer.BlockCopy(iv, 0, result, 0, iv.Length);
                    Buffer.BlockCopy(cipherBytes, 0, result, iv.Length, cipherBytes.Length);
                    
                    // Example: a 3-byte text pads to one 16-byte block; with the 16-byte IV in
                    // front that is 32 bytes, or 44 Base64 characters.
                    return Convert.ToBase64String(result);
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"[SecureConfig] 加密失败: {e.Message}");
                throw;
            }
        }

        /// <summary>
        /// 解密配置字符串
        /// </summary>
        public static string DecryptConfig(string encryptedText)
        {
            try
            {
                // Input that is not Base64 throws here and ends as an empty result.
                byte[] combined = Convert.FromBase64String(encryptedText);
                
                using (Aes aes = Aes.Create())
                {
                    byte[] keyBytes = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(EncryptionKey));
                    aes.Key = keyBytes;
                    
                    // The first 16 bytes are the IV, as laid out by EncryptConfig; input shorter
                    // than that makes the copy throw.
                    byte[] iv = new byte[16];
                    Buffer.BlockCopy(combined, 0, iv, 0, iv.Length);
                    aes.IV = iv;
                    
                    byte[] cipherBytes = new byte[combined.Length - iv.Length];
                    Buffer.BlockCopy(combined, iv.Length, cipherBytes, 0, cipherBytes.Length);
                    
                    ICryptoTransform decryptor = aes.CreateDecryptor(aes.Key, aes.IV);
                    // A different key usually fails the padding check here and throws.
                    byte[] plainBytes = decryptor.TransformFinalBlock(cipherBytes, 0, cipherBytes.Length);
                    
                    return Encoding.UTF8.GetString(plainBytes);
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"[SecureConfig] 解密失败: {e.Message}");
                // Returns an empty string instead of throwing; LoadConfig treats empty as a failed
                // decryption.
                return "";
            }
        }
    }
}
