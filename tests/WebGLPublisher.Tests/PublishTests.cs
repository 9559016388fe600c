/*
 * Runs the publish flows end to end and checks their output against independent references.
 * OwnBuild makes a WebGL build under the same name and compression, and the uploaded or exported
 * zip is opened to compare each entry byte for byte. Online tests read the post the server stored
 * under Storage/<post id>. The local export test reads the folder chosen through a queued answer.
 * Cover tests reload the PNG the plug-in leaves in the temp folder. StoredLogin fills the
 * EditorPrefs of a prior login, so a test can skip the login form.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using UnityEditor;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace WebGLPublisher.Tests
{
    /// <summary>Publishing online and as a local package, and the cover image.</summary>
    public class PublishTests : ServerTest
    {
        /// <summary>
        /// Reads one whole entry into memory. GetEntry returns null for a missing name, so a
        /// missing entry fails the test with an exception here rather than with an assertion.
        /// </summary>
        private static byte[] Entry(ZipArchive zip, string name)
        {
            using (MemoryStream bytes = new MemoryStream())
            {
                zip.GetEntry(name).Open().CopyTo(bytes);
                return bytes.ToArray();
            }
        }

        /// <summary>The Build/ folder of the same build the plug-in makes.</summary>
        private static string OwnBuild(string name, WebGLCompressionFormat format)
        {
            // Builds to temp/own/<name>. The name also prefixes the files in Build/, as in
            // WebGLBuild_Upload.loader.js, so callers pass the name the plug-in uses for its own
            // build.
            string location = Path.Combine(Path.GetTempPath(), "own", name);
            // The setting is global and changes which files Build/ holds. Each caller passes the
            // format its publish path uses: Disabled for the upload and Gzip for the Gzip local
            // export.
            PlayerSettings.WebGL.compressionFormat = format;
            BuildPipeline.BuildPlayer(new BuildPlayerOptions
            {
                scenes = new[] { SceneManager.GetActiveScene().path }, locationPathName = location, target = BuildTarget.WebGL
            });
            return Path.Combine(location, "Build");
        }

        /// <summary>
        /// Colour depends only on the column. Flat index i maps to column i % width, so with width
        /// 1600 index 1714 is column 114. Every row is the same, so the bottom-up row order does
        /// not matter.
        /// </summary>
        private static string Png(string name, int width, int height, Func<int, Color> colourOfColumn)
        {
            Texture2D image = new Texture2D(width, height);
            image.SetPixels(Enumerable.Range(0, width * height).Select(i => colourOfColumn(i % width)).ToArray());
            File.WriteAllBytes(name, image.EncodeToPNG());
            return Path.GetFullPath(name);
        }

        /// <summary>
        /// Marks alice as logged in without calling the server. User id 7 is the id the login test
        /// sees the server give her.
        /// </summary>
        private static void StoredLogin()
        {
            EditorPrefs.SetBool("WebGLPublisher_IsLoggedIn", true);
            EditorPrefs.SetString("WebGLPublisher_UserId", "7");
            EditorPrefs.SetString("WebGLPublisher_DisplayName", "Alice Wang");
        }

        private static void Describe(string title, string description = "一个演示场景")
        {
            EditorDriver.QueueText("应用标题:", title);
            EditorDriver.QueueText("应用介绍:", description);
        }

        [Fact]
        public void OnlinePublishUploadsTheEncryptedBuildWithTheCover()
        {
            StartServer();
            OpenPublisher();
            LogIn("alice", "alice-pass");
            WaitAndDraw();
            Click("截取Game窗口");
            EditorDriver.Focus("IxmeRen发布器");
            Describe("Demo AR");
            Answer("关闭");
            Click("发布到盒子AR平台");
            Assert.Contains("[help] 上传成功！文章ID: 1", WaitAndDraw());

            // The key comes from FileEncryptor's private static field by reflection, so the test
            // can encrypt each reference file on its own.
            string key = (string)typeof(FileEncryptor).GetField("DefaultEncryptionKey", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            string build = OwnBuild("WebGLBuild_Upload", WebGLCompressionFormat.Disabled);
            using (ZipArchive zip = ZipFile.OpenRead(Path.Combine(Storage, "1", "ardata.zip")))
            {
                // Every Build/ file except the loader is checked in encrypted form. The loader is
                // compared as plain bytes below.
                foreach (string file in Directory.GetFiles(build).Where(f => !f.EndsWith(".loader.js")))
                {
                    byte[] stored = Entry(zip, "Build/" + Path.GetFileName(file));
                    // Each encrypted entry starts with its 16-byte IV. The rest must equal AES-CBC
                    // with PKCS7 padding of the reference file, keyed with the 32-byte SHA-256 of
                    // the key's UTF-8 bytes.
                    byte[] iv = stored.Take(16).ToArray();
                    using (Aes aes = Aes.Create())
                    {
                        aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(key));
                        Assert.Equal(iv.Concat(aes.EncryptCbc(File.ReadAllBytes(file), iv, PaddingMode.PKCS7)), stored);
                    }
                }
                // With compression disabled, the build holds the loader plus three files, and all
                // three passed the check above.
                Assert.Equal(3, Directory.GetFiles(build).Length - 1);
                Assert.Equal(File.ReadAllBytes(Path.Combine(build, "WebGLBuild_Upload.loader.js")), Entry(zip, "Build/WebGLBuild_Upload.loader.js"));
                Assert.Contains("\"projectName\": \"Demo AR\"", Encoding.UTF8.GetString(Entry(zip, "modeldata.json")));
                Assert.Contains("应用标题: Demo AR", Encoding.UTF8.GetString(Entry(zip, "README.txt")));
            }
            // Single fails unless the capture left exactly one screenshot in the temp folder. The
            // stored cover must be that file, unchanged.
            string screenshot = Directory.GetFiles(Path.GetTempPath(), "IxmeRen_Screenshot_*.png").Single();
            Assert.Equal(File.ReadAllBytes(screenshot), File.ReadAllBytes(Path.Combine(Storage, "1", "cover.png")));
        }

        [Fact]
        public void TitleAndDescriptionReachThePackageAsTyped()
        {
            StartServer();
            StoredLogin();
            OpenPublisher();
            Click("发布");
            // A backslash, a slash and quotes in the fields must come back unchanged when
            // modeldata.json is parsed, so the plug-in has to escape them in the JSON.
            Describe("Demo\\AR 1/2", "C:\\demo\\ar");
            EditorDriver.QueueText("版本号:", "1.0 \"beta\"");
            // 关闭 answers the dialog the finished publish raises.
            Answer("关闭");
            Click("发布到盒子AR平台");
            Assert.Contains("[help] 上传成功！文章ID: 1", WaitAndDraw());

            using (ZipArchive zip = ZipFile.OpenRead(Path.Combine(Storage, "1", "ardata.zip")))
            {
                JsonElement model = JsonDocument.Parse(Entry(zip, "modeldata.json")).RootElement;
                Assert.Equal(("Demo\\AR 1/2", "1.0 \"beta\"", "C:\\demo\\ar"),
                    (model.GetProperty("projectName").GetString(), model.GetProperty("version").GetString(), model.GetProperty("description").GetString()));
            }
        }

        [Fact]
        public void PostRefusedByTheServerShowsItsReason()
        {
            StartServer();
            StoredLogin();
            // The server knows no user 999, so it refuses the post with its own reason and creates
            // nothing under Storage.
            EditorPrefs.SetString("WebGLPublisher_UserId", "999");
            OpenPublisher();
            Click("发布");
            Describe("Demo AR");
            Click("发布到盒子AR平台");

            Assert.Contains("[help] 上传失败: 用户不存在: 999", WaitAndDraw());
            Assert.False(Directory.Exists(Storage));
        }

        [Fact]
        public void LocalExportWritesTheBuildAsBuiltIntoTheChosenFolder()
        {
            // A StreamingAssets file checks that the export carries that folder beside Build/.
            Directory.CreateDirectory("Assets/StreamingAssets");
            File.WriteAllText("Assets/StreamingAssets/settings.txt", "streamed");
            string exports = Directory.CreateDirectory(Path.Combine(Project, "..", "exports")).FullName;
            OpenPublisher();
            Click("发布");
            Click("本地打包");
            Answer(exports);
            Click("选择文件夹");
            Click("Gzip压缩（推荐）");
            Describe("Demo AR");
            Answer("关闭");
            Click("导出到本地");
            WaitAndDraw();

            string archive = Directory.GetFiles(exports).Single();
            // The archive name is the title followed by an 8-digit and a 6-digit group.
            Assert.Matches(@"^Demo AR_\d{8}_\d{6}\.zip$", Path.GetFileName(archive));
            // The reference uses Gzip to match the option clicked. Unlike the upload, every Build/
            // file, loader included, must equal the plug-in's file unencrypted.
            string build = OwnBuild("WebGLBuild", WebGLCompressionFormat.Gzip);
            using (ZipArchive zip = ZipFile.OpenRead(archive))
            {
                foreach (string file in Directory.GetFiles(build))
                {
                    Assert.Equal(File.ReadAllBytes(file), Entry(zip, "Build/" + Path.GetFileName(file)));
                }
                Assert.Equal("streamed", Encoding.UTF8.GetString(Entry(zip, "StreamingAssets/settings.txt")));
                Assert.Contains("\"encrypted\": false", Encoding.UTF8.GetString(Entry(zip, "modeldata.json")));
                Assert.Contains("应用标题: Demo AR", Encoding.UTF8.GetString(Entry(zip, "README.txt")));
            }
        }

        [Fact]
        public void UnsavedSceneFailsTheBuildAndWritesNoPackage()
        {
            string exports = Directory.CreateDirectory(Path.Combine(Project, "..", "exports")).FullName;
            // The active scene is new and has never been saved, so the plug-in's build must fail
            // and the exports folder must stay empty.
            SceneManager.SetActiveScene(SceneManager.CreateScene("Unsaved"));
            OpenPublisher();
            Click("发布");
            Click("本地打包");
            Answer(exports);
            Click("选择文件夹");
            Describe("Demo AR");
            Click("导出到本地");

            Assert.Contains("[help] WebGL构建失败", WaitAndDraw());
            Assert.Empty(Directory.GetFiles(exports));
        }

        [Fact]
        public void CoverFileIsCroppedFromItsCentreOrUsedAsItIs()
        {
            // The centre crop of 900 rows at 800:525 is 900 × 800 / 525 ≈ 1371 columns wide. That
            // leaves about (1600 − 1371) / 2 ≈ 114 columns on each side. Red marks columns below
            // 114 and blue columns from 1486, so any off-centre crop shows a non-green pixel after
            // scaling to 800x525.
            string wide = Png("wide.png", 1600, 900, x => x < 114 ? new Color(1, 0, 0) : x >= 1486 ? new Color(0, 0, 1) : new Color(0, 1, 0));
            string exact = Png("exact.png", 800, 525, x => Color.gray);
            StoredLogin();
            OpenPublisher();
            Click("发布");
            Answer(wide);
            Click("选择封面图片");

            Assert.Contains("[texture] 800x525", EditorDriver.Draw());
            Texture2D cover = new Texture2D(2, 2);
            // The cropped cover is the single IxmeRen_Cropped_*.png the plug-in wrote to the temp
            // folder.
            cover.LoadImage(File.ReadAllBytes(Directory.GetFiles(Path.GetTempPath(), "IxmeRen_Cropped_*.png").Single()));
            Assert.Equal((800, 525), (cover.width, cover.height));
            Assert.All(cover.GetPixels(0, 0, 800, 525), c => Assert.Equal((0f, 1f, 0f), (c.r, c.g, c.b)));

            Click("清除封面");
            Assert.DoesNotContain("[texture] 800x525", EditorDriver.Draw());
            // exact.png already has the cover size, so it is accepted without cropping.
            Answer(exact);
            Click("选择封面图片");
            Assert.Contains("[help] ✅ 图片尺寸正确 (800x525)", EditorDriver.Draw());
            // After the window closes, the stored thumbnail path is the exact file's own path, not
            // a cropped copy.
            EditorDriver.CloseAll();
            Assert.Equal(exact, EditorPrefs.GetString("WebGLPublisher_ThumbnailPath"));
        }

        [Fact]
        public void GameViewCaptureRendersTheMainCameraAsTheCover()
        {
            StoredLogin();
            OpenPublisher();
            Click("发布");
            Click("截取Game窗口");
            // Capturing focuses GameView, so focus is moved back before the publisher is drawn.
            Assert.Equal("GameView", EditorWindow.focusedWindow.titleContent.text);
            EditorDriver.Focus("IxmeRen发布器");

            List<string> window = EditorDriver.Draw();
            Assert.Contains("[help] ✅ 截图成功！(800x525)", window);
            Assert.Contains("[texture] 800x525", window);
            Texture2D cover = new Texture2D(2, 2);
            cover.LoadImage(File.ReadAllBytes(Directory.GetFiles(Path.GetTempPath(), "IxmeRen_Screenshot_*.png").Single()));
            // Every pixel must lie within 0.01 of the main camera's background colour in red and
            // in blue. Green is not compared.
            Color background = Camera.main.backgroundColor;
            Assert.Equal((800, 525), (cover.width, cover.height));
            Assert.All(cover.GetPixels(0, 0, 800, 525), c => Assert.True(Math.Abs(c.b - background.b) < 0.01f && Math.Abs(c.r - background.r) < 0.01f));
        }
    }
}
