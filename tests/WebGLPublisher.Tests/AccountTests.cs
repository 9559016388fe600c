/*
 * Drives the publisher window as a user would, against the server that ServerTest starts. Field
 * text is queued with QueueText before the click that reads it, and dialog answers are queued with
 * Answer before the click that raises the dialog. Results are checked in the control strings that
 * EditorDriver.Draw or WaitAndDraw return, and in the EditorPrefs keys the plug-in writes.
 */
using System.Collections.Generic;
using System.IO;
using UnityEditor;
using Xunit;

namespace WebGLPublisher.Tests
{
    /// <summary>Logging in and out, testing the connection and writing the encrypted config, against the stand-in server.</summary>
    public class AccountTests : ServerTest
    {
        [Fact]
        public void RightPasswordLogsInAndKeepsTheUser()
        {
            StartServer();
            OpenPublisher();
            LogIn("alice", "alice-pass");

            List<string> window = WaitAndDraw();
            Assert.Contains("[help Info] 已登录: Alice Wang", window);
            Assert.Contains("[toggle on] 发布", window);
            Assert.True(EditorPrefs.GetBool("WebGLPublisher_IsLoggedIn"));
            Assert.Equal("7", EditorPrefs.GetString("WebGLPublisher_UserId"));
        }

        [Fact]
        public void WrongOrMissingPasswordDoesNotLogIn()
        {
            StartServer();
            OpenPublisher();
            // Only the user name is filled, so the login button must stay disabled until a
            // password is given too.
            EditorDriver.QueueText("用户名/邮箱:", "alice");
            Assert.Contains("[button, disabled] 登录", EditorDriver.Draw());

            LogIn("alice", "not-her-password");
            Assert.Contains("[help] 登录失败: 密码错误", WaitAndDraw());
            Assert.False(EditorPrefs.GetBool("WebGLPublisher_IsLoggedIn"));
        }

        [Fact]
        public void LogOutAfterConfirmingClearsTheUser()
        {
            StartServer();
            OpenPublisher();
            LogIn("alice", "alice-pass");
            WaitAndDraw();
            // After login the window is on the 发布 tab, so the 登录 tab is clicked to get back to the
            // page holding 注销登录.
            Click("登录");

            // A cancelled confirmation must leave the login in place. Only the ok answer clears
            // IsLoggedIn and empties UserId.
            Answer("cancel");
            Click("注销登录");
            Assert.True(EditorPrefs.GetBool("WebGLPublisher_IsLoggedIn"));
            Answer("ok");
            Click("注销登录");
            Assert.False(EditorPrefs.GetBool("WebGLPublisher_IsLoggedIn"));
            Assert.Equal("", EditorPrefs.GetString("WebGLPublisher_UserId"));
            Assert.Contains("[button, disabled] 登录", EditorDriver.Draw());
        }

        [Fact]
        public void TestConnectionTellsAnAnsweringServerFromAnAbsentOne()
        {
            StartServer();
            OpenPublisher();
            Click("设置");
            Click("测试连接");
            Assert.Contains("[help] ✅ 连接成功！服务器响应正常", WaitAndDraw());

            // The second half points the config at a port that FreePort has just released, where
            // no server is started, so the attempt must fail and report status code 0.
            EditorDriver.CloseAll();
            Configure($"https://localhost:{FreePort()}");
            OpenPublisher();
            Click("设置");
            Click("测试连接");
            Assert.Contains(WaitAndDraw(), c => c.StartsWith("[help] 连接失败:") && c.EndsWith("(Code: 0)"));
        }

        [Fact]
        public void ConfigMenuWritesTheFourValuesEncrypted()
        {
            // The config file is deleted and SecureConfig's cache cleared first, so the assertions
            // read only what the menu writes.
            File.Delete("Assets/SeltaLin/Editor/.api_config");
            SecureConfig.ClearCache();
            StartEditor();
            Assert.True(EditorApplication.ExecuteMenuItem("Tools/WebGL Publisher/生成加密配置"));
            EditorDriver.QueueText("API地址:", Address);
            EditorDriver.QueueText("API令牌:", Token);
            Click("保存加密配置");

            // Four lines, one per value. The token must not appear as plain text, yet the getters
            // return it decoded.
            Assert.Equal(4, File.ReadAllLines("Assets/SeltaLin/Editor/.api_config").Length);
            Assert.DoesNotContain(Token, File.ReadAllText("Assets/SeltaLin/Editor/.api_config"));
            Assert.Equal(Address, SecureConfig.GetApiBaseUrl());
            Assert.Equal(Token, SecureConfig.GetApiToken());
            // Neither route was typed into the menu, so these are the values it saved by itself.
            Assert.Equal("/wp-json/hub/api/aruser_login", SecureConfig.GetLoginRoute());
            Assert.Equal("/wp-json/hub/api/publishARPost", SecureConfig.GetUploadRoute());
        }
    }
}
