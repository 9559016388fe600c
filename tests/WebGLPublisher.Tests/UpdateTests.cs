/*
 * These tests drive the update tab, the daily check on plug-in load and the update window through
 * queued clicks against a local server that serves version data. Dialog answers are queued with
 * Answer and read in order, and any dialog after them answers false. The installed version is
 * 1.4.6 in these tests, as the verdicts and history marks show. The tests cover how a check is
 * judged, the order of the history, the confirmed install with its backup, the rollback after a
 * failed extraction, and the once-a-day limit kept in an EditorPrefs timestamp.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EditorHost;
using UnityEditor;
using Xunit;

namespace WebGLPublisher.Tests
{
    /// <summary>The 更新 tab, the daily check and the 插件更新 window, against the stand-in server.</summary>
    public class UpdateTests : ServerTest
    {
        /// <summary>
        /// Opens the publisher through its menu item and returns the controls drawn once the update
        /// tab is clicked.
        /// </summary>
        private static List<string> OpenUpdateTab()
        {
            OpenPublisher();
            return Click("更新");
        }

        /// <summary>
        /// The three cases are a newer server version, a server whose newest version equals the
        /// installed one, and an empty version list.
        /// </summary>
        [Theory]
        [InlineData(new[] { "1.4.6", "1.5.0" }, "[help Info] ✨ 发现新版本 1.5.0！建议更新")]
        [InlineData(new[] { "1.4.0", "1.4.6" }, "[help Info] ✅ 当前已是最新版本")]
        [InlineData(new string[0], "[help Info] ⚠️ 暂无版本信息")]
        public void CheckComparesTheServersLatestVersionWithTheCurrentOne(string[] versions, string verdict)
        {
            StartServer(DataWithVersions(versions));
            OpenUpdateTab();
            Click("检查更新");

            // WaitAndDraw lets the request finish before drawing, because the verdict only appears
            // after the response.
            Assert.Contains(WaitAndDraw(), c => c.StartsWith(verdict));
        }

        [Fact]
        public void HistoryListsEveryVersionNewestFirstAndMarksThem()
        {
            StartServer();
            OpenUpdateTab();
            Click("查看版本历史");

            // Only the version rows and their badge labels are kept, so the order can be compared
            // exactly.
            List<string> marks = WaitAndDraw().Where(c => c.Contains(" v1.") || c == "[label] 新版本" || c == "[label] 当前版本").ToList();
            // Versions are newest first, 1.5.0 carries the new-version badge, 1.4.6 shows the
            // current badge twice, and 1.4.0 is unmarked.
            Assert.Equal(new[] { "[label] 🔵 v1.5.0", "[label] 新版本", "[label] 🟢 v1.4.6", "[label] 当前版本", "[label] 当前版本", "[label] ⚪ v1.4.0" }, marks);
        }

        [Fact]
        public void InstallBacksUpTheOldFolderAndExtractsTheNewOneOnlyAfterConfirming()
        {
            // This marker file lets the test tell the old folder from the new one in the backup
            // and after install.
            File.WriteAllText("Assets/SeltaLin/Old.txt", "1.4.6");
            StartServer();
            OpenUpdateTab();
            Click("检查更新");
            List<string> tab = WaitAndDraw();
            // After a check, the details of the server's newest entry are shown in fields.
            Assert.Contains("[field] 版本号: = 1.5.0", tab);
            Assert.Contains("[field] 发布日期: = 2026-12-01", tab);

            // The confirmation is cancelled, so no backup folder and no extracted folder may
            // appear at the project root.
            Answer("取消");
            Click("下载并安装");
            Assert.True(EditorDriver.WaitUntilIdle(TimeSpan.FromMinutes(1)));
            Assert.Equal(new[] { "Assets", "ProjectSettings" }, Directory.GetDirectories(".").Select(Path.GetFileName).Order());

            // The first answer confirms the update and the second declines the restart prompt.
            Answer("开始更新", "稍后重启");
            Click("下载并安装");
            Assert.Contains("[help Info] ✅ 更新成功！已安装版本 1.5.0", WaitAndDraw());
            // Exactly one backup folder must exist, and it must hold the old marker file.
            string backup = Directory.GetDirectories(".", "SeltaLin_Backup_*").Single();
            Assert.Equal("1.4.6", File.ReadAllText(Path.Combine(backup, "Old.txt")));
            Assert.Contains("IxmeRen ARBox 1.5.0", File.ReadAllText("Assets/SeltaLin/README.txt"));
            // The old folder is replaced rather than merged, so its marker is gone.
            Assert.False(File.Exists("Assets/SeltaLin/Old.txt"));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void FailedExtractionPutsTheOldFolderBack(bool fromDailyCheck)
        {
            string data = DataWithVersions("1.4.6", "1.5.0");
            // The new package and the project both hold the folder's .meta file, and the test
            // expects this to make installation fail.
            File.WriteAllText(Path.Combine(data, "versions", "1.5.0", "SeltaLin.meta"), "1.5.0");
            File.WriteAllText("Assets/SeltaLin.meta", "1.4.6");
            File.WriteAllText("Assets/SeltaLin/Old.txt", "1.4.6");
            StartServer(data);
            // The update window is reached either from the daily check on load, by answering the
            // prompt, or from the publisher's tab.
            if (fromDailyCheck)
            {
                EditorPrefs.SetBool("SeltaLin_FirstImport", true);
                EditorPrefs.SetBool("SeltaLin_AutoOpen", false);
                Answer("查看更新");
                Program.LoadPlugin();
            }
            else
            {
                OpenUpdateTab();
            }
            Click("检查更新");
            WaitAndDraw();

            Answer("开始更新");
            Click("下载并安装");
            Assert.Contains(WaitAndDraw(), c => c.Contains("❌ 安装失败: "));
            // The old folder is restored in place, its backup is removed, and the downloaded ZIP
            // is deleted from the per-test temp folder.
            Assert.Equal("1.4.6", File.ReadAllText("Assets/SeltaLin/Old.txt"));
            Assert.Empty(Directory.GetDirectories(".", "SeltaLin_Backup_*"));
            Assert.Empty(Directory.GetFiles(Path.GetTempPath(), "WebGLPublisher_Update.zip", SearchOption.AllDirectories));
        }

        [Fact]
        public void DailyCheckAsksWhenDueAndNotAgainWithinTheDay()
        {
            StartServer();
            // The first import is already done and auto-open is off, so the only prompt on load is
            // the update question; no timestamp exists yet, so the check is due.
            EditorPrefs.SetBool("SeltaLin_FirstImport", true);
            EditorPrefs.SetBool("SeltaLin_AutoOpen", false);
            Answer("查看更新");
            Program.LoadPlugin();
            Assert.Equal("插件更新", EditorWindow.focusedWindow?.titleContent.text);
            // The check time is stored as ticks and must be within a minute of now.
            Assert.InRange(DateTime.Now.Ticks - long.Parse(EditorPrefs.GetString("WebGLPublisher_LastUpdateCheck")), 0, TimeSpan.TicksPerMinute);
            Click("检查更新");
            Assert.Contains("[help Info] ✨ 发现新版本 1.5.0！建议更新", WaitAndDraw());

            EditorDriver.CloseAll();
            Answer("查看更新");
            // A second load on the same day opens nothing, even though an answer is queued.
            Program.LoadPlugin();
            Assert.Null(EditorWindow.focusedWindow);

            // A zero timestamp makes the check due again, but turning auto-check off still keeps
            // the prompt from appearing.
            EditorPrefs.SetString("WebGLPublisher_LastUpdateCheck", "0");
            EditorPrefs.SetBool("WebGLPublisher_AutoCheckUpdate", false);
            Program.LoadPlugin();
            Assert.Null(EditorWindow.focusedWindow);
        }
    }
}
