/*
 * Checks a remote endpoint for a newer plugin version and can download a zip archive and swap it
 * into the project's plugin folder. When the editor loads, AutoCheckUpdate runs a background check
 * at most once a day, using a tick count stored in EditorPrefs, and offers to open this window if
 * the server reports a higher version. Inside the window, the check button builds the endpoint URL
 * from SecureConfig and starts a coroutine that fills latestVersion. The install button is enabled
 * only when that version compares higher than CURRENT_VERSION. Static flags, statusMessage and
 * downloadProgress are written by the coroutines and read by OnGUI on each repaint. Installation
 * downloads to the temp cache, moves the old folder aside as a timestamped backup, extracts the
 * archive into Assets and refreshes the asset database, moving the backup back if any step fails.
 */
using System;
using System.Collections;
using System.IO;
using UnityEditor;
using UnityEngine;
using UnityEngine.Networking;

namespace WebGLPublisher
{
    /// <summary>
    /// 插件更新器 - 自动检查和下载更新
    /// </summary>
    public class PluginUpdater : EditorWindow
    {
        // ==================== 版本配置 ====================
        // 当前版本号 - 每次发布新版本时需要更新这里
        private const string CURRENT_VERSION = "1.4.6";
        
        // API 基础地址通过 SecureConfig.GetApiBaseUrl() 动态获取
        
        // 动态 URL（在方法中初始化）
        private static string updateCheckUrl = "";
        private static string updatePackageUrl = "";
        
        /// <summary>
        /// These flags are static, so they outlive the window instance. OnGUI reads them to disable
        /// buttons, and each coroutine clears its own flag once its request finishes.
        /// </summary>
        private static bool isChecking = false;
        private static bool isDownloading = false;
        private static string statusMessage = "";
        /// <summary>
        /// Only the interactive check assigns this field. The daily background check parses into a
        /// local variable and leaves this field untouched.
        /// </summary>
        private static UpdateInfo latestVersion = null;
        private Vector2 scrollPosition;
        /// <summary>
        /// Holds a fraction from 0 to 1, copied from the request operation's progress. OnGUI
        /// multiplies it by 100 for the label.
        /// </summary>
        private static float downloadProgress = 0f;
        
        /// <summary>
        /// JsonUtility matches JSON keys to field names exactly, so these snake_case names must
        /// stay as they are. Keys missing from the response leave the defaults: null strings, zero
        /// size, false.
        /// </summary>
        [Serializable]
        private class UpdateInfo
        {
            public string version;
            public string description;
            public string download_url;
            public string changelog;
            public string release_date;
            public long file_size;
            public bool force_update;
        }
        
        /// <summary>
        /// 显示更新窗口
        /// </summary>
        public static void ShowWindow()
        {
            // GetWindow focuses an already open window of this type, or creates one if none is
            // open.
            PluginUpdater window = GetWindow<PluginUpdater>("插件更新");
            window.minSize = new Vector2(500, 400);
            window.Show();
        }
        
        /// <summary>
        /// 自动检查更新（在插件加载时调用）
        /// </summary>
        [InitializeOnLoadMethod]
        private static void AutoCheckUpdate()
        {
            // 检查上次检查时间
            if (EditorPrefs.GetBool("WebGLPublisher_AutoCheckUpdate", true))
            {
                // The stored value is DateTime ticks written as a string. The default "0" makes
                // the very first run pass the one-day test. One day is 864,000,000,000 ticks of
                // 100 nanoseconds each.
                long lastCheckTicks = long.Parse(EditorPrefs.GetString("WebGLPublisher_LastUpdateCheck", "0"));
                long currentTicks = DateTime.Now.Ticks;
                long oneDayTicks = TimeSpan.FromDays(1).Ticks;
                
                // 如果距离上次检查超过 1 天，自动检查更新
                if (currentTicks - lastCheckTicks > oneDayTicks)
                {
                    // The timestamp is written only after a successful parse, in either coroutine.
                    // A failed or unconfigured check therefore leaves the old time, and the check
                    // is attempted again the next time this method runs.
                    CheckForUpdatesSilent();
                }
            }
        }
        
        /// <summary>
        /// The whole layout is rebuilt on every GUI event from the static state. Each Begin call
        /// must stay paired with its End call, or the layout errors out.
        /// </summary>
        private void OnGUI()
        {
            GUILayout.Space(10);
            
            // 标题栏
            GUIStyle titleStyle = new GUIStyle(EditorStyles.boldLabel);
            titleStyle.fontSize = 16;
            titleStyle.alignment = TextAnchor.MiddleCenter;
            GUILayout.Label("IxmeRen ARBox - 更新管理", titleStyle);
            
            GUILayout.Space(10);
            
            // 当前版本信息
            EditorGUILayout.BeginVertical("box");
            GUILayout.Label("当前版本信息", EditorStyles.boldLabel);
            EditorGUILayout.LabelField("版本号:", CURRENT_VERSION);
            EditorGUILayout.LabelField("安装位置:", "Assets/SeltaLin/");
            EditorGUILayout.EndVertical();
            
            GUILayout.Space(10);
            
            // 更新服务器信息
            EditorGUILayout.BeginVertical("box");
            GUILayout.Label("更新服务器", EditorStyles.boldLabel);
            
            // API 基础地址
            string apiBaseUrl = SecureConfig.GetApiBaseUrl();
            
            if (string.IsNullOrEmpty(apiBaseUrl))
            {
                EditorGUILayout.HelpBox("⚠️ API 配置未设置，请先配置服务器地址", MessageType.Warning);
            }
            else
            {
                // Only the scheme and host of the configured base reach the screen, because of the
                // masking helper at the bottom.
                EditorGUILayout.LabelField("服务器:", ObfuscateUrl(apiBaseUrl));
                EditorGUILayout.LabelField("更新地址:", ObfuscateUrl(apiBaseUrl) + "/wp-json/arviewer/v1/latest-version");
            }
            EditorGUILayout.EndVertical();
            
            GUILayout.Space(10);
            
            // 最新版本信息
            if (latestVersion != null)
            {
                EditorGUILayout.BeginVertical("box");
                GUILayout.Label("最新版本信息", EditorStyles.boldLabel);
                
                EditorGUILayout.LabelField("版本号:", latestVersion.version);
                EditorGUILayout.LabelField("发布日期:", latestVersion.release_date);
                EditorGUILayout.LabelField("文件大小:", FormatFileSize(latestVersion.file_size));
                
                // 更新说明
                if (!string.IsNullOrEmpty(latestVersion.description))
                {
                    GUILayout.Space(5);
                    GUILayout.Label("更新说明:", EditorStyles.boldLabel);
                    
                    // The scroll area is entered only when description is non-empty. Inside it,
                    // changelog is shown first, and description is used when changelog is null.
                    scrollPosition = EditorGUILayout.BeginScrollView(scrollPosition, GUILayout.Height(100));
                    EditorGUILayout.TextArea(latestVersion.changelog ?? latestVersion.description, GUILayout.ExpandHeight(true));
                    EditorGUILayout.EndScrollView();
                }
                
                EditorGUILayout.EndVertical();
                
                GUILayout.Space(10);
                
                // 版本比较
                if (CompareVersions(latestVersion.version, CURRENT_VERSION) > 0)
                {
                    EditorGUILayout.HelpBox($"✨ 发现新版本 {latestVersion.version}！建议更新", MessageType.Info);
                    
                    if (latestVersion.force_update)
                    {
                        EditorGUILayout.HelpBox("⚠️ 这是强制更新版本，建议立即更新", MessageType.Warning);
                    }
                }
                else
                {
                    EditorGUILayout.HelpBox("✅ 当前已是最新版本", MessageType.Info);
                }
            }
            
            GUILayout.Space(10);
            
            // 状态消息
            if (!string.IsNullOrEmpty(statusMessage))
            {
                EditorGUILayout.HelpBox(statusMessage, MessageType.Info);
                GUILayout.Space(5);
            }
            
            // 下载进度
            if (isDownloading)
            {
                EditorGUI.ProgressBar(
                    GUILayoutUtility.GetRect(18, 18, GUILayout.ExpandWidth(true)),
                    downloadProgress,
                    $"下载中... {downloadProgress * 100:F1}%"
                );
                GUILayout.Space(5);
            }
            
            // 操作按钮
            EditorGUILayout.BeginHorizontal();
            
            // GUI.enabled affects every control drawn after it until it is changed. That is why it
            // is set back to true before the settings section.
            GUI.enabled = !isChecking && !isDownloading;
            if (GUILayout.Button("检查更新", GUILayout.Height(30)))
            {
                CheckForUpdates();
            }
            
            // Installing is possible only after a check has returned a strictly higher version and
            // while no download is running.
            GUI.enabled = !isDownloading && latestVersion != null && CompareVersions(latestVersion.version, CURRENT_VERSION) > 0;
            if (GUILayout.Button("下载并安装", GUILayout.Height(30)))
            {
                DownloadAndInstall();
            }
            
            GUI.enabled = true;
            EditorGUILayout.EndHorizontal();
            
            GUILayout.Space(10);
            
            // 设置选项
            EditorGUILayout.BeginVertical("box");
            // This uses the same key and default (true) that AutoCheckUpdate reads. The preference
            // is written only when the toggle actually changes, not on every repaint.
            bool autoCheck = EditorPrefs.GetBool("WebGLPublisher_AutoCheckUpdate", true);
            bool newAutoCheck = EditorGUILayout.Toggle("启动时自动检查更新", autoCheck);
            if (newAutoCheck != autoCheck)
            {
                EditorPrefs.SetBool("WebGLPublisher_AutoCheckUpdate", newAutoCheck);
            }
            
            EditorGUILayout.HelpBox("启用后，每天启动 Unity 时会自动检查一次更新", MessageType.Info);
            EditorGUILayout.EndVertical();
        }
        
        /// <summary>
        /// 检查更新
        /// </summary>
        private void CheckForUpdates()
        {
            // The guard stops a second check from starting while a check or download is in
            // progress, even if the button state is stale.
            if (isChecking || isDownloading) return;
            
            // 动态获取 API 地址
            string apiBaseUrl = SecureConfig.GetApiBaseUrl();
            if (string.IsNullOrEmpty(apiBaseUrl))
            {
                statusMessage = "❌ API 配置未设置，请先配置服务器地址";
                return;
            }
            
            // TrimEnd stops a base that ends in '/' from producing a double slash before the
            // endpoint path. The coroutine reads this static field when it creates its request, so
            // it must be set before the coroutine starts.
            updateCheckUrl = apiBaseUrl.TrimEnd('/') + "/wp-json/arviewer/v1/latest-version";
            
            statusMessage = "正在检查更新...";
            isChecking = true;
            
            // The window is passed as the coroutine owner. The coroutine then clears isChecking
            // and fills latestVersion for OnGUI to show.
            EditorCoroutineUtility.StartCoroutine(CheckForUpdatesCoroutine(), this);
        }
        
        private static void CheckForUpdatesSilent()
        {
            // 动态获取 API 地址
            string apiBaseUrl = SecureConfig.GetApiBaseUrl();
            // With no configured address, nothing runs and no timestamp is saved, so every later
            // editor load tries again.
            if (string.IsNullOrEmpty(apiBaseUrl))
            {
                // 静默失败，不显示错误
                return;
            }
            
            updateCheckUrl = apiBaseUrl.TrimEnd('/') + "/wp-json/arviewer/v1/latest-version";
            
            // 静默检查，不显示状态消息
            EditorCoroutineUtility.StartCoroutine(CheckForUpdatesCoroutineSilent(), null);
        }
        
        private IEnumerator CheckForUpdatesCoroutine()
        {
            // The request has a 10-second timeout. The loop yields one editor frame at a time
            // until the operation reports it is done.
            using (UnityWebRequest www = UnityWebRequest.Get(updateCheckUrl))
            {
                www.timeout = 10;
                var operation = www.SendWebRequest();
                
                while (!operation.isDone)
                {
                    yield return null;
                }
                
                // The flag is cleared before parsing, so a parse error below still re-enables the
                // check button.
                isChecking = false;
                
                if (www.result == UnityWebRequest.Result.Success)
                {
                    try
                    {
                        // JsonUtility throws on malformed text, which is caught below. The
                        // timestamp saved next also means a manual check postpones the automatic
                        // one by a day.
                        latestVersion = JsonUtility.FromJson<UpdateInfo>(www.downloadHandler.text);
                        statusMessage = $"✅ 检查完成：最新版本 {latestVersion.version}";
                        
                        // 记录检查时间
                        EditorPrefs.SetString("WebGLPublisher_LastUpdateCheck", DateTime.Now.Ticks.ToString());
                        
                        Debug.Log($"[插件更新] 当前版本: {CURRENT_VERSION}, 最新版本: {latestVersion.version}");
                    }
                    catch (Exception ex)
                    {
                        statusMessage = $"❌ 解析更新信息失败: {ex.Message}";
                        Debug.LogError($"[插件更新] 解析失败: {ex.Message}");
                    }
                }
                else
                {
                    // 404 错误表示数据库中暂无版本信息（正常情况）
                    if (www.responseCode == 404)
                    {
                        // A 404 response is taken to mean the server has no version record yet. It
                        // is reported as a warning rather than as a request failure.
                        statusMessage = "⚠️ 暂无版本信息\n请联系管理员在 WordPress 后台「AR应用接口 → 版本管理」中添加版本记录";
                        Debug.LogWarning($"[插件更新] 数据库中暂无版本信息 (404): {updateCheckUrl}\n解决方法: 在 WordPress 后台「版本管理」中添加至少一个版本记录");
                    }
                    else
                    {
                        statusMessage = $"❌ 检查更新失败: {www.error}";
                        Debug.LogError($"[插件更新] 请求失败: {www.error}\n请求地址: {updateCheckUrl}");
                    }
                }
            }
        }
        
        private static IEnumerator CheckForUpdatesCoroutineSilent()
        {
            using (UnityWebRequest www = UnityWebRequest.Get(updateCheckUrl))
            {
                // The background check uses a shorter 5-second timeout and yields the request
                // operation directly instead of polling it. Any failure is dropped without a
                // message or timestamp.
                www.timeout = 5;
                yield return www.SendWebRequest();
                
                if (www.result == UnityWebRequest.Result.Success)
                {
                    try
                    {
                        // If the response lacks a version, CompareVersions catches the null split
                        // and returns 0, so no dialog appears.
                        UpdateInfo update = JsonUtility.FromJson<UpdateInfo>(www.downloadHandler.text);
                        
                        // 记录检查时间
                        EditorPrefs.SetString("WebGLPublisher_LastUpdateCheck", DateTime.Now.Ticks.ToString());
                        
                        // 如果有新版本，显示通知
                        if (CompareVersions(update.version, CURRENT_VERSION) > 0)
                        {
                            // DisplayDialog blocks the editor and returns true for the first
                            // button. Only that choice opens the window, and the window must then
                            // be checked again to load latestVersion.
                            if (EditorUtility.DisplayDialog(
                                "插件更新",
                                $"发现新版本 {update.version}\n\n{update.description}\n\n是否立即查看更新？",
                                "查看更新",
                                "稍后提醒"))
                            {
                                ShowWindow();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Debug.LogError($"[插件更新] 解析失败: {ex.Message}");
                    }
                }
            }
        }
        
        /// <summary>
        /// 下载并安装更新
        /// </summary>
        private void DownloadAndInstall()
        {
            // Declining the confirmation dialog returns before any flag changes, so the window
            // state stays as it was.
            if (isDownloading || latestVersion == null) return;
            
            if (!EditorUtility.DisplayDialog(
                "确认更新",
                $"即将下载并安装版本 {latestVersion.version}\n\n" +
                $"文件大小: {FormatFileSize(latestVersion.file_size)}\n\n" +
                "更新过程中请勿关闭 Unity\n" +
                "建议先备份当前项目\n\n" +
                "是否继续？",
                "开始更新",
                "取消"))
            {
                return;
            }
            
            statusMessage = "正在下载更新...";
            isDownloading = true;
            downloadProgress = 0f;
            
            EditorCoroutineUtility.StartCoroutine(DownloadAndInstallCoroutine(), this);
        }
        
        private IEnumerator DownloadAndInstallCoroutine()
        {
            // The archive always goes to the same file name in the temporary cache folder, and the
            // server's download_url is used unchanged.
            string downloadUrl = latestVersion.download_url;
            string tempPath = Path.Combine(Application.temporaryCachePath, "WebGLPublisher_Update.zip");
            
            // 下载更新包
            using (UnityWebRequest www = UnityWebRequest.Get(downloadUrl))
            {
                www.downloadHandler = new DownloadHandlerFile(tempPath);
                // The download allows up to 300 seconds. DownloadHandlerFile streams the body
                // straight to tempPath instead of keeping it in memory.
                www.timeout = 300;
                
                var operation = www.SendWebRequest();
                
                while (!operation.isDone)
                {
                    downloadProgress = operation.progress;
                    yield return null;
                }
                
                // On a failed download, isDownloading is cleared so the buttons re-enable. yield
                // break ends the coroutine before the plugin folder is touched.
                if (www.result != UnityWebRequest.Result.Success)
                {
                    statusMessage = $"❌ 下载失败: {www.error}";
                    isDownloading = false;
                    Debug.LogError($"[插件更新] 下载失败: {www.error}");
                    EditorUtility.DisplayDialog("更新失败", $"下载失败：{www.error}", "确定");
                    yield break;
                }
            }
            
            downloadProgress = 1f;
            statusMessage = "下载完成，正在安装...";
            
            yield return new WaitForSeconds(0.5f);
            
            // 备份当前版本到 Assets 同级目录
            string currentPath = "Assets/SeltaLin";
            // backupPath has no Assets prefix, so it resolves against the editor's working
            // directory and lands beside Assets, where Unity does not import it. The timestamp
            // format gives 24-hour time to the second.
            string backupPath = "SeltaLin_Backup_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
            
            try
            {
                statusMessage = "正在备份当前版本...";
                
                // 移动（重命名）当前版本文件夹到项目根目录
                if (Directory.Exists(currentPath))
                {
                    // Directory.Move renames the folder in place. If the plugin folder is absent,
                    // no backup is made, and the restore step in the catch block is skipped.
                    Directory.Move(currentPath, backupPath);
                    Debug.Log($"[插件更新] 已备份到项目根目录: {backupPath}");
                    Debug.Log($"[插件更新] 完整路径: {Path.GetFullPath(backupPath)}");
                }
                
                // 解压新版本到 Assets 目录（ZIP 文件包含 SeltaLin 文件夹）
                // ZIP 解压后会自动创建 Assets/SeltaLin
                statusMessage = "正在解压新版本...";
                // The two-argument ExtractToDirectory throws if a file it would write already
                // exists. The old folder is moved away first for this reason. The archive's
                // top-level folder recreates the plugin folder under Assets.
                System.IO.Compression.ZipFile.ExtractToDirectory(tempPath, "Assets/");
                // The temp archive is deleted here after a successful extraction. The catch block
                // deletes it on failure.
                File.Delete(tempPath);
                
                // 刷新资源数据库
                AssetDatabase.Refresh();
                
                statusMessage = $"✅ 更新成功！已安装版本 {latestVersion.version}";
                isDownloading = false;
                
                Debug.Log($"[插件更新] 更新成功！版本: {latestVersion.version}");
                
                // DisplayDialog returns true when the first button, restart, is chosen.
                bool restart = EditorUtility.DisplayDialog(
                    "更新完成",
                    $"插件已成功更新到版本 {latestVersion.version}\n\n" +
                    $"旧版本已备份到项目根目录:\n{backupPath}\n\n" +
                    $"⚠️ 备份文件夹在 Assets 外层，可手动删除\n\n" +
                    "建议重启 Unity 编辑器以确保所有功能正常\n\n" +
                    "是否立即重启？",
                    "重启 Unity",
                    "稍后重启"
                );
                
                if (restart)
                {
                    // Reopening the project at the current working directory restarts the editor
                    // on this same project.
                    EditorApplication.OpenProject(Environment.CurrentDirectory);
                }
            }
            catch (Exception ex)
            {
                // This catch block covers the backup move, the extraction and the asset refresh,
                // so a failure at any of these steps ends up here.
                statusMessage = $"❌ 安装失败: {ex.Message}";
                isDownloading = false;
                Debug.LogError($"[插件更新] 安装失败: {ex.Message}");
                
                // 恢复备份的旧版本，删除临时文件
                if (Directory.Exists(backupPath))
                {
                    // A partially extracted folder is deleted first, because Directory.Move throws
                    // when the destination already exists.
                    if (Directory.Exists(currentPath)) Directory.Delete(currentPath, true);
                    Directory.Move(backupPath, currentPath);
                }
                File.Delete(tempPath);
                EditorUtility.DisplayDialog("安装失败", $"安装失败：{ex.Message}\n\n请手动安装或联系技术支持", "确定");
            }
        }
        
        /// <summary>
        /// 比较版本号
        /// </summary>
        private static int CompareVersions(string v1, string v2)
        {
            // Splits both strings on dots and compares the parts as integers from left to right,
            // counting missing parts as 0. So "1.4" equals "1.4.0", and "1.10.0" beats "1.9.9"
            // because 10 > 9. A non-numeric part such as "5-beta", or a null input, throws and
            // falls into the catch, which returns 0 and is treated as no update.
            try
            {
                string[] parts1 = v1.Split('.');
                string[] parts2 = v2.Split('.');
                
                int maxLength = Mathf.Max(parts1.Length, parts2.Length);
                
                for (int i = 0; i < maxLength; i++)
                {
                    int num1 = i < parts1.Length ? int.Parse(parts1[i]) : 0;
                    int num2 = i < parts2.Length ? int.Parse(parts2[i]) : 0;
                    
                    if (num1 != num2)
                        return num1.CompareTo(num2);
                }
                
                return 0;
            }
            catch
            {
                return 0;
            }
        }
        
        /// <summary>
        /// 格式化文件大小
        /// </summary>
        private string FormatFileSize(long bytes)
        {
            // Divides by 1024 until the value drops below 1024 or the GB unit is reached. For
            // example, 1,572,864 bytes gives 1536 KB, then 1.5, printed as "1.5 MB". The format
            // keeps up to two decimals and drops trailing zeros, and 0 prints as "0 B".
            string[] sizes = { "B", "KB", "MB", "GB" };
            double len = bytes;
            int order = 0;
            
            while (len >= 1024 && order < sizes.Length - 1)
            {
                order++;
                len = len / 1024;
            }
            
            return $"{len:0.##} {sizes[order]}";
        }
        
        /// <summary>
        /// 脱敏处理URL（只显示域名部分）
        /// </summary>
        private string ObfuscateUrl(string url)
        {
            if (string.IsNullOrEmpty(url))
                return "***";
            
            try
            {
                Uri uri = new Uri(url);
                return $"{uri.Scheme}://{uri.Host}/***";
            }
            catch
            {
                return "***";
            }
        }
    }
}
