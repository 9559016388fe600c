/*
 * Keeps one server address and token for the editor, stored as a single encrypted JSON file and
 * cached in a static field. GetApiConfig loads the file lazily on its first call. SaveApiConfig
 * serializes with JsonUtility, encrypts through SecureCredentialsManager, writes the file and
 * replaces the cache. ClearCache and DeleteConfig drop the cache so the next read goes back to
 * disk.
 */
using UnityEngine;
using UnityEditor;
using System.IO;

namespace WebGLPublisher
{
    /// <summary>
    /// API配置管理器 - 支持加密存储和自定义服务器配置
    /// </summary>
    public static class ApiConfigManager
    {
        /// <summary>
        /// Relative path, resolved against the process working directory rather than any Unity
        /// asset lookup.
        /// </summary>
        private static readonly string ConfigPath = "ProjectSettings/WebGLPublisherConfig.json";
        
        [System.Serializable]
        private class ApiConfig
        {
            public string apiBaseUrl = "";
            public string apiToken = "";
        }
        
        /// <summary>
        /// Null means not loaded yet; once set, even to the fallback values, it is reused until
        /// SaveApiConfig, ClearCache or a DeleteConfig that found a file.
        /// </summary>
        private static ApiConfig cachedConfig = null;
        
        /// <summary>
        /// 获取API配置
        /// </summary>
        public static (string apiBaseUrl, string apiToken) GetApiConfig()
        {
            if (cachedConfig == null)
            {
                cachedConfig = LoadConfig();
            }
            return (cachedConfig.apiBaseUrl, cachedConfig.apiToken);
        }
        
        /// <summary>
        /// 保存API配置（加密存储）
        /// </summary>
        public static void SaveApiConfig(string apiBaseUrl, string apiToken)
        {
            var config = new ApiConfig
            {
                apiBaseUrl = apiBaseUrl,
                apiToken = apiToken
            };
            
            try
            {
                string json = JsonUtility.ToJson(config);
                string encrypted = SecureCredentialsManager.Encrypt(json);
                // The cache is replaced only after this write returns, so a failed write leaves
                // the previous values in effect.
                File.WriteAllText(ConfigPath, encrypted);
                
                // 更新缓存
                cachedConfig = config;
                
                Debug.Log("API配置已加密保存");
            }
            catch (System.Exception ex)
            {
                Debug.LogError($"保存API配置失败: {ex.Message}");
            }
        }
        
        /// <summary>
        /// 从加密文件加载配置
        /// </summary>
        private static ApiConfig LoadConfig()
        {
            try
            {
                if (File.Exists(ConfigPath))
                {
                    string encrypted = File.ReadAllText(ConfigPath);
                    // Decrypt returns an empty string on failure, for example for a file written
                    // on another machine or by another user, since its key is built from those;
                    // that case falls through to the fallback below.
                    string json = SecureCredentialsManager.Decrypt(encrypted);
                    
                    if (!string.IsNullOrEmpty(json))
                    {
                        var config = JsonUtility.FromJson<ApiConfig>(json);
                        Debug.Log("API配置已加载（加密）");
                        return config;
                    }
                }
            }
            catch (System.Exception ex)
            {
                Debug.LogError($"加载API配置失败: {ex.Message}");
            }
            
            // 返回默认配置
            Debug.LogWarning("使用默认API配置，请在设置中配置您的服务器");
            // Reached when the file is missing, cannot be read or decrypts to empty; GetApiConfig
            // caches this result like any other.
            return new ApiConfig
            {
                apiBaseUrl = "https://your-server.com",
                apiToken = "YOUR_TOKEN_HERE"
            };
        }
        
        /// <summary>
        /// 清除缓存，强制重新加载
        /// </summary>
        public static void ClearCache()
        {
            cachedConfig = null;
        }
        
        /// <summary>
        /// 删除配置文件
        /// </summary>
        public static void DeleteConfig()
        {
            try
            {
                if (File.Exists(ConfigPath))
                {
                    File.Delete(ConfigPath);
                    // The cache is reset only when a file existed, so the next GetApiConfig call
                    // finds no file and returns the fallback values from LoadConfig.
                    cachedConfig = null;
                    Debug.Log("API配置已删除");
                }
            }
            catch (System.Exception ex)
            {
                Debug.LogError($"删除API配置失败: {ex.Message}");
            }
        }
    }
}
