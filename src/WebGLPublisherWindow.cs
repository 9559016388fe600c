using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEditor;
using UnityEditor.Build.Reporting;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using WebGLPublisher;
using System.Linq;

namespace WebGLPublisher
{
    /// <summary>
    /// IxmeRen WebGL发布工具主窗口
    /// </summary>
    [InitializeOnLoad]
    public class WebGLPublisherWindow : EditorWindow
    {
        // 首次导入标记的键名
        private const string FIRST_IMPORT_KEY = "SeltaLin_FirstImport";
        /// <summary>
        /// Two EditorPrefs keys drive startup. The first-import key only matters by being present,
        /// so the welcome runs once per machine. The auto-open key is always read with a default of
        /// true, so an install that never answered the dialog still opens the window. The static
        /// constructor below runs whenever the editor loads this assembly, and it only queues
        /// OnPluginImported through delayCall.
        /// </summary>
        private const string AUTO_OPEN_KEY = "SeltaLin_AutoOpen";

        // 静态构造函数：在Unity启动时自动执行
        static WebGLPublisherWindow()
        {
            // 延迟执行，确保Unity编辑器已完全加载
            EditorApplication.delayCall += OnPluginImported;
        }

        // 插件导入后的处理
        private static void OnPluginImported()
        {
            // 检查是否是首次导入
            if (!EditorPrefs.HasKey(FIRST_IMPORT_KEY))
            {
                // 标记为已导入
                EditorPrefs.SetBool(FIRST_IMPORT_KEY, true);

                // 延迟打开窗口和显示对话框
                EditorApplication.delayCall += () =>
                {
                    // 自动打开发布工具窗口
                    ShowWindow();

                    // 记录日志
                    Debug.Log("欢迎使用 IxmeRen 盒子AR发布工具！");

                    // 延迟一帧显示开关对话框，确保窗口已完全打开
                    EditorApplication.delayCall += () =>
                    {
                        // This is the second of two nested delayCall hops. The first opens the
                        // window once the editor is idle, and this one shows the dialog a tick
                        // later, after the window exists. DisplayDialog returns true for the first
                        // button, so "yes" enables auto-open.
                        bool enableAutoOpen = EditorUtility.DisplayDialog(
                            "🎉 欢迎使用盒子AR发布工具",
                            "欢迎使用 IxmeRen 盒子AR发布工具！\n\n是否每次启动 Unity 时自动打开此窗口？\n\n提示：您随时可以在【设置】标签页中修改此选项。",
                            "✅ 是的，每次自动打开",
                            "❌ 不需要，我会手动打开"
                        );

                        // The choice is saved whichever button was pressed. The non-first-import
                        // branch below and the Settings tab toggle both read this same key.
                        EditorPrefs.SetBool(AUTO_OPEN_KEY, enableAutoOpen);

                        // This only picks which confirmation goes to the console. The preference
                        // itself was already written on the line above.
                        if (enableAutoOpen)
                        {
                            Debug.Log("[盒子AR] ✅ 已启用：Unity 启动时自动打开发布工具");
                        }
                        else
                        {
                            // The log points to the menu path registered by the MenuItem attribute
                            // on ShowWindow, which stays the manual way to open the window.
                            Debug.Log("[盒子AR] ℹ️ 已禁用：Unity 启动时不会自动打开发布工具\n您可以通过菜单 Window → IxmeRen ARBox Publisher 手动打开");
                        }
                    };
                };
            }
            else
            {
                // 不是首次导入，根据设置决定是否自动打开
                if (EditorPrefs.GetBool(AUTO_OPEN_KEY, true))
                {
                    // This branch runs on every later load in which the key is true or was never
                    // written. InitializeOnLoad static constructors run again after each script
                    // reload, so the window is also brought forward after recompiles.
                    EditorApplication.delayCall += () =>
                    {
                        // ShowWindow reuses an existing instance, so repeated reloads do not stack
                        // duplicate windows.
                        ShowWindow();
                    };
                }
            }

        }

        // 窗口状态
        private string apiBaseUrl = "";
        /// <summary>
        /// apiBaseUrl and apiToken are only ever set from SecureConfig, in LoadSettings and
        /// ClearAllData, and never from the UI. The token goes out as the "token" form field with
        /// every login, connection test and upload.
        /// </summary>
        private string apiToken = "";
        private string username = "";
        /// <summary>
        /// The password is kept only in memory. SaveSettings does not store it, and Logout and
        /// ClearAllData blank it, so after a reload the field is empty even while isLoggedIn is
        /// still true.
        /// </summary>
        private string password = "";
        /// <summary>
        /// userId comes from the login response and is sent as user_id with each upload. It is the
        /// only per-user value the upload form carries besides the token.
        /// </summary>
        private string userId = "";
        private string userDisplayName = "";
        /// <summary>
        /// isLoggedIn is persisted and restored without contacting the server. It is the only gate
        /// on online publishing in DrawPublishTab.
        /// </summary>
        private bool isLoggedIn = false;

        // 当前发布参数
        private string projectName = "";
        private string projectDescription = "";
        /// <summary>
        /// The version is free text with no format check. It goes unchanged into the upload form,
        /// modeldata.json (escaped) and README.txt.
        /// </summary>
        private string projectVersion = "1.0.0";
        /// <summary>
        /// thumbnailPath is the file the upload actually reads. thumbnailTexture is only the
        /// preview. The picker, the capture and LoadSettings set them together, and clearing the
        /// cover empties both.
        /// </summary>
        private string thumbnailPath = "";
        private Texture2D thumbnailTexture;
        
        // UI状态
        private Vector2 scrollPosition;
        /// <summary>
        /// OnGUI shows a non-empty statusMessage below the scroll view. Coroutines overwrite it at
        /// each stage, so it always shows the latest step or error.
        /// </summary>
        private string statusMessage = "";
        /// <summary>
        /// Starter methods set isProcessing to true. A coroutine's own exit or CancelCurrentRequest
        /// sets it back to false. While it is true, the publish buttons are disabled and the login
        /// tab shows only a cancel button.
        /// </summary>
        private bool isProcessing = false;
        /// <summary>
        /// Only the login and connection-test coroutines park their request here, so
        /// CancelCurrentRequest can abort them. Upload and update requests live in local using
        /// blocks instead.
        /// </summary>
        private UnityWebRequest currentRequest = null;
        
        // 发布模式
        private PublishMode publishMode = PublishMode.OnlinePublish;
        /// <summary>
        /// localExportPath is used only in LocalPackage mode, as the folder that receives the final
        /// ZIP. An empty value blocks the export button.
        /// </summary>
        private string localExportPath = "";

        // 构建压缩模式
        private enum CompressionMode
        {
            /// <summary>
            /// The Gzip choice maps to WebGLCompressionFormat.Gzip in BuildWebGL.
            /// </summary>
            Gzip,               // Gzip压缩（推荐）
            /// <summary>
            /// Uncompressed maps to WebGLCompressionFormat.Disabled, and its name "Uncompressed" is
            /// what modeldata.json records as compressionFormat.
            /// </summary>
            Uncompressed        // 不压缩
        }

        /// <summary>
        /// The enum is persisted by ordinal, and LoadSettings defaults to 1, which is Uncompressed.
        /// Reordering the members would change the meaning of stored preferences.
        /// </summary>
        private CompressionMode compressionMode = CompressionMode.Uncompressed;
        /// <summary>
        /// In online mode DrawPublishTab sets this to true on every repaint, and SaveSettings
        /// persists that value. A later switch to local packaging therefore starts with encryption
        /// ticked.
        /// </summary>
        private bool enableEncryption = false; // 是否启用资源加密（默认关闭）

        // 插件当前版本
        private const string CURRENT_VERSION = "1.4.6";

        // 插件更新相关
        private bool isCheckingUpdate = false;
        /// <summary>
        /// Update state is separate from isProcessing. isCheckingUpdate and isDownloadingUpdate
        /// only gate the buttons on the Update tab, so a publish can run while an update check is
        /// in flight.
        /// </summary>
        private bool isDownloadingUpdate = false;
        /// <summary>
        /// Download progress runs from 0 to 1. It is copied from the request's progress each frame
        /// and drawn by EditorGUI.ProgressBar as a percentage.
        /// </summary>
        private float updateDownloadProgress = 0f;
        /// <summary>
        /// latestUpdateInfo stays null until a check parses successfully. Its version decides
        /// whether the download button is enabled, and its download_url is what gets fetched.
        /// </summary>
        private UpdateInfo latestUpdateInfo = null;
        private Vector2 updateScrollPosition;
        /// <summary>
        /// updateStatusMessage is shown only on the Update tab, apart from statusMessage, so update
        /// messages do not overwrite publish status.
        /// </summary>
        private string updateStatusMessage = "";

        // 版本历史相关
        private bool showVersionHistory = false;
        /// <summary>
        /// isLoadingVersionHistory blocks a second history request and the other update buttons
        /// while one is in flight.
        /// </summary>
        private bool isLoadingVersionHistory = false;
        /// <summary>
        /// versionHistoryList has two empty states. Null means the history was never fetched; an
        /// empty list means a fetch finished with no records or failed. Showing the panel fetches
        /// only while the list is null, so an earlier failure is not retried by toggling.
        /// </summary>
        private List<UpdateInfo> versionHistoryList = null;
        private Vector2 versionHistoryScrollPosition;
        
        // 发布模式枚举
        private enum PublishMode
        {
            OnlinePublish,      // 在线发布
            LocalPackage        // 本地打包
        }
        
        /// <summary>
        /// The Login tab is the default. A successful login switches the window to Publish.
        /// </summary>
        private Tab currentTab = Tab.Login;
        
        private enum ExportMode
        {
            FullWebGL,          // 完整WebGL应用（推荐）
            SceneDataOnly       // 仅场景数据
        }
        
        private enum Tab
        {
            Login,      // 登录
            Publish,    // 发布
            Settings,   // 设置
            Update      // 更新
        }

        /// <summary>
        /// 显示窗口
        /// </summary>
        [MenuItem("Window/IxmeRen ARBox Publisher")]
        public static void ShowWindow()
        {
            // GetWindow returns the open instance of this window type or creates one with the
            // given title. The minimum size keeps the 160-pixel cover column and the tab row
            // usable.
            WebGLPublisherWindow window = GetWindow<WebGLPublisherWindow>("IxmeRen发布器");
            window.minSize = new Vector2(450, 650);
            window.Show();
        }

        /// <summary>
        /// OnEnable runs when the window is created and again after each script reload. It
        /// re-registers the certificate callback and reloads all settings.
        /// </summary>
        void OnEnable()
        {
            // 仅接受通过系统验证的服务器证书
            System.Net.ServicePointManager.ServerCertificateValidationCallback =
                new System.Net.Security.RemoteCertificateValidationCallback(ValidateServerCertificate);
            
            // OnGUI reads these fields on its first frame, so loading has to happen here rather
            // than lazily.
            LoadSettings();
        }

        /// <summary>
        /// 验证服务器证书
        /// </summary>
        private static bool ValidateServerCertificate(
            object sender, 
            System.Security.Cryptography.X509Certificates.X509Certificate certificate, 
            System.Security.Cryptography.X509Certificates.X509Chain chain, 
            System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            // A certificate is accepted only when .NET reports no policy errors at all: no name
            // mismatch, no unavailable certificate and no chain error. The callback is set on the
            // process-wide ServicePointManager, so it affects every System.Net connection in the
            // editor.
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }

        /// <summary>
        /// OnDisable runs on close and before script reloads. Cancelling first aborts a pending
        /// login or test, and saving afterwards keeps the current inputs.
        /// </summary>
        void OnDisable()
        {
            // CancelCurrentRequest also resets isProcessing and sets a "cancelled" status, even
            // when nothing was pending.
            CancelCurrentRequest();
            SaveSettings();
        }

        private void OnGUI()
        {
            GUILayout.Space(10);
            
            // 标题
            GUIStyle titleStyle = new GUIStyle(GUI.skin.label);
            titleStyle.fontSize = 20;
            titleStyle.fontStyle = FontStyle.Bold;
            titleStyle.alignment = TextAnchor.MiddleCenter;
            GUILayout.Label("IxmeRen-盒子AR发布工具", titleStyle);

            GUIStyle subtitleStyle = new GUIStyle(GUI.skin.label);
            subtitleStyle.fontSize = 10;
            subtitleStyle.alignment = TextAnchor.MiddleCenter;
            subtitleStyle.normal.textColor = Color.gray;
            GUILayout.Label("打开方式：菜单栏 Window → IxmeRen ARBox Publisher", subtitleStyle);
            
            GUILayout.Space(10);
            
            // 账户信息
            if (isLoggedIn)
            {
                EditorGUILayout.HelpBox($"已登录: {userDisplayName}", MessageType.Info);
                if (GUILayout.Button("登出"))
                {
                    Logout();
                }
                GUILayout.Space(10);
            }
            
            // 选项卡
            GUILayout.BeginHorizontal();
            // Each toggle draws as a button and returns true while it is the active tab. The tabs
            // act like radio buttons because each condition reads currentTab after the earlier
            // toggles may have changed it, and clicking the active tab returns false, which leaves
            // it selected.
            if (GUILayout.Toggle(currentTab == Tab.Login, "登录", "Button", GUILayout.Height(30)))
                currentTab = Tab.Login;
            if (GUILayout.Toggle(currentTab == Tab.Publish, "发布", "Button", GUILayout.Height(30)))
                currentTab = Tab.Publish;
            if (GUILayout.Toggle(currentTab == Tab.Settings, "设置", "Button", GUILayout.Height(30)))
                currentTab = Tab.Settings;
            if (GUILayout.Toggle(currentTab == Tab.Update, "更新", "Button", GUILayout.Height(30)))
                currentTab = Tab.Update;
            GUILayout.EndHorizontal();
            
            GUILayout.Space(10);
            
            // 滚动面板
            scrollPosition = EditorGUILayout.BeginScrollView(scrollPosition);

            // Only one tab body is drawn per frame, inside the shared scroll view, so each Draw
            // method can assume it owns the whole area.
            switch (currentTab)
            {
                case Tab.Login:
                    DrawLoginTab();
                    break;
                case Tab.Publish:
                    DrawPublishTab();
                    break;
                case Tab.Settings:
                    DrawSettingsTab();
                    break;
                case Tab.Update:
                    DrawUpdateTab();
                    break;
            }

            EditorGUILayout.EndScrollView();
            
            // 状态消息
            if (!string.IsNullOrEmpty(statusMessage))
            {
                GUILayout.Space(10);
                // statusMessage sits outside the scroll view, so progress text stays visible
                // whichever tab is scrolled.
                EditorGUILayout.HelpBox(statusMessage, MessageType.None);
            }
        }
        
        /// <summary>
        /// 登录选项卡
        /// </summary>
        private void DrawLoginTab()
        {
            // The tab has two states that depend only on isLoggedIn. Nothing here checks that a
            // stored session is still accepted by the server.
            if (isLoggedIn)
            {
                // 已登录界面
                EditorGUILayout.HelpBox($"欢迎回来！{userDisplayName}", MessageType.Info);
                GUILayout.Space(10);
                
                // 用户信息卡片
                EditorGUILayout.LabelField("登录状态:", "已登录");
                EditorGUILayout.LabelField("用户名:", userDisplayName);
                GUILayout.Space(20);
                
                // 提示
                EditorGUILayout.HelpBox("您已经登录，可以前往发布标签页发布您的场景。", MessageType.None);
                
                GUILayout.Space(20);
                
                // 登出按钮
                GUI.backgroundColor = new Color(1f, 0.5f, 0.5f);
                // A confirmation dialog guards this logout. The small logout button in OnGUI's
                // header calls Logout without asking.
                if (GUILayout.Button("注销登录", GUILayout.Height(35)))
                {
                    if (EditorUtility.DisplayDialog("确认注销", "确定要注销当前账户吗？", "确定", "取消"))
                    {
                        Logout();
                    }
                }
                GUI.backgroundColor = Color.white;
            }
            else
            {
                // 未登录界面
                GUILayout.Label("登录到您的账户", EditorStyles.boldLabel);
                GUILayout.Space(10);

                EditorGUILayout.HelpBox("登录后直接发布应用到盒子AR平台", MessageType.None);

                GUILayout.Space(10);

                username = EditorGUILayout.TextField("用户名/邮箱:", username);
                password = EditorGUILayout.PasswordField("密码:", password);
                
                GUILayout.Space(10);
                
                // While isProcessing is true, the fields stay editable but the login button is
                // replaced by a cancel button. That button aborts the request held in
                // currentRequest.
                if (isProcessing)
                {
                    EditorGUILayout.HelpBox("正在登录，请稍候...", MessageType.Info);
                    GUILayout.Space(10);
                    
                    GUI.backgroundColor = new Color(1f, 0.7f, 0.5f);
                    if (GUILayout.Button("取消登录", GUILayout.Height(35)))
                    {
                        CancelCurrentRequest();
                    }
                    GUI.backgroundColor = Color.white;
                }
                else
                {
                    // Login is enabled only when both fields are non-empty. GUI.enabled is
                    // restored before the register button, so registration always stays clickable.
                    GUI.enabled = !string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password);
                    
                    GUI.backgroundColor = new Color(0.3f, 0.8f, 0.5f);
                    if (GUILayout.Button("登录", GUILayout.Height(35)))
                    {
                        // Login only starts the coroutine. The result arrives on later frames
                        // through statusMessage and isLoggedIn.
                        Login();
                    }
                    GUI.backgroundColor = Color.white;
                    
                    GUI.enabled = true;
                    GUILayout.Space(5);
                    
                    GUI.backgroundColor = new Color(0.3f, 0.6f, 0.9f);
                    if (GUILayout.Button("注册新账号", GUILayout.Height(30)))
                    {
                        Application.OpenURL("https://portal.example/");
                    }
                    GUI.backgroundColor = Color.white;
                }
            }
        }

        /// <summary>
        /// 发布选项卡
        /// </summary>
        private void DrawPublishTab()
        {
            GUILayout.Label("发布场景到WebGL", EditorStyles.boldLabel);
            GUILayout.Space(10);

            // 发布模式选择
            GUILayout.Label("发布模式:", EditorStyles.boldLabel);
            EditorGUILayout.BeginHorizontal();
            if (GUILayout.Toggle(publishMode == PublishMode.OnlinePublish, "在线发布", "Button", GUILayout.Height(30)))
            {
                publishMode = PublishMode.OnlinePublish;
            }
            if (GUILayout.Toggle(publishMode == PublishMode.LocalPackage, "本地打包", "Button", GUILayout.Height(30)))
            {
                publishMode = PublishMode.LocalPackage;
            }
            EditorGUILayout.EndHorizontal();
            GUILayout.Space(10);

            // 如果是在线发布模式但未登录，显示警告
            if (publishMode == PublishMode.OnlinePublish && !isLoggedIn)
            {
                // The early return hides every publish control, so an online publish cannot start
                // without isLoggedIn. Local packaging needs no login.
                EditorGUILayout.HelpBox("在线发布需要先登录。请切换到登录标签页登录账户，或选择本地打包模式。", MessageType.Warning);
                return;
            }

            // 当前场景信息
            Scene currentScene = UnityEngine.SceneManagement.SceneManager.GetActiveScene();
            // The scene shown is the active scene, which is also the only scene BuildWebGL puts
            // into the build.
            EditorGUILayout.LabelField("当前场景:", currentScene.name);
            EditorGUILayout.LabelField("场景路径:", currentScene.path);
            
            GUILayout.Space(10);
            
            // 项目信息输入
            projectName = EditorGUILayout.TextField("应用标题:", projectName);
            GUILayout.Label("应用介绍:");
            projectDescription = EditorGUILayout.TextArea(projectDescription, GUILayout.Height(100));
            GUILayout.Space(5);
            // projectName, projectDescription and projectVersion are bound directly to the fields,
            // so every keystroke updates the state that SaveSettings later stores.
            projectVersion = EditorGUILayout.TextField("版本号:", projectVersion);
            
            GUILayout.Space(10);

            // 构建压缩模式选择
            GUILayout.Label("构建压缩模式:", EditorStyles.boldLabel);
            EditorGUILayout.BeginHorizontal();
            // Same toggle-as-radio pattern as the tabs. The choice is applied to PlayerSettings
            // only for the duration of a build.
            if (GUILayout.Toggle(compressionMode == CompressionMode.Gzip, "Gzip压缩（推荐）", "Button", GUILayout.Height(25)))
            {
                compressionMode = CompressionMode.Gzip;
            }
            if (GUILayout.Toggle(compressionMode == CompressionMode.Uncompressed, "不压缩", "Button", GUILayout.Height(25)))
            {
                compressionMode = CompressionMode.Uncompressed;
            }
            EditorGUILayout.EndHorizontal();
            EditorGUILayout.HelpBox(
                compressionMode == CompressionMode.Gzip 
                    ? "Gzip压缩模式：文件体积更小，加载速度更快（推荐）" 
                    : "不压缩模式：文件较大，但某些服务器环境可能需要此模式",
                MessageType.Info);

            GUILayout.Space(10);

            // 资源加密选项
            if (publishMode == PublishMode.OnlinePublish)
            {
                // 在线发布时自动启用加密
                enableEncryption = true; // 自动启用
                // Encryption cannot be turned off for online publishing. The flag is forced to
                // true just above on every repaint of this tab.
                GUILayout.Label("资源保护:", EditorStyles.boldLabel);
                EditorGUILayout.HelpBox(
                    "在线发布到盒子AR平台会自动启用资源加密，Build文件夹中的资源文件(.data, .wasm等)将被AES-CBC加密，防止用户提取素材。",
                    MessageType.Info);
            }
            else
            {
                // 本地打包时显示选项，由用户决定
                GUILayout.Label("资源保护:", EditorStyles.boldLabel);
                // In local mode the checkbox value is kept as the user set it, and is persisted by
                // SaveSettings before the export starts.
                enableEncryption = EditorGUILayout.Toggle("启用资源加密", enableEncryption);
                
                EditorGUILayout.HelpBox(
                    enableEncryption
                        ? "已启用：Build文件夹中的资源文件(.data, .wasm等)将被AES-CBC加密，防止用户提取素材。前端会自动解密。"
                        : "⚠️ 警告：如果您计划将导出的包上传到盒子AR平台，必须勾选启用资源加密！否则资源将无保护。",
                    enableEncryption ? MessageType.Info : MessageType.Warning);
            }

            GUILayout.Space(10);

            // 根据发布模式显示不同内容
            if (publishMode == PublishMode.LocalPackage)
            {
                // 本地打包：选择导出文件夹
                GUILayout.Label("导出路径:", EditorStyles.boldLabel);
                EditorGUILayout.BeginHorizontal();
                EditorGUILayout.TextField(string.IsNullOrEmpty(localExportPath) ? "未选择" : localExportPath);
                if (GUILayout.Button("选择文件夹", GUILayout.Width(100)))
                {
                    // OpenFolderPanel returns an empty string when cancelled, so the previous path
                    // is kept.
                    string path = EditorUtility.OpenFolderPanel("选择导出文件夹", "", "");
                    if (!string.IsNullOrEmpty(path))
                    {
                        localExportPath = path;
                    }
                }
                EditorGUILayout.EndHorizontal();
                GUILayout.Space(10);

                if (string.IsNullOrEmpty(localExportPath))
                {
                    EditorGUILayout.HelpBox("请选择导出文件夹", MessageType.Warning);
                }
            }

            // 封面选择（仅在线发布模式显示）
            if (publishMode == PublishMode.OnlinePublish)
            {
                GUILayout.Label("封面图片:", EditorStyles.boldLabel);
                EditorGUILayout.BeginHorizontal();
                
                // 左侧按钮区域
                EditorGUILayout.BeginVertical(GUILayout.Width(160));
                
                // 截取按钮
                GUI.backgroundColor = new Color(0.3f, 0.8f, 0.5f);
                if (GUILayout.Button("📷 截取Game窗口", GUILayout.Height(35)))
                {
                    CaptureGameView();
                }
                GUI.backgroundColor = Color.white;
                
                GUILayout.Space(5);
                
                // 选择按钮
                if (GUILayout.Button("📁 选择封面图片", GUILayout.Height(30)))
                {
                    // An empty result means the dialog was cancelled, and nothing changes.
                    string path = EditorUtility.OpenFilePanel("选择封面图片", "", "png,jpg,jpeg");
                    if (!string.IsNullOrEmpty(path))
                    {
                        // 加载图片并自动裁剪到 800x525
                        try
                        {
                            byte[] imageData = File.ReadAllBytes(path);
                            Texture2D sourceTexture = new Texture2D(2, 2);
                            // The 2x2 size is only a placeholder. LoadImage resizes the texture to
                            // the decoded image's dimensions, and the result is readable, which
                            // GetPixels in ResizeAndCropTexture needs.
                            sourceTexture.LoadImage(imageData);

                            // 自动裁剪到 800x525（保持宽高比）
                            thumbnailTexture = ResizeAndCropTexture(sourceTexture);

                            // 如果原始图片已经是 800x525，直接使用原文件
                            if (sourceTexture.width == 800 && sourceTexture.height == 525)
                            {
                                // At exactly 800x525, ResizeAndCropTexture returned the source
                                // itself, so the original file can be uploaded as is. Any other
                                // size is cropped and written as a PNG named with a timestamp in
                                // the system temp folder, and that file becomes thumbnailPath.
                                thumbnailPath = path;
                                statusMessage = $"✅ 图片尺寸正确 (800x525)";
                            }
                            else
                            {
                                // 保存裁剪后的图片到临时目录
                                string tempPath = Path.Combine(Path.GetTempPath(), $"IxmeRen_Cropped_{System.DateTime.Now:yyyyMMdd_HHmmss}.png");
                                byte[] croppedImageData = thumbnailTexture.EncodeToPNG();
                                File.WriteAllBytes(tempPath, croppedImageData);
                                thumbnailPath = tempPath;
                                statusMessage = $"✅ 图片已自动裁剪到 800x525";
                                Debug.Log($"封面图片已裁剪：{sourceTexture.width}x{sourceTexture.height} → 800x525");
                            }

                            // 销毁原始纹理
                            if (sourceTexture != thumbnailTexture)
                            {
                                // The source is destroyed only when a new texture replaced it.
                                // When they are the same object, it is the preview texture and
                                // must survive.
                                DestroyImmediate(sourceTexture);
                            }
                        }
                        catch (System.Exception e)
                        {
                            // Read, decode and write errors land here. The previous cover stays in
                            // place because thumbnailPath and thumbnailTexture are only assigned
                            // on the success path.
                            EditorUtility.DisplayDialog("加载失败", $"加载图片时发生错误：{e.Message}", "确定");
                            Debug.LogError($"加载封面图片失败：{e}");
                        }
                    }
                }
                
                // 清除按钮
                if (thumbnailTexture != null && GUILayout.Button("🗑️ 清除封面", GUILayout.Height(25)))
                {
                    // An empty thumbnailPath makes UploadSceneData skip both cover fields, so a
                    // cleared cover uploads none.
                    thumbnailPath = "";
                    thumbnailTexture = null;
                }
                
                EditorGUILayout.EndVertical();
                
                GUILayout.Space(10);
                
                // 右侧预览区域
                if (thumbnailTexture != null)
                {
                    // 显示预览
                    EditorGUI.DrawPreviewTexture(
                        GUILayoutUtility.GetRect(160, 120, GUILayout.Width(160), GUILayout.Height(120)),
                        thumbnailTexture, null, ScaleMode.ScaleToFit);
                    GUILayout.Space(5);
                    // 显示信息
                    GUIStyle infoStyle = new GUIStyle(GUI.skin.label);
                    infoStyle.fontSize = 9;
                    infoStyle.normal.textColor = Color.gray;
                    infoStyle.alignment = TextAnchor.MiddleCenter;
                    // The label shows the texture's real size. After a picker load, a capture or a
                    // reload of a non-matching file, that size is 800x525.
                    GUILayout.Label($"{thumbnailTexture.width}x{thumbnailTexture.height}", infoStyle);
                }
                else
                {
                    // 未选择图片时显示占位符
                    Rect previewRect = GUILayoutUtility.GetRect(160, 120, GUILayout.Width(160), GUILayout.Height(120));
                    // The placeholder keeps the same 160x120 rectangle as the preview, so the
                    // layout does not jump when a cover is set.
                    GUI.Box(previewRect, "");
                    GUIStyle labelStyle = new GUIStyle(GUI.skin.label);
                    labelStyle.alignment = TextAnchor.MiddleCenter;
                    labelStyle.normal.textColor = Color.gray;
                    labelStyle.wordWrap = true;
                    GUI.Label(previewRect, "点击左侧按钮\n截取或选择封面", labelStyle);
                }
                
                EditorGUILayout.EndHorizontal();
                
                // 提示信息
                GUILayout.Space(5);
                EditorGUILayout.HelpBox(
                    "💡 提示：\n" +
                    "• 点击「截取Game窗口」可自动获取场景预览\n" +
                    "• 所有图片将自动调整为标准尺寸 (800x525)",
                    MessageType.Info);
            }

            GUILayout.Space(10);

            // 发布按钮
            if (string.IsNullOrEmpty(projectName))
            {
                // Only the first missing field gets a warning. A missing description is reported
                // only after the title is filled in.
                EditorGUILayout.HelpBox("请输入应用标题", MessageType.Warning);
            }
            else if (string.IsNullOrEmpty(projectDescription))
            {
                EditorGUILayout.HelpBox("请输入应用介绍", MessageType.Warning);
            }

            if (publishMode == PublishMode.LocalPackage && string.IsNullOrEmpty(localExportPath))
            {
                EditorGUILayout.HelpBox("请选择导出文件夹", MessageType.Warning);
            }

            // canPublish combines "not busy" with a non-empty title and description. Local mode
            // also needs an export folder; online mode adds nothing, because login was checked by
            // the early return.
            bool canPublish = !isProcessing && !string.IsNullOrEmpty(projectName) && !string.IsNullOrEmpty(projectDescription);

            if (publishMode == PublishMode.LocalPackage)
            {
                canPublish = canPublish && !string.IsNullOrEmpty(localExportPath);
                // GUI.enabled disables the button for this draw only, and is switched back on
                // right after it so the rest of the tab stays interactive.
                GUI.enabled = canPublish;
                GUI.backgroundColor = new Color(0.4f, 0.7f, 0.9f);
                if (GUILayout.Button("导出到本地", GUILayout.Height(40)))
                {
                    ExportToLocal();
                }
                GUI.backgroundColor = Color.white;
                GUI.enabled = true;
            }
            else
            {
                GUI.enabled = canPublish;
                GUI.backgroundColor = new Color(0.3f, 0.8f, 0.5f);
                if (GUILayout.Button("发布到盒子AR平台", GUILayout.Height(40)))
                {
                    // The cover is optional here. UploadSceneData sends it only when thumbnailPath
                    // points to an existing file.
                    ExportAndUploadScene();
                }
                GUI.backgroundColor = Color.white;
                GUI.enabled = true;
            }

            if (isProcessing)
            {
                EditorGUILayout.HelpBox("正在处理...", MessageType.Info);
            }

            GUILayout.Space(10);

            // 使用说明
            if (publishMode == PublishMode.LocalPackage)
            {
                EditorGUILayout.HelpBox("本地打包模式：将场景导出为ZIP文件，包含所有模型、纹理和材质数据。可用于本地查看或手动上传。", MessageType.Info);
            }
            else
            {
                EditorGUILayout.HelpBox("在线发布模式：导出场景数据并直接上传到盒子AR平台。上传成功后可立即在线查看。", MessageType.Info);
            }
        }
        
        /// <summary>
        /// 设置选项卡
        /// </summary>
        private void DrawSettingsTab()
        {
            GUILayout.Label("插件设置", EditorStyles.boldLabel);
            GUILayout.Space(10);

            EditorGUILayout.HelpBox("✅ 插件已正确配置，可以直接使用。", MessageType.Info);

            GUILayout.Space(20);

            // 启动设置
            GUILayout.Label("启动设置", EditorStyles.boldLabel);
            GUILayout.Space(5);

            EditorGUILayout.BeginVertical("box");

            // The preference is read on every repaint and written only when the toggle value
            // differs, so merely opening the tab writes nothing.
            bool currentAutoOpen = EditorPrefs.GetBool(AUTO_OPEN_KEY, true);
            bool newAutoOpen = EditorGUILayout.ToggleLeft("🚀 Unity 启动时自动打开此窗口", currentAutoOpen);

            if (newAutoOpen != currentAutoOpen)
            {
                EditorPrefs.SetBool(AUTO_OPEN_KEY, newAutoOpen);
                if (newAutoOpen)
                {
                    Debug.Log("[盒子AR] 已启用：Unity 启动时自动打开发布工具");
                }
                else
                {
                    Debug.Log("[盒子AR] 已禁用：Unity 启动时不再自动打开发布工具");
                }
            }

            GUIStyle settingsHintStyle = new GUIStyle(EditorStyles.helpBox);
            settingsHintStyle.fontSize = 10;
            settingsHintStyle.normal.textColor = new Color(0.4f, 0.4f, 0.4f);
            EditorGUILayout.LabelField("提示：关闭后可通过菜单 Window → IxmeRen ARBox Publisher 手动打开", settingsHintStyle);

            EditorGUILayout.EndVertical();

            GUILayout.Space(20);

            // 账户
            GUILayout.Label("账户", EditorStyles.boldLabel);
            GUILayout.Space(5);
            if (GUILayout.Button("打开注册页面", GUILayout.Height(30)))
            {
                Application.OpenURL("https://portal.example/");
            }
            if (GUILayout.Button("测试连接", GUILayout.Height(30)))
            {
                // TestConnection shares currentRequest and isProcessing with login, so starting
                // one while the other runs replaces the stored request.
                TestConnection();
            }
            
            GUILayout.Space(20);
            
            // 关于
            GUILayout.Label("关于", EditorStyles.boldLabel);
            GUILayout.Space(5);

            // 插件和版本信息
            EditorGUILayout.BeginVertical("box");

            EditorGUILayout.LabelField("插件名称:", "IxmeRen 盒子AR发布工具");
            EditorGUILayout.LabelField("插件版本:", CURRENT_VERSION);

            GUILayout.Space(5);

            string unityVersion = Application.unityVersion;
            EditorGUILayout.LabelField("Unity 版本:", unityVersion);

            // 检查Unity版本兼容性
            string compatMessage;
            // The out message is filled on every path, including parse failures, so it can be
            // shown as is.
            bool isCompatible = CheckUnityVersionCompatibility(out compatMessage);

            GUILayout.Space(3);
            if (isCompatible)
            {
                EditorGUILayout.HelpBox("✅ " + compatMessage, MessageType.Info);
            }
            else
            {
                EditorGUILayout.HelpBox("⚠️ " + compatMessage, MessageType.Warning);
            }

            EditorGUILayout.EndVertical();
            
            GUILayout.Space(20);
            
            // 数据管理
            GUILayout.Label("数据管理", EditorStyles.boldLabel);
            GUILayout.Space(5);
            GUI.backgroundColor = new Color(1f, 0.7f, 0.5f);
            if (GUILayout.Button("清除所有数据", GUILayout.Height(30)))
            {
                if (EditorUtility.DisplayDialog("确认", "确定要清除所有登录信息和设置吗？", "确定", "取消"))
                {
                    // ClearAllData resets both the stored keys and the in-memory fields. Its
                    // effect shows on the next repaint without reopening the window.
                    ClearAllData();
                }
            }
            GUI.backgroundColor = Color.white;
        }

        /// <summary>
        /// 取消当前请求
        /// </summary>
        private void CancelCurrentRequest()
        {
            // Abort makes the pending operation finish on its next check. The waiting coroutine
            // then sees currentRequest as null and exits early without reading a disposed request.
            if (currentRequest != null)
            {
                currentRequest.Abort();
                currentRequest.Dispose();
                currentRequest = null;
            }
            // isProcessing is reset even when there was no request to abort, so this call also
            // re-enables the buttons.
            isProcessing = false;
            statusMessage = "操作已取消";
            Debug.Log("用户取消了当前操作");
        }

        /// <summary>
        /// 测试API连接
        /// </summary>
        private void TestConnection()
        {
            // isProcessing is set before the coroutine starts, so the login button is disabled
            // from the very next repaint.
            isProcessing = true;
            statusMessage = "正在测试连接...";

            EditorCoroutineUtility.StartCoroutine(
                TestConnectionCoroutine(),
                this
            );
        }

        /// <summary>
        /// 测试连接协程
        /// </summary>
        private IEnumerator TestConnectionCoroutine()
        {
            // TrimEnd removes trailing slashes from the base, so a route that begins with a slash
            // is not doubled when the two are joined.
            string baseUrl = apiBaseUrl.TrimEnd('/');
            string loginRoute = SecureConfig.GetLoginRoute(); // 使用加密的端点
            string testUrl = baseUrl + loginRoute;
            Debug.Log($"正在测试连接: {ObfuscateForLog(testUrl)}");

            // 尝试发送一个简单的POST请求来测试连接
            List<IMultipartFormSection> formData = new List<IMultipartFormSection>();
            // The probe posts placeholder credentials to the real login route. It checks whether
            // the endpoint answers, not whether any account works.
            formData.Add(new MultipartFormDataSection("token", apiToken));
            formData.Add(new MultipartFormDataSection("user_name", "test_connection"));
            formData.Add(new MultipartFormDataSection("user_password", "test"));

            currentRequest = UnityWebRequest.Post(testUrl, formData);
            // A ten-second timeout keeps the probe short. A timeout ends with response code 0,
            // which the check below treats as a failure.
            currentRequest.timeout = 10; // 10秒超时

            UnityWebRequestAsyncOperation asyncOp = currentRequest.SendWebRequest();

            // 等待响应
            while (!asyncOp.isDone)
            {
                yield return null;
            }

            // A null here means CancelCurrentRequest ran during the wait and already disposed the
            // request.
            if (currentRequest == null)
            {
                isProcessing = false;
                yield break;
            }

            UnityWebRequest www = currentRequest;
            Debug.Log($"Test completed. Result: {www.result}, ResponseCode: {www.responseCode}");

            // 判断结果
            if (www.responseCode == 404 || www.responseCode == 0)
            {
                // Only 404 and 0 count as failure. Code 0 means no HTTP reply at all, from DNS,
                // network, timeout or abort. Any other code, such as 401 or 500, shows the server
                // answered and is reported as success.
                statusMessage = $"连接失败: {www.error} (Code: {www.responseCode})";
                Debug.LogError($"Connection test failed: {www.result} - {www.error}");
                Debug.LogError($"HTTP Code: {www.responseCode}");
                if (www.responseCode == 404)
                {
                    Debug.LogError("API 端点不存在，请检查服务器配置");
                }
                else if (www.responseCode == 0)
                {
                    Debug.LogError("网络错误或超时，请检查网络连接和服务器地址");
                }
            }
            else
            {
                statusMessage = $"✅ 连接成功！服务器响应正常";
                Debug.Log($"✅ 连接成功！服务器响应正常");
                // The body is logged raw here. Unlike the login error path, it does not go through
                // FilterSensitiveResponse.
                if (!string.IsNullOrEmpty(www.downloadHandler.text))
                {
                    Debug.Log($"Response: {www.downloadHandler.text}");
                }
            }

            // The reference is cleared so a later CancelCurrentRequest does not abort a finished
            // request.
            currentRequest = null;
            isProcessing = false;
        }

        /// <summary>
        /// 登录
        /// </summary>
        private void Login()
        {
            isProcessing = true;
            // The status text is set before the coroutine's first step, so it shows on the next
            // repaint.
            statusMessage = "正在登录...";

            EditorCoroutineUtility.StartCoroutine(
                LoginCoroutine(),
                this
            );
        }

        /// <summary>
        /// 登录协程
        /// </summary>
        private IEnumerator LoginCoroutine()
        {
            string baseUrl = apiBaseUrl.TrimEnd('/');
            string loginRoute = SecureConfig.GetLoginRoute(); // 使用加密的端点
            // The URL is built the same way as in TestConnectionCoroutine, so a successful test
            // shows that this exact URL answers.
            string loginUrl = baseUrl + loginRoute;

            List<IMultipartFormSection> formData = new List<IMultipartFormSection>();
            formData.Add(new MultipartFormDataSection("token", apiToken));
            formData.Add(new MultipartFormDataSection("user_name", username));
            formData.Add(new MultipartFormDataSection("user_password", password));

            currentRequest = UnityWebRequest.Post(loginUrl, formData);
            // Login allows thirty seconds, longer than the ten-second connection test.
            currentRequest.timeout = 30; // 30秒超时

            // Only the user name is logged. The password goes solely into the form data.
            Debug.Log($"用户名: {username}");

            UnityWebRequestAsyncOperation asyncOp = currentRequest.SendWebRequest();

            // 等待响应
            while (!asyncOp.isDone)
            {
                yield return null;
            }

            // After a cancel, the request was already disposed by CancelCurrentRequest, so this
            // coroutine must not touch it again.
            if (currentRequest == null)
            {
                isProcessing = false;
                yield break;
            }
            
            UnityWebRequest www = currentRequest;

            // Result.Success means the transport worked and the HTTP status was not an error. A
            // 4xx or 5xx reply goes to the else branch as a protocol error, with its body shown.
            if (www.result == UnityWebRequest.Result.Success)
            {
                string responseText = www.downloadHandler.text;

                try
                {
                    // JsonUtility fills only fields it recognises and leaves the rest at their
                    // defaults. A body without "success": true therefore falls into the failure
                    // message, not the exception handler.
                    LoginResponse response = JsonUtility.FromJson<LoginResponse>(responseText);

                    if (response != null && response.success)
                    {
                        // Only these in-memory fields mark the session. The server keeps no
                        // session token here; later uploads identify the user by user_id and the
                        // API token.
                        isLoggedIn = true;
                        userId = response.user_id;
                        userDisplayName = response.display_name;
                        statusMessage = "登录成功！";

                        // 自动切换到发布标签页
                        currentTab = Tab.Publish;

                        // Saving right away persists isLoggedIn, userId and the display name, so
                        // the session survives a reload. The password is not among the saved keys.
                        SaveSettings();
                    }
                    else
                    {
                        // A null response, such as from an empty body, falls back to the
                        // unknown-error text through the null-conditional.
                        statusMessage = $"登录失败: {response?.message ?? "未知错误"}";
                        Debug.LogError(statusMessage);
                    }
                }
                catch (Exception e)
                {
                    statusMessage = $"登录失败: 解析响应错误 - {e.Message}";
                    // Before logging, FilterSensitiveResponse replaces any user_password value in
                    // the body with asterisks.
                    Debug.LogError($"解析登录响应失败: {e.Message}\n响应: {FilterSensitiveResponse(responseText)}");
                }
            }
            else
            {
                // 更详细的错误信息
                string errorDetails = $"登录失败\n错误类型: {www.result}\n错误信息: {www.error}\nHTTP Code: {www.responseCode}";
                if (www.downloadHandler != null && !string.IsNullOrEmpty(www.downloadHandler.text))
                {
                    errorDetails += $"\n服务器响应: {www.downloadHandler.text}";
                }
                else
                {
                    errorDetails += "\n服务器响应: (空)";
                }

                // 添加常见问题诊断
                if (www.responseCode == 0)
                {
                    // Response code 0 means no HTTP exchange took place, so the message lists
                    // network-side causes and then tries a DNS lookup to tell name failures from
                    // others.
                    errorDetails += "\n\n可能原因:";
                    errorDetails += "\n1. 网络连接问题 - 检查网络设置";
                    errorDetails += "\n2. DNS解析失败 - 尝试ping portal.example";
                    errorDetails += "\n3. 防火墙/杀毒软件阻止 - 检查防火墙设置";
                    errorDetails += "\n4. Unity编辑器网络限制 - 尝试在浏览器中访问API";
                    errorDetails += "\n5. 代理设置问题 - 检查系统代理配置";

                    // 尝试DNS解析测试
                    try
                    {
                        // The host comes from the same login URL. The lookup runs synchronously on
                        // the editor thread, and its addresses or its error are added to the
                        // message.
                        string host = new Uri(loginUrl).Host;
                        var addresses = System.Net.Dns.GetHostAddresses(host);
                        errorDetails += $"\n\nDNS解析成功: {host} -> {string.Join(", ", addresses.Select(a => a.ToString()))}";
                    }
                    catch (Exception dnsEx)
                    {
                        errorDetails += $"\n\nDNS解析失败: {dnsEx.Message}";
                    }
                }

                // The full diagnosis goes into statusMessage, which OnGUI shows in a help box
                // under the tabs.
                statusMessage = errorDetails;
                // The request is disposed and cleared here because this branch exits early, before
                // the shared cleanup at the end.
                if (currentRequest != null)
                {
                    currentRequest.Dispose();
                    currentRequest = null;
                }
                isProcessing = false;
                yield break;
            }

            // Both the success and the parse-failure paths reach this shared cleanup.
            if (currentRequest != null)
            {
                currentRequest.Dispose();
                currentRequest = null;
            }
            isProcessing = false;
        }
        
        /// <summary>
        /// 登出
        /// </summary>
        private void Logout()
        {
            // Cancelling first stops a login still in flight from setting isLoggedIn again after
            // logout. The cancel status is then replaced by the logout message.
            CancelCurrentRequest();
            isLoggedIn = false;
            userId = "";
            userDisplayName = "";
            password = "";
            // SaveSettings writes the cleared user fields, so the logged-out state survives a
            // reload.
            SaveSettings();
            
            statusMessage = "已成功注销";
            Debug.Log("用户已注销");
        }

        /// <summary>
        /// 导出到本地
        /// </summary>
        private void ExportToLocal()
        {
            // Inputs are saved before the build starts, so a crash or domain reload during
            // BuildPlayer does not lose them.
            SaveSettings();

            isProcessing = true;
            statusMessage = "正在导出场景到本地...";

            EditorCoroutineUtility.StartCoroutine(
                ExportToLocalCoroutine(),
                this
            );
        }

        /// <summary>
        /// 导出到本地协程
        /// </summary>
        private IEnumerator ExportToLocalCoroutine()
        {
            // 1. 清理并创建临时构建目录
            string tempBuildPath = Path.Combine(Application.temporaryCachePath, "WebGLBuild");
            // The folder name is fixed, so each local export deletes the previous build output
            // before building. The upload path uses separate "_Upload" folders and does not
            // collide with it.
            if (Directory.Exists(tempBuildPath))
            {
                Directory.Delete(tempBuildPath, true);
            }
            Directory.CreateDirectory(tempBuildPath);

            // 2. 构建WebGL
            statusMessage = "正在构建WebGL应用...";
            // Yielding once lets the window repaint the status text before BuildWebGL blocks the
            // editor for the whole build.
            yield return null;

            var buildReport = BuildWebGL(tempBuildPath);
            // A null report means BuildWebGL found no saved scene or caught an exception. Either
            // way the half-built temp folder is deleted.
            if (buildReport == null || buildReport.summary.result != BuildResult.Succeeded)
            {
                statusMessage = "WebGL构建失败";
                isProcessing = false;

                // 清理临时目录
                if (Directory.Exists(tempBuildPath))
                {
                    Directory.Delete(tempBuildPath, true);
                }

                yield break;
            }

            statusMessage = "WebGL构建成功，正在处理文件...";
            yield return null;

            // 3. 创建临时导出目录
            string tempExportPath = Path.Combine(Application.temporaryCachePath, "WebGLExport");
            if (Directory.Exists(tempExportPath))
            {
                Directory.Delete(tempExportPath, true);
            }
            Directory.CreateDirectory(tempExportPath);

            // 4. 提取必要的WebGL文件
            statusMessage = "正在提取数据文件...";
            yield return null;

            // Extraction copies from the build folder into the export folder and, when enabled,
            // encrypts only the copy, so the raw build output stays untouched until deleted below.
            bool extractSuccess = ExtractWebGLData(tempBuildPath, tempExportPath);
            if (!extractSuccess)
            {
                statusMessage = "数据提取失败";
                isProcessing = false;

                // 清理临时目录
                if (Directory.Exists(tempBuildPath))
                {
                    Directory.Delete(tempBuildPath, true);
                }
                if (Directory.Exists(tempExportPath))
                {
                    Directory.Delete(tempExportPath, true);
                }

                yield break;
            }

            // 5. 创建说明文件
            statusMessage = "正在生成说明文件...";
            yield return null;
            // The README goes into the same export folder, so it ends up in the ZIP next to
            // modeldata.json.
            CreateReadmeFile(tempExportPath);

            // 6. 压缩文件
            statusMessage = "正在压缩文件...";
            yield return null;

            string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            // The ZIP name is the sanitized title, an underscore and a local timestamp to the
            // second. An empty title becomes "unnamed".
            string exportZipName = SanitizeFileName(projectName) + "_" + timestamp + ".zip";
            string exportZipPath = Path.Combine(localExportPath, exportZipName);

            // 避免文件名冲突
            int counter = 1;
            // Two exports in the same second would collide, so a counter is added. If
            // name_stamp.zip exists, name_stamp_1.zip is tried, then _2, and so on, until one is
            // free.
            while (File.Exists(exportZipPath))
            {
                exportZipName = SanitizeFileName(projectName) + "_" + timestamp + $"_{counter}.zip";
                exportZipPath = Path.Combine(localExportPath, exportZipName);
                counter++;
            }

            try
            {
                // Only the compression and the dialog after it are inside this try. Errors thrown
                // earlier by the build, extraction or README steps are not caught here.
                ZipUtility.CompressDirectory(tempExportPath, exportZipPath);

                FileInfo fileInfo = new FileInfo(exportZipPath);
                // The size is read from the finished ZIP and formatted with FormatFileSize, for
                // example 5242880 bytes as "5 MB".
                string fileSize = FormatFileSize(fileInfo.Length);

                // Both temp folders are deleted before the dialog, so they do not stay on disk
                // while the modal waits.
                statusMessage = $"导出成功！文件已保存到: {exportZipPath}";

                // 清理临时目录
                if (Directory.Exists(tempBuildPath))
                {
                    Directory.Delete(tempBuildPath, true);
                }
                if (Directory.Exists(tempExportPath))
                {
                    Directory.Delete(tempExportPath, true);
                }

                // 询问是否打开文件夹
                bool shouldOpenFolder = EditorUtility.DisplayDialog(
                    "导出成功",
                    $"WebGL应用已成功导出到本地！\n\n文件名: {exportZipName}\n文件大小: {fileSize}\n保存路径: {localExportPath}\n\n包含内容：\n- Build文件夹（编译后的数据和资源）\n- StreamingAssets文件夹（如果存在）\n- 配置文件和说明文档\n\n是否打开文件所在文件夹？",
                    "打开文件夹",
                    "关闭"
                );

                if (shouldOpenFolder)
                {
                    // RevealInFinder opens the platform file browser with the ZIP selected.
                    EditorUtility.RevealInFinder(exportZipPath);
                }

                Debug.Log($"WebGL应用导出成功: {exportZipPath} ({fileSize})");
            }
            catch (Exception e)
            {
                // When compression fails, both temp folders are removed here as well. A partial
                // ZIP, if one was written, is left in the export folder.
                statusMessage = $"压缩文件失败: {e.Message}";
                Debug.LogError($"压缩失败: {e.Message}\n{e.StackTrace}");

                // 清理临时目录
                if (Directory.Exists(tempBuildPath))
                {
                    Directory.Delete(tempBuildPath, true);
                }
                if (Directory.Exists(tempExportPath))
                {
                    Directory.Delete(tempExportPath, true);
                }
            }

            // Every exit of this coroutine clears isProcessing. The early exits do it inside their
            // own branches.
            isProcessing = false;
        }

        /// <summary>
        /// 确保当前平台是 WebGL，并且启用了 WebGL 图形 API
        /// </summary>
        private void EnsureWebGLPlatformSettings()
        {
            // 1. 检查当前构建平台
            BuildTarget currentTarget = EditorUserBuildSettings.activeBuildTarget;
            // Switching the active build target can make the editor reimport assets for WebGL. On
            // a project that is not yet on WebGL, the first publish therefore takes longer.
            if (currentTarget != BuildTarget.WebGL)
            {
                Debug.Log($"[盒子AR] 当前平台：{currentTarget}，正在切换到 WebGL 平台...");

                // 切换到 WebGL 平台
                EditorUserBuildSettings.SwitchActiveBuildTarget(
                    BuildTargetGroup.WebGL,
                    BuildTarget.WebGL
                );

                Debug.Log("[盒子AR] ✅ 已切换到 WebGL 平台");
            }
            else
            {
                Debug.Log("[盒子AR] ✅ 当前已是 WebGL 平台");
            }

            // 2. 关闭 Auto Graphics API（如果启用）
            if (PlayerSettings.GetUseDefaultGraphicsAPIs(BuildTarget.WebGL))
            {
                Debug.Log("[盒子AR] 正在关闭 Auto Graphics API...");
                // While default graphics APIs are on, the explicit list is ignored. Turning them
                // off makes the list set below the one that takes effect.
                PlayerSettings.SetUseDefaultGraphicsAPIs(BuildTarget.WebGL, false);
                Debug.Log("[盒子AR] ✅ 已关闭 Auto Graphics API");
            }

            // 3. 检查并添加所需的图形 API
            GraphicsDeviceType[] currentAPIs = PlayerSettings.GetGraphicsAPIs(BuildTarget.WebGL);
            // This code treats OpenGLES3 as the WebGL 2.0 entry. Contains comes from System.Linq
            // on the array.
            bool hasWebGL2 = currentAPIs.Contains(GraphicsDeviceType.OpenGLES3);

            if (!hasWebGL2)
            {
                Debug.Log("[盒子AR] 正在添加 WebGL 2.0 支持...");

                // 创建新的 API 列表，将 WebGL 2.0 添加到第一位（推荐）
                List<GraphicsDeviceType> newAPIs = new List<GraphicsDeviceType>();
                // WebGL 2.0 is put first and the existing APIs follow in their old order without
                // duplicates. For example, [OpenGLES2] becomes [OpenGLES3, OpenGLES2].
                newAPIs.Add(GraphicsDeviceType.OpenGLES3);  // WebGL 2.0 作为首选

                // 保留原有的 API
                foreach (var api in currentAPIs)
                {
                    if (api != GraphicsDeviceType.OpenGLES3)
                    {
                        newAPIs.Add(api);
                    }
                }

                // This changes the project's PlayerSettings permanently, not just for this build.
                // It is saved to disk by the SaveAssets call at the end of the method.
                PlayerSettings.SetGraphicsAPIs(BuildTarget.WebGL, newAPIs.ToArray());

                Debug.Log("[盒子AR] ✅ 已添加 WebGL 2.0，当前 Graphics API 列表：");
                foreach (var api in newAPIs)
                {
                    Debug.Log($"   - {api}");
                }
            }
            else
            {
                Debug.Log("[盒子AR] ✅ 已包含 WebGL 2.0 支持");
                Debug.Log("[盒子AR] 当前 Graphics API 列表：");
                foreach (var api in currentAPIs)
                {
                    Debug.Log($"   - {api}");
                }
            }

            // 4. 保存设置
            AssetDatabase.SaveAssets();
        }

        /// <summary>
        /// 构建WebGL应用
        /// </summary>
        private BuildReport BuildWebGL(string buildPath)
        {
            try
            {
                // BuildWebGL is synchronous. The calling coroutine cannot yield while it runs,
                // which is why the callers yield once just before calling it.
                Debug.Log($"开始构建WebGL应用到: {buildPath}");
                Debug.Log($"压缩模式: {compressionMode}");

                // ⚠️ 确保平台设置正确
                EnsureWebGLPlatformSettings();

                // 获取当前场景
                string scenePath = UnityEngine.SceneManagement.SceneManager.GetActiveScene().path;
                // A scene that was never saved has an empty path, and BuildPlayer needs a scene
                // path. Null is returned, which callers report as a build failure.
                if (string.IsNullOrEmpty(scenePath))
                {
                    Debug.LogError("当前场景未保存，无法构建");
                    return null;
                }

                // 获取并保存原始压缩设置
                WebGLCompressionFormat originalCompression = PlayerSettings.WebGL.compressionFormat;

                // 根据选择的模式设置压缩格式
                if (compressionMode == CompressionMode.Gzip)
                {
                    // The project's own compression format was stored just above and is put back
                    // right after BuildPlayer returns, so the choice applies only to this build.
                    PlayerSettings.WebGL.compressionFormat = WebGLCompressionFormat.Gzip;
                    Debug.Log("已设置WebGL压缩格式为: Gzip");
                }
                else
                {
                    PlayerSettings.WebGL.compressionFormat = WebGLCompressionFormat.Disabled;
                    Debug.Log("已设置WebGL压缩格式为: 不压缩");
                }

                // 构建选项
                BuildPlayerOptions buildOptions = new BuildPlayerOptions
                {
                    scenes = new[] { scenePath },
                    locationPathName = buildPath,
                    target = BuildTarget.WebGL,
                    options = BuildOptions.None
                };

                // 执行构建
                BuildReport report = BuildPipeline.BuildPlayer(buildOptions);

                // 恢复原始压缩设置
                PlayerSettings.WebGL.compressionFormat = originalCompression;

                // 返回BuildReport
                {
                    // The report is inspected after the compression setting has been restored, so
                    // both the success and the failure path leave the project format as it was.
                    BuildSummary summary = report.summary;

                    if (summary.result == BuildResult.Succeeded)
                    {
                        Debug.Log($"WebGL构建成功! 大小: {FormatFileSize((long)summary.totalSize)}");
                        Debug.Log($"构建时间: {summary.totalTime.TotalSeconds:F2}秒");
                    }
                    else
                    {
                        Debug.LogError($"WebGL构建失败: {summary.result}");

                        // On failure, only Error and Exception messages from each build step are
                        // written to the console. Warnings are skipped.
                        foreach (var step in report.steps)
                        {
                            if (step.messages.Length > 0)
                            {
                                foreach (var msg in step.messages)
                                {
                                    if (msg.type == LogType.Error || msg.type == LogType.Exception)
                                    {
                                        Debug.LogError($"构建错误: {msg.content}");
                                    }
                                }
                            }
                        }
                    }

                    // The report is returned on both success and failure. Callers check
                    // summary.result themselves.
                    return report;
                }
            }
            catch (Exception e)
            {
                // Exceptions from the platform switch, the PlayerSettings changes or BuildPlayer
                // all end here as a null return.
                Debug.LogError($"构建WebGL时发生异常: {e.Message}\n{e.StackTrace}");
                return null;
            }
        }

        /// <summary>
        /// 从构建目录提取WebGL数据文件
        /// </summary>
        private bool ExtractWebGLData(string buildPath, string outputPath)
        {
            try
            {
                Debug.Log("开始提取WebGL数据文件...");
                Debug.Log($"构建路径: {buildPath}");
                Debug.Log($"输出路径: {outputPath}");

                // 1. 创建Build文件夹（包含所有WebGL编译后的文件）
                string srcBuildFolder = Path.Combine(buildPath, "Build");
                // A Build subfolder in the output is required. Without it, extraction stops and
                // returns false so the caller cleans up.
                if (Directory.Exists(srcBuildFolder))
                {
                    string dstBuildFolder = Path.Combine(outputPath, "Build");
                    CopyDirectory(srcBuildFolder, dstBuildFolder);
                    // The logged count covers only the top level of the copied Build folder, not
                    // its subfolders.
                    Debug.Log($"已复制Build文件夹: {Directory.GetFiles(dstBuildFolder).Length} 个文件");
                }
                else
                {
                    Debug.LogError("未找到Build文件夹");
                    return false;
                }

                // 2. 复制StreamingAssets（如果存在）
                string streamingAssetsPath = Path.Combine(Application.dataPath, "StreamingAssets");
                // StreamingAssets is copied from the project's own Assets folder, not from the
                // build output. The same existence check decides the modeldata.json flag and the
                // README text.
                if (Directory.Exists(streamingAssetsPath))
                {
                    string dstStreamingAssets = Path.Combine(outputPath, "StreamingAssets");
                    CopyDirectory(streamingAssetsPath, dstStreamingAssets);
                    Debug.Log($"已复制StreamingAssets文件夹");
                }

                // 3. 加密Build文件夹中的资源文件（如果启用）
                if (enableEncryption)
                {
                    string buildFolderPath = Path.Combine(outputPath, "Build");
                    Debug.Log("开始加密Build文件夹资源...");
                    // Encryption runs on the copied Build folder in the export path, after both
                    // copies. modeldata.json is written only after this, so its "encrypted" flag
                    // describes the files actually packaged.
                    int encryptedCount = FileEncryptor.EncryptBuildFolder(buildFolderPath, null);
                    Debug.Log($"资源加密完成，共加密 {encryptedCount} 个文件");
                }

                // 4. 创建配置文件
                CreateWebGLConfig(outputPath, buildPath);

                // 5. 列出导出的文件
                string[] exportedFiles = Directory.GetFiles(outputPath, "*.*", SearchOption.AllDirectories);
                Debug.Log($"导出完成，共 {exportedFiles.Length} 个文件");
                foreach (string file in exportedFiles)
                {
                    // Adding one to the prefix length also removes the path separator. For
                    // example, outputPath + "/Build/a.data" logs as "Build/a.data".
                    string relativePath = file.Substring(outputPath.Length + 1);
                    Debug.Log($"  - {relativePath}");
                }

                return true;
            }
            catch (Exception e)
            {
                Debug.LogError($"提取WebGL数据时发生错误: {e.Message}\n{e.StackTrace}");
                return false;
            }
        }

        /// <summary>
        /// 复制目录
        /// </summary>
        private void CopyDirectory(string sourceDir, string targetDir)
        {
            // CreateDirectory does nothing if the folder exists, and File.Copy overwrites, so
            // copying into an existing tree merges with it.
            Directory.CreateDirectory(targetDir);

            // 复制文件
            foreach (string file in Directory.GetFiles(sourceDir))
            {
                string fileName = Path.GetFileName(file);
                string targetFile = Path.Combine(targetDir, fileName);
                File.Copy(file, targetFile, true);
            }

            // 复制子目录
            foreach (string dir in Directory.GetDirectories(sourceDir))
            {
                string dirName = Path.GetFileName(dir);
                string targetSubDir = Path.Combine(targetDir, dirName);
                // Subfolders are copied by recursion, so the depth is limited only by the source
                // tree.
                CopyDirectory(dir, targetSubDir);
            }
        }

        /// <summary>
        /// 创建WebGL配置文件
        /// </summary>
        private void CreateWebGLConfig(string outputPath, string buildPath)
        {
            // The JSON is assembled by hand. String values are escaped in place: backslashes
            // first, then quotes, so escaping a quote does not have its new backslash doubled.
            StringBuilder config = new StringBuilder();
            config.AppendLine("{");
            config.AppendLine("  \"type\": \"unity-webgl\",");
            // For example, a title like My "App" is written as "My \"App\"".
            config.AppendLine($"  \"projectName\": \"{projectName.Replace("\\", "\\\\").Replace("\"", "\\\"")}\",");
            config.AppendLine($"  \"version\": \"{projectVersion.Replace("\\", "\\\\").Replace("\"", "\\\"")}\",");
            // The description also has its line feeds escaped as \n, because it comes from a
            // multi-line text area.
            config.AppendLine($"  \"description\": \"{projectDescription.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n")}\",");
            // buildDate uses the editor's local time without a time zone, in the same format the
            // README uses.
            config.AppendLine($"  \"buildDate\": \"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\",");
            config.AppendLine($"  \"unityVersion\": \"{Application.unityVersion}\",");
            // The enum name is written as is, so the value is either "Gzip" or "Uncompressed".
            config.AppendLine($"  \"compressionFormat\": \"{compressionMode}\",");
            config.AppendLine($"  \"encrypted\": {(enableEncryption ? "true" : "false")},");
            config.AppendLine($"  \"streamingAssets\": {(Directory.Exists(Path.Combine(outputPath, "StreamingAssets")) ? "true" : "false")},");

            // 列出关键文件
            string buildFolder = Path.Combine(outputPath, "Build");
            if (Directory.Exists(buildFolder))
            {
                // The wildcards include any suffix, so "*.data*" matches both name.data and
                // name.data.gz. The loader pattern matches only files ending in .loader.js.
                string[] dataFiles = Directory.GetFiles(buildFolder, "*.data*");
                string[] frameworkFiles = Directory.GetFiles(buildFolder, "*.framework.js*");
                string[] loaderFiles = Directory.GetFiles(buildFolder, "*.loader.js");
                string[] wasmFiles = Directory.GetFiles(buildFolder, "*.wasm*");

                config.AppendLine("  \"buildFiles\": {");
                // For each kind, only the first file found is recorded, as a path relative to the
                // package root under "Build/".
                if (dataFiles.Length > 0)
                    config.AppendLine($"    \"data\": \"Build/{Path.GetFileName(dataFiles[0])}\",");
                if (frameworkFiles.Length > 0)
                    config.AppendLine($"    \"framework\": \"Build/{Path.GetFileName(frameworkFiles[0])}\",");
                if (loaderFiles.Length > 0)
                    config.AppendLine($"    \"loader\": \"Build/{Path.GetFileName(loaderFiles[0])}\",");
                if (wasmFiles.Length > 0)
                    config.AppendLine($"    \"wasm\": \"Build/{Path.GetFileName(wasmFiles[0])}\"");
                config.AppendLine("  }");
            }

            config.AppendLine("}");

            // modeldata.json goes to the package root, next to Build, and is the file the README
            // says a frontend reads to configure its loader.
            File.WriteAllText(Path.Combine(outputPath, "modeldata.json"), config.ToString());
            Debug.Log($"已创建modeldata.json配置文件");
        }

        /// <summary>
        /// 创建README说明文件
        /// </summary>
        private void CreateReadmeFile(string outputPath)
        {
            // The README is plain text with title, version, times, description and fixed
            // integration notes. Its StreamingAssets section depends on the same project-folder
            // check as the copy.
            StringBuilder readme = new StringBuilder();
            readme.AppendLine("# Unity WebGL应用导出包");
            readme.AppendLine();
            readme.AppendLine($"应用标题: {projectName}");
            readme.AppendLine($"版本: {projectVersion}");
            readme.AppendLine($"导出时间: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            readme.AppendLine($"Unity版本: {Application.unityVersion}");
            readme.AppendLine();
            readme.AppendLine("## 应用介绍");
            readme.AppendLine();
            readme.AppendLine(projectDescription);
            readme.AppendLine();
            readme.AppendLine("## 文件结构");
            readme.AppendLine();
            readme.AppendLine("```");
            readme.AppendLine("├── Build/                    # Unity编译后的数据和资源");
            readme.AppendLine("│   ├── *.data                # 场景数据文件");
            readme.AppendLine("│   ├── *.wasm                # WebAssembly二进制");
            readme.AppendLine("│   ├── *.framework.js        # Unity框架代码");
            readme.AppendLine("│   └── *.loader.js           # 加载器脚本");
            readme.AppendLine("├── StreamingAssets/          # 流式资源（如果存在）");
            readme.AppendLine("├── modeldata.json            # WebGL配置文件");
            readme.AppendLine("└── README.txt                # 本说明文件");
            readme.AppendLine("```");
            readme.AppendLine();
            readme.AppendLine("## 重要说明");
            readme.AppendLine();
            readme.AppendLine("本包仅包含Unity编译后的数据和资源文件，不包含Unity运行时。");
            readme.AppendLine("前端需要提供WebGL运行时环境来加载这些文件。");
            readme.AppendLine();
            readme.AppendLine("## 集成方法");
            readme.AppendLine();
            readme.AppendLine("### 方法1：使用盒子AR平台");
            readme.AppendLine();
            readme.AppendLine("1. 登录 https://portal.example/");
            readme.AppendLine("2. 上传本ZIP文件");
            readme.AppendLine("3. 平台会自动解析并提供WebGL运行时");
            readme.AppendLine();
            readme.AppendLine("### 方法2：自定义前端集成");
            readme.AppendLine();
            readme.AppendLine("1. 解压本ZIP文件到Web服务器");
            readme.AppendLine("2. 在前端HTML中引入Unity Loader：");
            readme.AppendLine();
            readme.AppendLine("```html");
            readme.AppendLine("<script src=\"path/to/unity-loader.js\"></script>");
            readme.AppendLine("<script>");
            readme.AppendLine("  var unityInstance = UnityLoader.instantiate(");
            readme.AppendLine("    \"unityContainer\",");
            readme.AppendLine("    \"Build/yourgame.json\"");
            readme.AppendLine("  );");
            readme.AppendLine("</script>");
            readme.AppendLine("```");
            readme.AppendLine();
            readme.AppendLine("3. 确保Build文件夹中的所有文件可通过HTTP访问");
            readme.AppendLine();
            readme.AppendLine("## modeldata.json说明");
            readme.AppendLine();
            readme.AppendLine("配置文件包含以下信息：");
            readme.AppendLine("- type: 应用类型（unity-webgl）");
            readme.AppendLine("- projectName: 项目名称");
            readme.AppendLine("- version: 版本号");
            readme.AppendLine("- compressionFormat: 压缩格式（Gzip/Uncompressed）");
            readme.AppendLine("- buildFiles: Build文件夹中的关键文件路径");
            readme.AppendLine("- streamingAssets: 是否包含StreamingAssets");
            readme.AppendLine();
            readme.AppendLine("前端可以通过读取此文件来自动配置加载器。");
            readme.AppendLine();
            readme.AppendLine("## StreamingAssets说明");
            readme.AppendLine();
            // This checks the project's Assets folder, the same source ExtractWebGLData copies
            // from, so the README agrees with what was packaged.
            if (Directory.Exists(Path.Combine(Application.dataPath, "StreamingAssets")))
            {
                readme.AppendLine("本应用包含StreamingAssets文件夹，其中的资源将在运行时动态加载。");
                readme.AppendLine("确保前端可以正确访问StreamingAssets路径下的文件。");
            }
            else
            {
                readme.AppendLine("本应用不包含StreamingAssets文件夹。");
            }
            readme.AppendLine();
            readme.AppendLine("## 技术支持");
            readme.AppendLine();
            readme.AppendLine("盒子AR平台: https://portal.example/");
            readme.AppendLine("技术支持: support@portal.example");
            readme.AppendLine();
            readme.AppendLine("---");
            readme.AppendLine("由 IxmeRen WebGL Publisher 导出");

            // The file is written as UTF-8 so the non-ASCII headings and user text survive.
            File.WriteAllText(Path.Combine(outputPath, "README.txt"), readme.ToString(), Encoding.UTF8);
        }

        /// <summary>
        /// 检查Unity版本兼容性
        /// </summary>
        private bool CheckUnityVersionCompatibility(out string message)
        {
            // 获取Unity版本（例如 "2022.3.62f1"）
            string unityVersion = Application.unityVersion;

            // Trace for "2022.3.62f1": the parts are "2022", "3" and "62f1", so year is 2022 and
            // patchVersion is 3. That matches the tested pair, and the method returns true with
            // the "fully tested" message.
            try
            {
                // 按点拆分版本号，例如 "2022.3.62f1" -> ["2022", "3", "62f1"]
                string[] parts = unityVersion.Split('.');

                // A version string without a dot cannot give two numbers, so it is reported as
                // incompatible without throwing.
                if (parts.Length < 2)
                {
                    message = "无法解析 Unity 版本号";
                    return false;
                }

                // 解析年份和小版本号
                int year = int.Parse(parts[0]);
                // Splitting on f, b and a removes any release suffix from the second part. It
                // matters only when that part carries one, since the third part is never read.
                int patchVersion = int.Parse(parts[1].Split('f', 'b', 'a')[0]);

                // 支持的版本范围：Unity 2019.4 及以上
                const int MIN_YEAR = 2019;

                // 测试通过的具体版本
                const int TESTED_YEAR = 2022;
                const int TESTED_PATCH = 3;

                // A year below the minimum is the only case where a version that parses gives
                // false. Every year from 2019 on returns true through one of the branches below.
                if (year < MIN_YEAR)
                {
                    message = $"当前版本 {unityVersion} 低于最低要求版本 {MIN_YEAR}.x\n" +
                              $"建议升级到 Unity 2019.4 LTS 或更高版本";
                    return false;
                }

                // 检查是否匹配测试通过的版本
                if (year == TESTED_YEAR && patchVersion == TESTED_PATCH)
                {
                    message = $"当前版本 {unityVersion} 已完全测试并验证兼容 ✓\n" +
                              $"推荐使用此版本以获得最佳体验";
                    return true;
                }

                // 同年份的新版本
                if (year == TESTED_YEAR)
                {
                    // Same year as the tested version but a different second number, for example
                    // 2022.1, counts as the same series and is accepted.
                    message = $"当前版本 {unityVersion} 与测试版本 {TESTED_YEAR}.{TESTED_PATCH}.x 同系列\n" +
                              $"预期完全兼容";
                    return true;
                }

                // 支持的年份范围（2019-2023）
                if (year >= 2019 && year <= 2023)
                {
                    // Years 2019 to 2023 other than 2022 get a plain "should be compatible"
                    // message.
                    message = $"当前版本 {unityVersion} 应该兼容\n" +
                              $"推荐版本：Unity {TESTED_YEAR}.{TESTED_PATCH}.x LTS（已测试验证）";
                    return true;
                }

                // 更新的版本，给予尝试
                if (year > 2023)
                {
                    // Newer years are accepted with a warning, so a newer editor never blocks use
                    // of the tool.
                    message = $"当前版本 {unityVersion} 较新，尚未完全测试\n" +
                              $"如遇问题请反馈，推荐使用 Unity {TESTED_YEAR}.{TESTED_PATCH}.x LTS";
                    return true; // 不阻止使用
                }

                message = $"当前版本 {unityVersion} 兼容性未知";
                return true;
            }
            catch (Exception e)
            {
                // A non-numeric first or second part makes int.Parse throw, and the result is
                // false with the exception text.
                message = $"版本检查失败: {e.Message}";
                return false;
            }
        }

        /// <summary>
        /// 格式化文件大小
        /// </summary>
        private string FormatFileSize(long bytes)
        {
            // The size is divided by 1024 until it drops under 1024 or reaches GB. For example,
            // 1536 gives "1.5 KB", and 2199023255552 bytes (2 TB) stays at "2048 GB" because GB is
            // the largest unit.
            string[] sizes = { "B", "KB", "MB", "GB" };
            double len = bytes;
            int order = 0;
            while (len >= 1024 && order < sizes.Length - 1)
            {
                order++;
                len = len / 1024;
            }
            // "0.##" shows at most two decimals and drops trailing zeros, so exactly 1048576 bytes
            // prints as "1 MB".
            return string.Format("{0:0.##} {1}", len, sizes[order]);
        }

        /// <summary>
        /// 清理文件名
        /// </summary>
        private string SanitizeFileName(string fileName)
        {
            // Null or empty names become "unnamed", so the ZIP paths built from the title always
            // have a name part.
            if (string.IsNullOrEmpty(fileName))
                return "unnamed";

            // 移除或替换非法字符
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                // Each character the current OS forbids in file names becomes an underscore, for
                // example "a/b" becomes "a_b". The set depends on the platform.
                fileName = fileName.Replace(c, '_');
            }

            return fileName;
        }

        /// <summary>
        /// 导出并上传场景
        /// </summary>
        private void ExportAndUploadScene()
        {
            // 保存设置
            SaveSettings();
            
            // This starter works like ExportToLocal: save first, mark busy, then hand off to the
            // coroutine.
            isProcessing = true;
            statusMessage = "正在导出场景...";
            
            EditorCoroutineUtility.StartCoroutine(
                ExportAndUploadCoroutine(),
                this
            );
        }

        /// <summary>
        /// 导出并上传协程
        /// </summary>
        private IEnumerator ExportAndUploadCoroutine()
        {
            // 1. 清理并创建临时构建目录
            string tempBuildPath = Path.Combine(Application.temporaryCachePath, "WebGLBuild_Upload");
            // The "_Upload" folder names keep this flow from deleting a local export's temp
            // folders, and the reverse.
            if (Directory.Exists(tempBuildPath))
            {
                Directory.Delete(tempBuildPath, true);
            }
            Directory.CreateDirectory(tempBuildPath);

            // 2. 构建WebGL
            statusMessage = "正在构建WebGL应用...";
            yield return null;

            var buildReport = BuildWebGL(tempBuildPath);
            // A failed build stops before any network traffic. Only the temp build folder exists
            // at this point, so only it is removed.
            if (buildReport == null || buildReport.summary.result != BuildResult.Succeeded)
            {
                statusMessage = "WebGL构建失败";
                isProcessing = false;

                // 清理临时目录
                if (Directory.Exists(tempBuildPath))
                {
                    Directory.Delete(tempBuildPath, true);
                }

                yield break;
            }

            statusMessage = "WebGL构建成功，正在准备上传...";
            yield return null;

            // 3. 创建临时导出目录
            string tempExportPath = Path.Combine(Application.temporaryCachePath, "WebGLExport_Upload");
            if (Directory.Exists(tempExportPath))
            {
                Directory.Delete(tempExportPath, true);
            }
            Directory.CreateDirectory(tempExportPath);

            // 4. 提取必要的WebGL文件
            statusMessage = "正在提取数据文件...";
            yield return null;

            bool extractSuccess = ExtractWebGLData(tempBuildPath, tempExportPath);
            if (!extractSuccess)
            {
                statusMessage = "数据提取失败";
                isProcessing = false;

                // 清理临时目录
                if (Directory.Exists(tempBuildPath))
                {
                    Directory.Delete(tempBuildPath, true);
                }
                if (Directory.Exists(tempExportPath))
                {
                    Directory.Delete(tempExportPath, true);
                }

                yield break;
            }

            // 5. 创建说明文件
            statusMessage = "正在生成说明文件...";
            yield return null;
            CreateReadmeFile(tempExportPath);

            // 6. 压缩文件
            statusMessage = "正在压缩文件...";
            yield return null;

            // The upload ZIP uses the sanitized title without a timestamp and is deleted before
            // being rebuilt, so at most one such file per title sits in the temp cache.
            string zipPath = Path.Combine(Application.temporaryCachePath, $"{SanitizeFileName(projectName)}.zip");

            if (File.Exists(zipPath))
            {
                File.Delete(zipPath);
            }

            // Unlike the local flow, compression here is not wrapped in a try. If it throws, the
            // coroutine stops with isProcessing still set.
            ZipUtility.CompressDirectory(tempExportPath, zipPath);

            // 7. 上传ZIP文件
            statusMessage = "正在上传到服务器...";
            yield return null;

            // UploadSceneData reads the whole ZIP into memory when it starts, and the cleanup
            // below deletes the ZIP once this coroutine resumes.
            yield return UploadSceneData(zipPath, "unity-webgl");

            // 清理临时文件
            if (Directory.Exists(tempBuildPath))
            {
                // Cleanup runs whatever the upload outcome was. Success or failure is reported
                // only through statusMessage and the dialog inside UploadSceneData.
                Directory.Delete(tempBuildPath, true);
            }
            if (Directory.Exists(tempExportPath))
            {
                Directory.Delete(tempExportPath, true);
            }
            if (File.Exists(zipPath))
            {
                File.Delete(zipPath);
            }

            isProcessing = false;
        }

        /// <summary>
        /// 上传场景数据
        /// </summary>
        private IEnumerator UploadSceneData(string filePath, string sourceType)
        {
            // The whole ZIP is loaded into a byte array for the multipart body, so memory use
            // grows with the build size.
            byte[] fileData = File.ReadAllBytes(filePath);

            List<IMultipartFormSection> formData = new List<IMultipartFormSection>();
            // The upload sends text fields for the token, user_id, title, content, version and
            // source type, plus the ZIP as a file part.
            formData.Add(new MultipartFormDataSection("token", apiToken));
            formData.Add(new MultipartFormDataSection("user_id", userId));
            formData.Add(new MultipartFormDataSection("title", projectName));
            formData.Add(new MultipartFormDataSection("content", projectDescription));
            formData.Add(new MultipartFormDataSection("version", projectVersion));
            formData.Add(new MultipartFormDataSection("source", sourceType));
            // The file part's name uses the raw title plus ".zip", unlike the sanitized names used
            // on disk.
            formData.Add(new MultipartFormFileSection("ardata_file", fileData, $"{projectName}.zip", "application/zip"));

            // 添加缩略图
            if (!string.IsNullOrEmpty(thumbnailPath) && File.Exists(thumbnailPath))
            {
                // The cover is sent as a data URI built from the file extension. For example,
                // cover.png gives "data:image/png;base64," followed by the Base64 bytes. The same
                // string goes into both cover fields.
                byte[] thumbnailData = File.ReadAllBytes(thumbnailPath);
                string thumbnailBase64 = "data:image/" + Path.GetExtension(thumbnailPath).TrimStart('.') + ";base64," +
                                         Convert.ToBase64String(thumbnailData);
                formData.Add(new MultipartFormDataSection("cover_image", thumbnailBase64));
                formData.Add(new MultipartFormDataSection("thumbnail_url", thumbnailBase64)); // 兼容旧版API
            }

            string baseUrl = apiBaseUrl.TrimEnd('/');
            // The upload route comes from SecureConfig and is joined to the trimmed base URL, as
            // with the login route.
            string uploadRoute = SecureConfig.GetUploadRoute(); // 使用加密的端点
            string uploadUrl = baseUrl + uploadRoute;

            Debug.Log($"正在上传到: {ObfuscateForLog(uploadUrl)}");
            Debug.Log($"项目: {projectName}, 版本: {projectVersion}");

            // The using block disposes the request after the response is handled. It is never
            // stored in currentRequest, so the cancel button cannot reach it.
            using (UnityWebRequest www = UnityWebRequest.Post(uploadUrl, formData))
            {
                // The five-minute timeout covers the whole request, so a large build on a slow
                // link can still time out while the status shows partial progress.
                www.timeout = 300; // 5分钟超时（大文件需要更多时间）

                UnityWebRequestAsyncOperation asyncOp = www.SendWebRequest();

                // 等待完成并显示进度
                while (!asyncOp.isDone)
                {
                    // The operation's progress is scaled to a percentage, so 0.425 shows as
                    // "上传中... 42.5%".
                    float progress = asyncOp.progress * 100;
                    statusMessage = $"上传中... {progress:F1}%";
                    yield return null;
                }

                // On success the body is logged through FilterSensitiveResponse, and the same text
                // is parsed into UploadResponse.
                if (www.result == UnityWebRequest.Result.Success)
                {
                    string responseText = www.downloadHandler.text;
                    Debug.Log($"上传响应: {FilterSensitiveResponse(responseText)}");

                    try
                    {
                        UploadResponse response = JsonUtility.FromJson<UploadResponse>(responseText);
                        
                        if (response != null && response.success)
                        {
                            // On success the response's data carries post_id, title and url. The
                            // url is what the "view" button opens.
                            statusMessage = $"上传成功！文章ID: {response.data.post_id}";
                            
                            // 询问是否在浏览器中打开
                            bool shouldOpen = EditorUtility.DisplayDialog(
                                "上传成功",
                                $"Unity场景已成功上传到盒子AR平台！\n标题: {response.data.title}\n文章ID: {response.data.post_id}\n是否在浏览器中查看？",
                                "查看",
                                "关闭"
                            );

                            if (shouldOpen)
                            {
                                Application.OpenURL(response.data.url);
                            }
                        }
                        else
                        {
                            statusMessage = $"上传失败: {response?.message ?? "未知错误"}";
                            // The server's message is used when present. The raw response is
                            // logged next to it for diagnosis.
                            Debug.LogError($"上传失败: {statusMessage}\nResponse: {responseText}");
                        }
                    }
                    catch (Exception e)
                    {
                        statusMessage = $"上传失败: 解析响应错误 - {e.Message}";
                        Debug.LogError($"解析上传响应失败: {e.Message}\nResponse: {responseText}");
                    }
                }
                else
                {
                    // Transport and HTTP errors show the error text, the code and the response
                    // body together in the status box.
                    statusMessage = $"上传失败: {www.error}\nHTTP Code: {www.responseCode}\nResponse: {www.downloadHandler.text}";
                    Debug.LogError(statusMessage);
                }
            }
        }

        /// <summary>
        /// 保存设置
        /// </summary>
        private void SaveSettings()
        {
            // Enums are stored as ints and strings as is. Neither the password nor the API
            // settings are written; those come from SecureConfig on load.
            EditorPrefs.SetString("WebGLPublisher_Username", username);
            EditorPrefs.SetString("WebGLPublisher_UserId", userId);
            EditorPrefs.SetString("WebGLPublisher_DisplayName", userDisplayName);
            EditorPrefs.SetBool("WebGLPublisher_IsLoggedIn", isLoggedIn);
            EditorPrefs.SetString("WebGLPublisher_ProjectName", projectName);
            EditorPrefs.SetString("WebGLPublisher_ProjectDescription", projectDescription);
            EditorPrefs.SetString("WebGLPublisher_ProjectVersion", projectVersion);
            EditorPrefs.SetString("WebGLPublisher_ThumbnailPath", thumbnailPath);
            EditorPrefs.SetInt("WebGLPublisher_PublishMode", (int)publishMode);
            EditorPrefs.SetString("WebGLPublisher_LocalExportPath", localExportPath);
            EditorPrefs.SetInt("WebGLPublisher_CompressionMode", (int)compressionMode);
            EditorPrefs.SetBool("WebGLPublisher_EnableEncryption", enableEncryption);
        }

        /// <summary>
        /// 加载设置
        /// </summary>
        private void LoadSettings()
        {
            // 从SecureConfig加载API配置（已加密存储）
            apiBaseUrl = SecureConfig.GetApiBaseUrl();
            // The API values are read from SecureConfig on every load, so editing them in
            // EditorPrefs would have no effect.
            apiToken = SecureConfig.GetApiToken();
            
            // 强制使用HTTPS（Unity要求）
            if (!string.IsNullOrEmpty(apiBaseUrl) && apiBaseUrl.StartsWith("http://"))
            {
                apiBaseUrl = apiBaseUrl.Replace("http://", "https://");
                Debug.LogWarning("API URL已自动从HTTP转换为HTTPS，Unity要求使用安全连接");
            }
            username = EditorPrefs.GetString("WebGLPublisher_Username", "");
            userId = EditorPrefs.GetString("WebGLPublisher_UserId", "");
            userDisplayName = EditorPrefs.GetString("WebGLPublisher_DisplayName", "");
            // isLoggedIn is restored from preferences alone. Nothing checks with the server, so a
            // session remembered from earlier counts as logged in.
            isLoggedIn = EditorPrefs.GetBool("WebGLPublisher_IsLoggedIn", false);
            projectName = EditorPrefs.GetString("WebGLPublisher_ProjectName", "");
            projectDescription = EditorPrefs.GetString("WebGLPublisher_ProjectDescription", "");
            projectVersion = EditorPrefs.GetString("WebGLPublisher_ProjectVersion", "1.0.0");
            thumbnailPath = EditorPrefs.GetString("WebGLPublisher_ThumbnailPath", "");
            // A missing key gives ordinal 0, which is OnlinePublish.
            publishMode = (PublishMode)EditorPrefs.GetInt("WebGLPublisher_PublishMode", 0);
            localExportPath = EditorPrefs.GetString("WebGLPublisher_LocalExportPath", "");
            // A missing key gives ordinal 1, which is Uncompressed and matches the field's
            // initializer.
            compressionMode = (CompressionMode)EditorPrefs.GetInt("WebGLPublisher_CompressionMode", 1);
            enableEncryption = EditorPrefs.GetBool("WebGLPublisher_EnableEncryption", false);

            // 加载封面图片并自动裁剪到 800x525
            if (!string.IsNullOrEmpty(thumbnailPath) && File.Exists(thumbnailPath))
            {
                try
                {
                    // A stored cover that no longer exists is skipped, leaving the path set but no
                    // preview.
                    byte[] imageData = File.ReadAllBytes(thumbnailPath);
                    Texture2D sourceTexture = new Texture2D(2, 2);
                    sourceTexture.LoadImage(imageData);

                    // 如果尺寸不是 800x525，自动裁剪
                    if (sourceTexture.width != 800 || sourceTexture.height != 525)
                    {
                        // A cover of another size is cropped for the preview only. thumbnailPath
                        // keeps pointing at the stored file, which is what an upload then sends.
                        thumbnailTexture = ResizeAndCropTexture(sourceTexture);
                        DestroyImmediate(sourceTexture);
                        // 注意：这里不更新 thumbnailPath，保留原文件路径用于显示
                    }
                    else
                    {
                        // At exactly 800x525 the decoded texture is used directly as the preview.
                        thumbnailTexture = sourceTexture;
                    }
                }
                catch
                {
                    // Any load failure clears the stored cover, so a broken file does not fail
                    // again on every reload.
                    thumbnailPath = "";
                    thumbnailTexture = null;
                }
            }
        }

        /// <summary>
        /// 截取Game窗口
        /// </summary>
        private void CaptureGameView()
        {
            // Failures to find or focus the Game view land in the outer catch. Failures during the
            // delayed capture land in the inner one.
            try
            {
                // 激活 Game 窗口
                EditorWindow gameView = EditorWindow.GetWindow(System.Type.GetType("UnityEditor.GameView,UnityEditor"));
                // GetWindow opens or focuses a Game view, and the type comes from a reflected
                // name. A type that cannot be resolved ends in the outer catch rather than in this
                // check.
                if (gameView == null)
                {
                    EditorUtility.DisplayDialog("截图失败", "未找到 Game 窗口，请先打开 Game 窗口（Window → General → Game）", "确定");
                    return;
                }

                // 显示并聚焦 Game 窗口
                gameView.Focus();
                // The capture runs later through delayCall, after the focus and repaint have been
                // processed.
                gameView.Repaint();

                // 延迟执行截图（确保窗口已渲染）
                EditorApplication.delayCall += () =>
                {
                    // This lambda runs outside OnGUI and the outer try, so it has its own handler
                    // and calls Repaint itself.
                    try
                    {
                        // 获取主摄像机
                        Camera mainCamera = Camera.main;
                        // Camera.main is the first enabled camera tagged MainCamera. When there is
                        // none, the first enabled camera in Camera.allCameras is used.
                        if (mainCamera == null)
                        {
                            // 尝试获取场景中任意摄像机
                            Camera[] cameras = Camera.allCameras;
                            if (cameras.Length > 0)
                            {
                                mainCamera = cameras[0];
                            }
                        }

                        if (mainCamera == null)
                        {
                            EditorUtility.DisplayDialog("截图失败", "场景中未找到摄像机，请添加一个摄像机", "确定");
                            return;
                        }

                        // 截图尺寸
                        int width = 800;
                        // Rendering straight at 800x525 gives a cover of the standard size without
                        // going through ResizeAndCropTexture.
                        int height = 525;

                        // 创建临时渲染纹理
                        RenderTexture rt = new RenderTexture(width, height, 24);
                        // The previous active render texture and the camera's own target are
                        // stored first, so both can be put back once the pixels are read.
                        RenderTexture prevRT = RenderTexture.active;
                        RenderTexture prevTargetTexture = mainCamera.targetTexture;

                        // Render draws one frame into the temporary texture without touching the
                        // Game view itself.
                        mainCamera.targetTexture = rt;
                        mainCamera.Render();
                        RenderTexture.active = rt;

                        // 读取像素
                        Texture2D screenshot = new Texture2D(width, height, TextureFormat.RGB24, false);
                        // ReadPixels copies from RenderTexture.active, which is why rt is made
                        // active before reading. Apply uploads the copied pixels to the texture.
                        screenshot.ReadPixels(new Rect(0, 0, width, height), 0, 0);
                        screenshot.Apply();

                        // 恢复摄像机设置
                        mainCamera.targetTexture = prevTargetTexture;
                        // Restoring both targets before DestroyImmediate keeps the camera and the
                        // global state from pointing at a destroyed texture.
                        RenderTexture.active = prevRT;
                        DestroyImmediate(rt);

                        // 保存到临时文件
                        string tempPath = Path.Combine(Path.GetTempPath(), $"IxmeRen_Screenshot_{System.DateTime.Now:yyyyMMdd_HHmmss}.png");
                        // The PNG is written to the system temp folder with a timestamped name.
                        // thumbnailPath then points at it, so the upload sends exactly this
                        // capture.
                        byte[] imageData = screenshot.EncodeToPNG();
                        File.WriteAllBytes(tempPath, imageData);

                        // 更新状态
                        thumbnailPath = tempPath;
                        // The screenshot texture itself becomes the preview, so it is not
                        // destroyed here.
                        thumbnailTexture = screenshot;

                        statusMessage = $"✅ 截图成功！({screenshot.width}x{screenshot.height})";
                        Debug.Log($"Game 窗口截图成功：{tempPath} ({screenshot.width}x{screenshot.height})");

                        // delayCall runs outside OnGUI, so the window has to be asked to repaint
                        // before the new preview shows.
                        Repaint();
                    }
                    catch (System.Exception e)
                    {
                        EditorUtility.DisplayDialog("截图失败", $"截图时发生错误：{e.Message}", "确定");
                        Debug.LogError($"Game 窗口截图失败：{e}");
                    }
                };
            }
            catch (System.Exception e)
            {
                // The outer handler covers failures before the delayed capture is scheduled.
                // Errors inside the capture are caught by the inner handler.
                EditorUtility.DisplayDialog("截图失败", $"获取 Game 窗口失败：{e.Message}", "确定");
                Debug.LogError($"获取 Game 窗口失败：{e}");
            }
        }

        /// <summary>
        /// 自动调整图片尺寸到 800x525
        /// </summary>
        private Texture2D ResizeAndCropTexture(Texture2D source)
        {
            // 如果已经是 800x525，直接返回
            if (source.width == 800 && source.height == 525)
            {
                // Returning the same object tells callers that no new texture was made. The
                // callers compare references to decide what to destroy.
                return source;
            }

            // 目标宽高比：800/525 ≈ 1.5238
            float targetRatio = 800f / 525f;

            // The crop keeps the target ratio of 800 to 525, about 1.5238, and is centred on the
            // longer axis. The crop is then scaled to exactly 800x525.
            int newWidth, newHeight;
            int x = 0, y = 0;

            // 计算裁剪区域（保持宽高比，居中裁剪）
            float sourceRatio = (float)source.width / source.height;

            // Wide example: for 1920x1080 the ratio is about 1.778, so the full height of 1080 is
            // kept, the width becomes round(1080 × 1.5238) = 1646, and x = (1920 − 1646) / 2 =
            // 137.
            if (sourceRatio > targetRatio)
            {
                // 原图太宽，需要裁剪左右
                newHeight = source.height;
                newWidth = Mathf.RoundToInt(newHeight * targetRatio);
                x = (source.width - newWidth) / 2;
            }
            else
            {
                // 原图太高，需要裁剪上下
                newWidth = source.width;
                // Tall example: for 1000x1000 the full width of 1000 is kept, the height becomes
                // round(1000 / 1.5238) = 656, and y = (1000 − 656) / 2 = 172. The y offset counts
                // from the bottom, as in Unity's pixel coordinates.
                newHeight = Mathf.RoundToInt(newWidth / targetRatio);
                y = (source.height - newHeight) / 2;
            }

            // 裁剪图片
            Color[] pixels = source.GetPixels(x, y, newWidth, newHeight);
            // The cropped pixels are copied into a new RGB24 texture, which drops any alpha from
            // the source.
            Texture2D croppedTexture = new Texture2D(newWidth, newHeight, TextureFormat.RGB24, false);
            croppedTexture.SetPixels(pixels);
            croppedTexture.Apply();

            // 缩放到目标尺寸
            RenderTexture rt = RenderTexture.GetTemporary(800, 525, 0, RenderTextureFormat.ARGB32);
            // The active render texture is stored so that ReadPixels can temporarily point at the
            // scaled result.
            RenderTexture prevRT = RenderTexture.active;

            // Blit stretches the crop to the render texture's 800x525, and this is where the
            // scaling happens.
            Graphics.Blit(croppedTexture, rt);
            RenderTexture.active = rt;

            Texture2D resizedTexture = new Texture2D(800, 525, TextureFormat.RGB24, false);
            // ReadPixels takes the scaled image back into a readable texture that can be encoded
            // to PNG.
            resizedTexture.ReadPixels(new Rect(0, 0, 800, 525), 0, 0);
            resizedTexture.Apply();

            // The previous render target is restored and the pooled temporary texture is released
            // before returning.
            RenderTexture.active = prevRT;
            RenderTexture.ReleaseTemporary(rt);

            // 清理临时纹理
            if (croppedTexture != source)
            {
                // The crop texture is only an intermediate and is always a new object here, so it
                // is destroyed. The caller owns only the returned texture.
                DestroyImmediate(croppedTexture);
            }

            return resizedTexture;
        }

        /// <summary>
        /// 对敏感URL进行混淆处理，防止在日志中泄露
        /// </summary>
        private string ObfuscateForLog(string sensitive)
        {
            // Empty input gives "***", and strings up to four characters give "****", so no short
            // value is partly shown.
            if (string.IsNullOrEmpty(sensitive))
                return "***";

            // 简单混淆：只显示前2个字符和后2个字符
            if (sensitive.Length <= 4)
                return "****";

            // 如果是URL，尝试识别域名部分
            if (sensitive.StartsWith("http://") || sensitive.StartsWith("https://"))
            {
                try
                {
                    var uri = new Uri(sensitive);
                    return $"{uri.Scheme}://{uri.Host}/***";
                }
                catch
                {
                    return "https://***";
                }
            }

            // 对普通字符串进行混淆
            return sensitive.Substring(0, 2) + "***" + sensitive.Substring(sensitive.Length - 2);
        }

        /// <summary>
        /// 过滤敏感响应内容（如密码）
        /// </summary>
        private string FilterSensitiveResponse(string jsonResponse)
        {
            // Null or empty input is returned as is.
            if (string.IsNullOrEmpty(jsonResponse))
                return jsonResponse;

            try
            {
                // 替换密码字段
                string filtered = Regex.Replace(jsonResponse, @"""user_password""\s*:\s*""[^""]*""", @"""user_password"":""***""");
                // The pattern matches "user_password" followed by a colon and a quoted string,
                // with any spacing around the colon, and replaces the value with "***". Other
                // fields pass through unchanged.
                return filtered;
            }
            catch
            {
                // If filtering throws, a fixed placeholder is logged instead of the raw body.
                return "[响应过滤失败]";
            }
        }

        /// <summary>
        /// 绘制更新选项卡
        /// </summary>
        private void DrawUpdateTab()
        {
            // The Update tab reads latestUpdateInfo, the update flags and versionHistoryList, and
            // only starts coroutines. All results come back through those fields.
            GUILayout.Space(10);

            GUIStyle headerStyle = new GUIStyle(EditorStyles.boldLabel);
            headerStyle.fontSize = 16;
            headerStyle.alignment = TextAnchor.MiddleCenter;
            GUILayout.Label("插件更新管理", headerStyle);

            GUILayout.Space(10);

            // 当前版本信息
            EditorGUILayout.BeginVertical("box");
            GUILayout.Label("当前版本信息", EditorStyles.boldLabel);
            EditorGUILayout.LabelField("版本号:", CURRENT_VERSION);
            EditorGUILayout.LabelField("插件名称:", "IxmeRen ARBox");
            EditorGUILayout.LabelField("安装位置:", "Assets/SeltaLin/");
            EditorGUILayout.EndVertical();

            GUILayout.Space(10);

            // 最新版本信息
            if (latestUpdateInfo != null)
            {
                EditorGUILayout.BeginVertical("box");
                GUILayout.Label("最新版本信息", EditorStyles.boldLabel);
                EditorGUILayout.LabelField("版本号:", latestUpdateInfo.version);
                EditorGUILayout.LabelField("发布日期:", latestUpdateInfo.release_date);
                // file_size is treated as a byte count and formatted with FormatFileSize, the same
                // as in the history rows.
                EditorGUILayout.LabelField("文件大小:", FormatFileSize(latestUpdateInfo.file_size));

                // The notes box is shown only when a description exists, but it shows the
                // changelog when one is present and the description otherwise.
                if (!string.IsNullOrEmpty(latestUpdateInfo.description))
                {
                    GUILayout.Space(5);
                    GUILayout.Label("更新说明:", EditorStyles.boldLabel);
                    updateScrollPosition = EditorGUILayout.BeginScrollView(updateScrollPosition, GUILayout.Height(120));
                    EditorGUILayout.TextArea(latestUpdateInfo.changelog ?? latestUpdateInfo.description, GUILayout.ExpandHeight(true));
                    EditorGUILayout.EndScrollView();
                }
                EditorGUILayout.EndVertical();

                GUILayout.Space(10);

                // 更新提示
                int comparison = CompareVersions(latestUpdateInfo.version, CURRENT_VERSION);
                // A positive comparison means the server version is higher than the running one.
                // Force-update only adds a warning here; nothing starts on its own.
                if (comparison > 0)
                {
                    EditorGUILayout.HelpBox($"✨ 发现新版本 {latestUpdateInfo.version}！建议更新", MessageType.Info);
                    if (latestUpdateInfo.force_update)
                    {
                        EditorGUILayout.HelpBox("⚠️ 这是强制更新版本，建议立即更新", MessageType.Warning);
                    }
                }
                else if (comparison == 0)
                {
                    EditorGUILayout.HelpBox("✅ 当前已是最新版本", MessageType.Info);
                }
                else
                {
                    // The running version can be higher than the server's, for example during
                    // local testing, and this message covers that case.
                    EditorGUILayout.HelpBox($"📍 当前版本 {CURRENT_VERSION} 高于服务器版本 {latestUpdateInfo.version}", MessageType.Info);
                }
            }

            GUILayout.Space(10);

            // 更新状态消息
            if (!string.IsNullOrEmpty(updateStatusMessage))
            {
                EditorGUILayout.HelpBox(updateStatusMessage, MessageType.Info);
                GUILayout.Space(5);
            }

            // 下载进度条
            if (isDownloadingUpdate)
            {
                EditorGUI.ProgressBar(
                    GUILayoutUtility.GetRect(18, 18, GUILayout.ExpandWidth(true)),
                    updateDownloadProgress,
                    $"下载中... {(updateDownloadProgress * 100):F1}%"
                );
                GUILayout.Space(5);
            }

            GUILayout.Space(10);

            // 操作按钮
            EditorGUILayout.BeginHorizontal();
            // Checking is disabled while any update action runs. It also needs apiBaseUrl,
            // although CheckForUpdates itself reads the URL from SecureConfig again.
            GUI.enabled = !isCheckingUpdate && !isDownloadingUpdate && !string.IsNullOrEmpty(apiBaseUrl);
            if (GUILayout.Button("🔍 检查更新", GUILayout.Height(35)))
            {
                CheckForUpdates();
            }

            // Download is enabled only after a check found a strictly higher version. An
            // unparseable version compares as equal and leaves the button disabled.
            GUI.enabled = !isDownloadingUpdate && latestUpdateInfo != null && CompareVersions(latestUpdateInfo.version, CURRENT_VERSION) > 0;
            if (GUILayout.Button("📥 下载并安装", GUILayout.Height(35)))
            {
                DownloadAndInstallUpdate();
            }
            GUI.enabled = true;
            EditorGUILayout.EndHorizontal();

            GUILayout.Space(5);

            // 版本历史按钮
            EditorGUILayout.BeginHorizontal();

            GUI.backgroundColor = new Color(0.4f, 0.7f, 0.9f);
            GUI.enabled = !isCheckingUpdate && !isDownloadingUpdate && !isLoadingVersionHistory && !string.IsNullOrEmpty(apiBaseUrl);
            if (GUILayout.Button(showVersionHistory ? "📋 隐藏版本历史" : "📋 查看版本历史", GUILayout.Height(30)))
            {
                // The button only flips visibility. It fetches only when history has never been
                // loaded, so later toggles reuse the stored list.
                showVersionHistory = !showVersionHistory;
                if (showVersionHistory && versionHistoryList == null)
                {
                    LoadVersionHistory();
                }
            }
            GUI.enabled = true;
            GUI.backgroundColor = Color.white;

            EditorGUILayout.EndHorizontal();

            GUILayout.Space(10);

            // 版本历史列表
            if (showVersionHistory)
            {
                GUILayout.Space(10);

                EditorGUILayout.BeginVertical("box");

                EditorGUILayout.BeginHorizontal();
                GUIStyle historyHeaderStyle = new GUIStyle(EditorStyles.boldLabel);
                historyHeaderStyle.fontSize = 14;
                GUILayout.Label("📚 版本历史记录", historyHeaderStyle);
                GUILayout.FlexibleSpace();
                if (versionHistoryList != null && versionHistoryList.Count > 0)
                {
                    GUIStyle countStyle = new GUIStyle(GUI.skin.label);
                    countStyle.normal.textColor = Color.gray;
                    GUILayout.Label($"共 {versionHistoryList.Count} 个版本", countStyle);
                }
                EditorGUILayout.EndHorizontal();

                GUILayout.Space(5);

                if (isLoadingVersionHistory)
                {
                    EditorGUILayout.HelpBox("⏳ 正在加载版本历史...", MessageType.Info);
                }
                else if (versionHistoryList != null && versionHistoryList.Count > 0)
                {
                    // 限制滚动区域高度
                    float maxScrollHeight = Mathf.Clamp(position.height - 200f, 300f, 600f);

                    // The list height is the window height minus 200, clamped to 300 to 600. A
                    // 650-pixel window gives 450, a 400-pixel one gives 300, and a 1000-pixel one
                    // gives 600.
                    versionHistoryScrollPosition = EditorGUILayout.BeginScrollView(versionHistoryScrollPosition, false, true,
                        GUILayout.ExpandHeight(true),
                        GUILayout.MaxHeight(maxScrollHeight));

                    for (int i = 0; i < versionHistoryList.Count; i++)
                    {
                        UpdateInfo version = versionHistoryList[i];
                        DrawVersionHistoryItem(version, i);

                        // Spacing goes between rows only, not after the last one.
                        if (i < versionHistoryList.Count - 1)
                        {
                            GUILayout.Space(8);
                        }
                    }

                    EditorGUILayout.EndScrollView();
                }
                else if (versionHistoryList != null)
                {
                    // A non-null empty list means a load finished without records or failed. The
                    // reason is in updateStatusMessage.
                    EditorGUILayout.HelpBox("⚠️ 未找到版本历史记录\n\n请在 WordPress 后台添加版本信息", MessageType.Warning);
                }

                EditorGUILayout.EndVertical();

                GUILayout.Space(10);
            }

            // 自动更新设置
            EditorGUILayout.BeginVertical("box");
            GUILayout.Label("⚙️ 自动更新设置", EditorStyles.boldLabel);

            // The auto-check preference defaults to true. It is only read and written by this
            // toggle.
            bool autoCheckUpdate = EditorPrefs.GetBool("WebGLPublisher_AutoCheckUpdate", true);
            bool newAutoCheck = EditorGUILayout.Toggle("启动时自动检查更新", autoCheckUpdate);
            if (newAutoCheck != autoCheckUpdate)
            {
                EditorPrefs.SetBool("WebGLPublisher_AutoCheckUpdate", newAutoCheck);
            }

            EditorGUILayout.HelpBox("启用后，每天启动 Unity 时会自动检查一次更新。\n如果发现新版本，会弹出提示询问是否更新。", MessageType.Info);
            EditorGUILayout.EndVertical();

            GUILayout.Space(10);

            // 说明文本
            EditorGUILayout.BeginVertical("box");
            GUILayout.Label("📖 使用说明", EditorStyles.boldLabel);
            EditorGUILayout.HelpBox(
                "1. 点击「检查更新」按钮查看是否有新版本\n" +
                "2. 如有新版本，点击「下载并安装」进行更新\n" +
                "3. 更新过程会自动备份当前版本\n" +
                "4. 建议在更新前保存项目\n" +
                "5. 更新完成后建议重启 Unity 编辑器",
                MessageType.None
            );
            EditorGUILayout.EndVertical();
        }

        /// <summary>
        /// 检查更新
        /// </summary>
        private void CheckForUpdates()
        {
            // A check is ignored while another check or a download runs. This guards callers that
            // do not go through the disabled button.
            if (isCheckingUpdate || isDownloadingUpdate)
                return;

            // 检查 API 配置（支持使用内嵌的默认配置）
            string defaultUrl = SecureConfig.GetApiBaseUrl();
            // The base URL comes from SecureConfig directly, not from apiBaseUrl, so the
            // http-to-https rewrite in LoadSettings does not apply to update requests.
            if (string.IsNullOrEmpty(defaultUrl))
            {
                updateStatusMessage = "❌ API 配置未设置，请先配置服务器地址";
                return;
            }

            updateStatusMessage = "正在检查更新...";
            // The flag is set before the coroutine starts. The coroutine clears it as soon as the
            // request completes, before parsing.
            isCheckingUpdate = true;

            EditorCoroutineUtility.StartCoroutine(
                CheckForUpdatesCoroutine(defaultUrl),
                this
            );
        }

        /// <summary>
        /// 检查更新协程
        /// </summary>
        private IEnumerator CheckForUpdatesCoroutine(string apiUrl)
        {
            // The latest-version path is appended to the trimmed base URL and fetched with a plain
            // GET that carries no token.
            string updateCheckUrl = apiUrl.TrimEnd('/') + "/wp-json/arviewer/v1/latest-version";

            using (UnityWebRequest www = UnityWebRequest.Get(updateCheckUrl))
            {
                www.timeout = 10;

                UnityWebRequestAsyncOperation asyncOp = www.SendWebRequest();

                while (!asyncOp.isDone)
                {
                    yield return null;
                }

                // The flag is cleared before parsing, so a parse error still re-enables the check
                // button.
                isCheckingUpdate = false;

                if (www.result == UnityWebRequest.Result.Success)
                {
                    string jsonResponse = www.downloadHandler.text;

                    try
                    {
                        // A body JsonUtility cannot map may still give an object with null fields,
                        // so latestUpdateInfo can hold an empty version. The time of the check is
                        // stored as DateTime ticks.
                        latestUpdateInfo = JsonUtility.FromJson<UpdateInfo>(jsonResponse);
                        updateStatusMessage = $"✅ 检查完成：最新版本 {latestUpdateInfo.version}";

                        // 保存最后检查时间
                        EditorPrefs.SetString("WebGLPublisher_LastUpdateCheck", System.DateTime.Now.Ticks.ToString());

                        Debug.Log($"[插件更新] 当前版本: {CURRENT_VERSION}, 最新版本: {latestUpdateInfo.version}");
                    }
                    catch (System.Exception e)
                    {
                        updateStatusMessage = $"❌ 解析更新信息失败: {e.Message}";
                        Debug.LogError($"[插件更新] 解析失败: {e.Message}");
                    }
                }
                else
                {
                    // A 404 is reported as "no version records yet" rather than as a network
                    // failure. Other errors show the request's error text.
                    if (www.responseCode == 404)
                    {
                        // 404 通常表示数据库中没有版本记录
                        updateStatusMessage = "⚠️ 暂无版本信息\n请联系管理员在 WordPress 后台「AR应用接口 → 版本管理」中添加版本记录";
                        Debug.LogWarning($"[插件更新] 数据库中暂无版本信息 (404): {updateCheckUrl}\n解决方法: 在 WordPress 后台「版本管理」中添加至少一个版本记录");
                    }
                    else
                    {
                        updateStatusMessage = $"❌ 检查更新失败: {www.error}";
                        Debug.LogError($"[插件更新] 请求失败: {www.error}\n请求地址: {updateCheckUrl}");
                    }
                }
            }
        }

        /// <summary>
        /// 加载版本历史
        /// </summary>
        private void LoadVersionHistory()
        {
            // A second request while one is loading is ignored, and the flag is cleared by the
            // coroutine when the GET completes.
            if (isLoadingVersionHistory)
                return;

            string apiUrl = SecureConfig.GetApiBaseUrl();
            if (string.IsNullOrEmpty(apiUrl))
            {
                updateStatusMessage = "❌ API 配置未设置";
                return;
            }

            isLoadingVersionHistory = true;
            updateStatusMessage = "正在加载版本历史...";

            EditorCoroutineUtility.StartCoroutine(
                LoadVersionHistoryCoroutine(apiUrl),
                this
            );
        }

        /// <summary>
        /// 加载版本历史协程
        /// </summary>
        private IEnumerator LoadVersionHistoryCoroutine(string apiUrl)
        {
            // History comes from its own endpoint with a fifteen-second timeout, longer than the
            // update check's ten.
            string versionHistoryUrl = apiUrl.TrimEnd('/') + "/wp-json/arviewer/v1/version-history";

            using (UnityWebRequest www = UnityWebRequest.Get(versionHistoryUrl))
            {
                www.timeout = 15;

                UnityWebRequestAsyncOperation asyncOp = www.SendWebRequest();

                while (!asyncOp.isDone)
                {
                    yield return null;
                }

                // The loading flag is cleared right after the request completes, before any
                // parsing, so a failure never leaves the panel stuck on "loading".
                isLoadingVersionHistory = false;

                if (www.result == UnityWebRequest.Result.Success)
                {
                    try
                    {
                        string jsonResponse = www.downloadHandler.text;
                        Debug.Log($"[版本历史] 服务器响应: {jsonResponse}");

                        // Unity 的 JsonUtility 不能直接解析顶层数组，需要包裹成对象
                        string wrappedJson = "{\"versions\":" + jsonResponse + "}";
                        // JsonUtility cannot parse a top-level array, so the body is wrapped. For
                        // example, [{...},{...}] becomes {"versions":[{...},{...}]} and fills
                        // wrapper.versions.
                        VersionHistoryWrapper wrapper = JsonUtility.FromJson<VersionHistoryWrapper>(wrappedJson);

                        // A missing or empty array takes the empty-list path, so the panel shows
                        // its "no records" warning rather than fetching again.
                        if (wrapper != null && wrapper.versions != null && wrapper.versions.Count > 0)
                        {
                            versionHistoryList = wrapper.versions;
                            updateStatusMessage = $"✅ 成功加载 {versionHistoryList.Count} 个版本记录";
                            Debug.Log($"[版本历史] 成功加载 {versionHistoryList.Count} 个版本");
                        }
                        else
                        {
                            versionHistoryList = new List<UpdateInfo>();
                            updateStatusMessage = "⚠️ 暂无版本历史记录";
                            Debug.LogWarning("[版本历史] 数据为空");
                        }
                    }
                    catch (System.Exception e)
                    {
                        updateStatusMessage = $"❌ 解析版本历史失败: {e.Message}";
                        Debug.LogError($"[版本历史] 解析失败: {e.Message}");
                        // Parse failures also leave an empty list. Toggling the panel then does
                        // not retry the fetch.
                        versionHistoryList = new List<UpdateInfo>();
                    }
                }
                else
                {
                    if (www.responseCode == 404)
                    {
                        updateStatusMessage = "⚠️ 版本历史接口不可用\n请联系管理员配置 REST API";
                        Debug.LogWarning($"[版本历史] 接口未找到 (404): {versionHistoryUrl}");
                    }
                    else
                    {
                        updateStatusMessage = $"❌ 加载失败: {www.error}";
                        Debug.LogError($"[版本历史] 请求失败: {www.error}\n请求地址: {versionHistoryUrl}");
                    }
                    // HTTP and network failures set an empty list too, so every finished attempt
                    // leaves versionHistoryList non-null.
                    versionHistoryList = new List<UpdateInfo>();
                }
            }
        }

        /// <summary>
        /// 绘制单个版本历史项
        /// </summary>
        private void DrawVersionHistoryItem(UpdateInfo version, int index)
        {
            // 检测是否是亮色或暗色主题
            bool isDarkTheme = EditorGUIUtility.isProSkin;

            // 交替背景色（适配亮暗主题）
            Color bgColor;
            // Rows alternate shades by index parity, with darker grays under the dark editor skin
            // and near-white under the light one.
            if (isDarkTheme)
            {
                bgColor = index % 2 == 0 ? new Color(0.25f, 0.25f, 0.25f) : new Color(0.22f, 0.22f, 0.22f);
            }
            else
            {
                bgColor = index % 2 == 0 ? new Color(0.95f, 0.95f, 0.95f) : new Color(1f, 1f, 1f);
            }

            // The tint is set only for the helpBox background and reset right after, so the row's
            // content uses the default colour.
            GUI.backgroundColor = bgColor;
            EditorGUILayout.BeginVertical(EditorStyles.helpBox);
            GUI.backgroundColor = Color.white;

            // 版本信息行
            EditorGUILayout.BeginHorizontal();

            GUIStyle versionStyle = new GUIStyle(EditorStyles.boldLabel);
            versionStyle.fontSize = 12;

            // 根据版本类型设置颜色（适配亮暗主题）
            if (version.version == CURRENT_VERSION)
            {
                // 当前版本 - 绿色
                versionStyle.normal.textColor = isDarkTheme ? new Color(0.4f, 0.9f, 0.4f) : new Color(0.2f, 0.7f, 0.2f);
                GUILayout.Label("🟢 v" + version.version, versionStyle, GUILayout.Width(100));
                // 添加标签
                GUI.backgroundColor = isDarkTheme ? new Color(0.3f, 0.6f, 0.3f) : new Color(0.7f, 1f, 0.7f);
                GUILayout.Label("当前版本", EditorStyles.miniButton, GUILayout.Width(70));
                GUI.backgroundColor = Color.white;
            }
            else if (CompareVersions(version.version, CURRENT_VERSION) > 0)
            {
                // 新版本 - 蓝色
                versionStyle.normal.textColor = isDarkTheme ? new Color(0.4f, 0.7f, 1f) : new Color(0.1f, 0.4f, 0.8f);
                // Versions higher than the running one get a blue label and a "new" badge.
                GUILayout.Label("🔵 v" + version.version, versionStyle, GUILayout.Width(100));
                // 添加标签
                GUI.backgroundColor = isDarkTheme ? new Color(0.2f, 0.4f, 0.6f) : new Color(0.7f, 0.9f, 1f);
                GUILayout.Label("新版本", EditorStyles.miniButton, GUILayout.Width(70));
                GUI.backgroundColor = Color.white;
            }
            else
            {
                // 旧版本 - 灰色
                versionStyle.normal.textColor = isDarkTheme ? new Color(0.7f, 0.7f, 0.7f) : new Color(0.3f, 0.3f, 0.3f);
                // Lower or unparseable versions end here. Unparseable ones compare as equal, which
                // is not positive.
                GUILayout.Label("⚪ v" + version.version, versionStyle, GUILayout.Width(100));
            }

            GUILayout.FlexibleSpace();

            // 右侧信息
            GUIStyle infoStyle = new GUIStyle(GUI.skin.label);
            infoStyle.fontSize = 10;
            infoStyle.normal.textColor = isDarkTheme ? new Color(0.7f, 0.7f, 0.7f) : new Color(0.4f, 0.4f, 0.4f);
            infoStyle.alignment = TextAnchor.MiddleRight;

            // A missing release date shows "未知" instead of throwing on concatenation.
            GUILayout.Label("📅 " + (version.release_date ?? "未知"), infoStyle, GUILayout.Width(100));
            GUILayout.Label("📦 " + FormatFileSize(version.file_size), infoStyle, GUILayout.Width(80));

            // Force-update entries get a small warning badge only; no action is tied to it in this
            // list.
            if (version.force_update)
            {
                GUI.backgroundColor = new Color(1f, 0.8f, 0.4f);
                GUILayout.Label("⚠️", EditorStyles.miniButton, GUILayout.Width(25));
                GUI.backgroundColor = Color.white;
            }

            EditorGUILayout.EndHorizontal();

            // 更新描述
            if (!string.IsNullOrEmpty(version.description))
            {
                GUILayout.Space(3);

                GUIStyle descStyle = new GUIStyle(GUI.skin.label);
                descStyle.fontSize = 11;
                descStyle.fontStyle = FontStyle.Bold;
                descStyle.normal.textColor = isDarkTheme ? new Color(0.85f, 0.85f, 0.85f) : new Color(0.15f, 0.15f, 0.15f);
                GUILayout.Label(version.description, descStyle);
            }

            // 详细更新日志
            if (!string.IsNullOrEmpty(version.changelog))
            {
                GUILayout.Space(3);

                // 分割线
                Rect lineRect = GUILayoutUtility.GetRect(1, 1, GUILayout.ExpandWidth(true));
                // A one-pixel rectangle drawn across the full width separates the description from
                // the changelog.
                Color lineColor = isDarkTheme ? new Color(0.5f, 0.5f, 0.5f, 0.5f) : new Color(0.6f, 0.6f, 0.6f, 0.5f);
                EditorGUI.DrawRect(lineRect, lineColor);

                GUILayout.Space(3);

                GUIStyle changelogStyle = new GUIStyle(EditorStyles.wordWrappedLabel);
                changelogStyle.fontSize = 10;
                changelogStyle.padding = new RectOffset(5, 5, 2, 2);
                changelogStyle.normal.textColor = isDarkTheme ? new Color(0.8f, 0.8f, 0.8f) : new Color(0.1f, 0.1f, 0.1f);

                // 限制显示长度
                string displayText = version.changelog;
                // Only the first eight lines are shown. A ten-line changelog shows lines one to
                // eight and then "...".
                string[] lines = displayText.Split('\n');
                if (lines.Length > 8)
                {
                    displayText = string.Join("\n", lines, 0, 8) + "\n...";
                }

                GUILayout.Label(displayText, changelogStyle);
            }

            EditorGUILayout.EndVertical();
        }

        /// <summary>
        /// 下载并安装更新
        /// </summary>
        private void DownloadAndInstallUpdate()
        {
            // Download is ignored while one is running or before any check has succeeded, since
            // the URL comes from latestUpdateInfo.
            if (isDownloadingUpdate || latestUpdateInfo == null)
                return;

            // 确认对话框
            bool confirmed = EditorUtility.DisplayDialog(
                "确认更新",
                $"即将下载并安装版本 {latestUpdateInfo.version}\n\n" +
                $"文件大小: {FormatFileSize(latestUpdateInfo.file_size)}\n\n" +
                "更新过程中请勿关闭 Unity\n" +
                "建议先保存当前项目\n\n" +
                "是否继续？",
                "开始更新",
                "取消"
            );

            // Cancelling the confirmation changes no state, so the button stays enabled.
            if (!confirmed)
                return;

            updateStatusMessage = "正在下载更新...";
            isDownloadingUpdate = true;
            updateDownloadProgress = 0f;

            EditorCoroutineUtility.StartCoroutine(
                DownloadAndInstallCoroutine(),
                this
            );
        }

        /// <summary>
        /// 下载并安装协程
        /// </summary>
        private IEnumerator DownloadAndInstallCoroutine()
        {
            // 直接使用服务器返回的下载地址
            string downloadUrl = latestUpdateInfo.download_url;
            // The download always goes to the same file name in the system temp folder.
            // DownloadHandlerFile writes there as the bytes arrive instead of keeping them in
            // memory.
            string tempPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "WebGLPublisher_Update.zip");

            using (UnityWebRequest www = UnityWebRequest.Get(downloadUrl))
            {
                // The request's default download handler is replaced so that the body streams to
                // disk.
                www.downloadHandler = new DownloadHandlerFile(tempPath);
                www.timeout = 300; // 5分钟超时

                UnityWebRequestAsyncOperation asyncOp = www.SendWebRequest();

                // 监控下载进度
                while (!asyncOp.isDone)
                {
                    // The request's progress runs from 0 to 1 and feeds the progress bar on the
                    // Update tab.
                    updateDownloadProgress = asyncOp.progress;
                    yield return null;
                }

                // On failure the flag is reset and a dialog is shown. The plugin folder has not
                // been touched at this point.
                if (www.result != UnityWebRequest.Result.Success)
                {
                    updateStatusMessage = $"❌ 下载失败: {www.error}";
                    isDownloadingUpdate = false;
                    Debug.LogError($"[插件更新] 下载失败: {www.error}");

                    EditorUtility.DisplayDialog("更新失败", $"下载失败：{www.error}", "确定");
                    yield break;
                }
            }

            updateDownloadProgress = 1f;
            updateStatusMessage = "下载完成，正在安装...";
            // A short pause lets the tab repaint with the "installing" text before the blocking
            // file operations start.
            yield return new WaitForSeconds(0.5f);

            // Both paths are relative to the editor's working directory, the project root, so the
            // backup lands next to Assets rather than inside it.
            string currentPath = "Assets/SeltaLin";
            // 备份到项目根目录，而不是Assets内部
            string backupPath = "SeltaLin_Backup_" + System.DateTime.Now.ToString("yyyyMMdd_HHmmss");

            // 开始备份和解压
            try
            {
                // 1. 备份当前版本
                updateStatusMessage = "正在备份当前版本...";
                // The current plugin folder is moved, not copied, to the backup.
                // ExtractToDirectory throws if a file it writes already exists, so clearing the
                // old folder avoids that for its files.
                if (System.IO.Directory.Exists(currentPath))
                {
                    // 移动到项目根目录
                    System.IO.Directory.Move(currentPath, backupPath);
                    Debug.Log($"[插件更新] 已备份到项目根目录: {backupPath}");
                    Debug.Log($"[插件更新] 完整路径: {System.IO.Path.GetFullPath(backupPath)}");
                }

                // 2. 解压新版本
                updateStatusMessage = "正在解压新版本...";
                // The archive is unpacked into Assets, so its own top-level folder decides where
                // the new plugin lands.
                System.IO.Compression.ZipFile.ExtractToDirectory(tempPath, "Assets/");

                // 3. 删除临时文件
                System.IO.File.Delete(tempPath);

                // 刷新资源
                AssetDatabase.Refresh();

                // The flags and status are updated before AssetDatabase has recompiled the new
                // scripts. Any reload that follows re-runs OnEnable and the static constructor.
                updateStatusMessage = "✅ 更新成功！已安装版本 " + latestUpdateInfo.version;
                isDownloadingUpdate = false;

                Debug.Log($"[插件更新] 更新成功！版本: {latestUpdateInfo.version}");

                // 询问是否重启
                bool restart = EditorUtility.DisplayDialog(
                    "更新完成",
                    $"插件已成功更新到版本 {latestUpdateInfo.version}\n\n" +
                    $"旧版本已备份到项目根目录:\n{backupPath}\n\n" +
                    "⚠️ 备份文件夹在 Assets 外层，可手动删除\n\n" +
                    "建议重启 Unity 编辑器以确保所有功能正常\n\n" +
                    "是否立即重启？",
                    "重启 Unity",
                    "稍后重启"
                );

                if (restart)
                {
                    // OpenProject with the current directory reopens this same project, which
                    // restarts the editor with the new plugin code.
                    EditorApplication.OpenProject(System.Environment.CurrentDirectory);
                }
            }
            catch (System.Exception e)
            {
                // On an install error the backup is moved back. Any partly extracted plugin folder
                // is deleted first, because Directory.Move needs the target path to be free.
                updateStatusMessage = $"❌ 安装失败: {e.Message}";
                isDownloadingUpdate = false;
                Debug.LogError($"[插件更新] 安装失败: {e.Message}");

                // 恢复备份的旧版本，删除临时文件
                if (System.IO.Directory.Exists(backupPath))
                {
                    if (System.IO.Directory.Exists(currentPath)) System.IO.Directory.Delete(currentPath, true);
                    System.IO.Directory.Move(backupPath, currentPath);
                }
                // The downloaded ZIP is deleted in both outcomes: above on success, here on
                // failure.
                System.IO.File.Delete(tempPath);

                EditorUtility.DisplayDialog("安装失败", $"安装失败：{e.Message}\n\n请手动安装或联系技术支持", "确定");
            }
        }

        /// <summary>
        /// 比较版本号
        /// 返回: 1 如果 v1 > v2, 0 如果相等, -1 如果 v1 < v2
        /// </summary>
        private int CompareVersions(string v1, string v2)
        {
            // Versions are compared part by part as integers, so "1.10.0" is higher than "1.9.9"
            // because 10 is greater than 9.
            try
            {
                string[] parts1 = v1.Split('.');
                string[] parts2 = v2.Split('.');

                int maxLength = Mathf.Max(parts1.Length, parts2.Length);

                for (int i = 0; i < maxLength; i++)
                {
                    // Missing parts count as zero, so "1.5" equals "1.5.0" and "1.4.6" is lower
                    // than "1.5".
                    int num1 = i < parts1.Length ? int.Parse(parts1[i]) : 0;
                    int num2 = i < parts2.Length ? int.Parse(parts2[i]) : 0;

                    if (num1 > num2) return 1;
                    if (num1 < num2) return -1;
                }

                return 0;
            }
            catch
            {
                // A part that is not an integer, as in "1.4.6-beta", makes int.Parse throw, and
                // the versions count as equal. That disables the download button and marks no row
                // as new.
                return 0; // 解析失败时认为相等
            }
        }

        /// <summary>
        /// 混淆URL，隐藏敏感域名部分
        /// </summary>
        private string ObfuscateUrl(string url)
        {
            if (string.IsNullOrEmpty(url))
                return "***";

            try
            {
                var uri = new Uri(url);
                return $"{uri.Scheme}://{uri.Host}/***";
            }
            catch
            {
                return "***";
            }
        }

        /// <summary>
        /// 清除所有数据
        /// </summary>
        private void ClearAllData()
        {
            // Only the twelve keys SaveSettings writes are deleted. The auto-open, first-import,
            // auto-check and last-check keys stay.
            EditorPrefs.DeleteKey("WebGLPublisher_Username");
            EditorPrefs.DeleteKey("WebGLPublisher_UserId");
            EditorPrefs.DeleteKey("WebGLPublisher_DisplayName");
            EditorPrefs.DeleteKey("WebGLPublisher_IsLoggedIn");
            EditorPrefs.DeleteKey("WebGLPublisher_ProjectName");
            EditorPrefs.DeleteKey("WebGLPublisher_ProjectDescription");
            EditorPrefs.DeleteKey("WebGLPublisher_ProjectVersion");
            EditorPrefs.DeleteKey("WebGLPublisher_ThumbnailPath");
            EditorPrefs.DeleteKey("WebGLPublisher_PublishMode");
            EditorPrefs.DeleteKey("WebGLPublisher_LocalExportPath");
            EditorPrefs.DeleteKey("WebGLPublisher_CompressionMode");
            EditorPrefs.DeleteKey("WebGLPublisher_EnableEncryption");

            // 重新从SecureConfig加载API配置
            apiBaseUrl = SecureConfig.GetApiBaseUrl();
            // The API values are reloaded from SecureConfig instead of being blanked, so the
            // window stays able to log in after a reset.
            apiToken = SecureConfig.GetApiToken();
            username = "";
            password = "";
            userId = "";
            userDisplayName = "";
            isLoggedIn = false;
            projectName = "";
            projectDescription = "";
            projectVersion = "1.0.0";
            thumbnailPath = "";
            // The preview texture reference is dropped and no texture is destroyed here.
            thumbnailTexture = null;
            publishMode = PublishMode.OnlinePublish;
            localExportPath = "";
            compressionMode = CompressionMode.Uncompressed;
            // The reset values match the field initializers and LoadSettings' defaults, so the
            // window looks the same as on a fresh install.
            enableEncryption = false;

            statusMessage = "所有数据已清除";
        }
    }
}
