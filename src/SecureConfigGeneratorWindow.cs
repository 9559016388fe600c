/*
 * Gives an editor window where an API address, a token and two routes are typed, then saved
 * encrypted for SecureConfig to read. Each value goes through SecureConfig.EncryptConfig on its
 * own, and the four results are handed to SecureConfig.SaveConfig together. The outcome, or the
 * exception's message, is kept in statusMessage and drawn under the save button on every later GUI
 * pass.
 */
using System;
using System.IO;
using UnityEditor;
using UnityEngine;

namespace WebGLPublisher
{
    /// <summary>
    /// 加密配置生成器 - 生成 SecureConfig 读取的加密API配置文件
    /// </summary>
    public class SecureConfigGeneratorWindow : EditorWindow
    {
        private string apiBaseUrl = "";
        private string apiToken = "";
        private string loginRoute = "";
        private string uploadRoute = "";
        private string statusMessage = "";

        /// <summary>
        /// 显示窗口（SecureConfig 解密失败时提示的菜单）
        /// </summary>
        [MenuItem("Tools/WebGL Publisher/生成加密配置")]
        public static void ShowWindow()
        {
            SecureConfigGeneratorWindow window = GetWindow<SecureConfigGeneratorWindow>("生成加密配置");
            window.minSize = new Vector2(450, 300);
            window.Show();
        }

        /// <summary>
        /// Unity calls this whenever the window is enabled, so the two route fields are filled from
        /// SecureConfig again at that point.
        /// </summary>
        void OnEnable()
        {
            // 路由默认使用 SecureConfig 当前给出的值
            loginRoute = SecureConfig.GetLoginRoute();
            uploadRoute = SecureConfig.GetUploadRoute();
        }

        private void OnGUI()
        {
            GUILayout.Label("生成加密API配置", EditorStyles.boldLabel);
            EditorGUILayout.HelpBox("插件通过此配置连接服务器，四个值将分别加密保存。", MessageType.Info);

            apiBaseUrl = EditorGUILayout.TextField("API地址:", apiBaseUrl);
            apiToken = EditorGUILayout.TextField("API令牌:", apiToken);
            loginRoute = EditorGUILayout.TextField("登录路由:", loginRoute);
            uploadRoute = EditorGUILayout.TextField("上传路由:", uploadRoute);

            if (GUILayout.Button("保存加密配置", GUILayout.Height(30)))
            {
                SaveConfig();
            }

            if (!string.IsNullOrEmpty(statusMessage))
            {
                EditorGUILayout.HelpBox(statusMessage, MessageType.None);
            }
        }

        /// <summary>
        /// 加密并保存配置
        /// </summary>
        private void SaveConfig()
        {
            try
            {
                // The four values are passed in the order address, token, login route, upload
                // route, and SaveConfig takes them by position.
                SecureConfig.SaveConfig(
                    SecureConfig.EncryptConfig(apiBaseUrl),
                    SecureConfig.EncryptConfig(apiToken),
                    SecureConfig.EncryptConfig(loginRoute),
                    SecureConfig.EncryptConfig(uploadRoute));
                // The path shown is fixed text resolved against the editor's current folder; it is
                // not read back from SecureConfig.
                statusMessage = $"✅ 配置已保存到: {Path.GetFullPath("Assets/SeltaLin/Editor/.api_config")}\n重新打开发布工具窗口后生效";
            }
            catch (Exception e)
            {
                statusMessage = $"保存配置失败: {e.Message}";
            }
        }
    }
}
