/*
 * Checks the plug-in's start-up and window behaviour. It reads controls from the strings
 * EditorDriver.Draw returns and stored choices from EditorPrefs, with each dialog answer queued
 * before the action that asks.
 */
using System.Linq;
using EditorHost;
using UnityEditor;
using Xunit;

namespace WebGLPublisher.Tests
{
    /// <summary>Loading the plug-in, its menu item and the 设置 tab.</summary>
    public class EditorStartTests : TestProject
    {
        [Fact]
        public void FirstLoadOpensTheWindowAndStoresTheAnswer()
        {
            // The queued ok answers the first-load question. The window then opens and true is
            // stored under SeltaLin_AutoOpen. With that key set to false, a second load opens
            // nothing.
            Answer("ok");
            Program.LoadPlugin();
            Assert.Equal("IxmeRen发布器", EditorWindow.focusedWindow?.titleContent.text);
            Assert.True(EditorPrefs.GetBool("SeltaLin_AutoOpen"));

            EditorDriver.CloseAll();
            EditorPrefs.SetBool("SeltaLin_AutoOpen", false);
            Program.LoadPlugin();
            Assert.Null(EditorWindow.focusedWindow);
        }

        [Fact]
        public void MenuItemOpensTheWindowWithItsFourTabs()
        {
            StartEditor();
            Assert.True(EditorApplication.ExecuteMenuItem("Window/IxmeRen ARBox Publisher"));

            Assert.Equal(new[] { "[toggle on] 登录", "[toggle off] 发布", "[toggle off] 设置", "[toggle off] 更新" },
                EditorDriver.Draw().Where(c => c.StartsWith("[toggle")));
        }

        [Fact]
        public void SettingsTabStoresThePreferenceAndClearsDataOnlyAfterConfirming()
        {
            EditorPrefs.SetString("WebGLPublisher_ProjectName", "Demo App");
            StartEditor();
            EditorApplication.ExecuteMenuItem("Window/IxmeRen ARBox Publisher");
            Assert.Contains(Click("设置"), c => c.Contains("当前版本 2022.3.62f1 已完全测试并验证兼容"));

            Click("Unity 启动时自动打开此窗口");
            Assert.True(EditorPrefs.GetBool("SeltaLin_AutoOpen"));

            // Cancel must keep the stored project name. Only ok removes the key itself, so HasKey
            // turns false rather than the value becoming blank.
            Answer("cancel");
            Click("清除所有数据");
            Assert.Equal("Demo App", EditorPrefs.GetString("WebGLPublisher_ProjectName"));
            Answer("ok");
            Click("清除所有数据");
            Assert.False(EditorPrefs.HasKey("WebGLPublisher_ProjectName"));
            Assert.Contains("[help] 所有数据已清除", EditorDriver.Draw());
        }
    }
}
