using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace WebGLPublisher
{
    /// <summary>
    /// 资源加密器 - 对Build文件夹中的资源文件(.data, .wasm等)进行AES-CBC加密，前端解密后加载
    /// </summary>
    public static class FileEncryptor
    {
        /// <summary>
        /// Used when no key is passed. The front end decrypts with the same key, so changing it
        /// makes every package encrypted before unreadable there.
        /// </summary>
        private static readonly string DefaultEncryptionKey = "YOUR_BUILD_ENCRYPTION_KEY_HERE"; // 固定加密密钥，与前端一致

        /// <summary>
        /// Compressed files keep these in their names (.data.gz, .wasm.gz). The .loader.js is left
        /// readable, since it is what loads the rest.
        /// </summary>
        private static readonly string[] EncryptedFileMarks = { ".data", ".wasm", ".framework.js" };

        /// <summary>
        /// 加密Build文件夹中的资源文件，返回加密的文件数
        /// </summary>
        public static int EncryptBuildFolder(string buildFolderPath, string encryptionKey)
        {
            if (!Directory.Exists(buildFolderPath))
            {
                Debug.LogError($"[FileEncryptor] Build文件夹不存在: {buildFolderPath}");
                return 0;
            }

            byte[] keyBytes;
            using (SHA256 sha256 = SHA256.Create())
            {
                keyBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(encryptionKey ?? DefaultEncryptionKey));
            }
            int encryptedCount = 0;
            foreach (string file in Directory.GetFiles(buildFolderPath))
            {
                string fileName = Path.GetFileName(file);
                if (!EncryptedFileMarks.Any(mark => fileName.Contains(mark)))
                {
                    continue;
                }
                File.WriteAllBytes(file, Encrypt(File.ReadAllBytes(file), keyBytes));
                Debug.Log($"[FileEncryptor] 已加密: {fileName}");
                encryptedCount++;
            }
            return encryptedCount;
        }

        /// <summary>
        /// 加密数据：输出为 16 字节随机IV + 密文（与 SecureConfig.EncryptConfig 的字节布局相同）
        /// </summary>
        private static byte[] Encrypt(byte[] plainBytes, byte[] keyBytes)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = keyBytes;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.GenerateIV();

                byte[] cipherBytes = aes.CreateEncryptor().TransformFinalBlock(plainBytes, 0, plainBytes.Length);
                byte[] result = new byte[aes.IV.Length + cipherBytes.Length];
                Buffer.BlockCopy(aes.IV, 0, result, 0, aes.IV.Length);
                Buffer.BlockCopy(cipherBytes, 0, result, aes.IV.Length, cipherBytes.Length);
                return result;
            }
        }
    }
}
