/*
 * These tests cover four storage helpers. The first is an API config file that must not hold the
 * server address in plain text and returns placeholders once deleted. The second is EditorPrefs
 * secrets that round-trip through encryption and fall back to a caller's default when an entry is
 * unreadable or gone. The third is a four-line encrypted config whose missing route lines take
 * built-in defaults. The fourth is a ZIP helper. The base class gives each test a fresh project as
 * the current directory, so every relative path lands inside it.
 */
using System.IO;
using UnityEditor;
using Xunit;

namespace WebGLPublisher.Tests
{
    /// <summary>The encrypted stores and the ZIP helper that the jobs rest on.</summary>
    public class StorageTests : TestProject
    {
        [Fact]
        public void ApiConfigIsStoredEncryptedAndReadBack()
        {
            ApiConfigManager.SaveApiConfig("https://ar.test", "token-123");
            string stored = File.ReadAllText("ProjectSettings/WebGLPublisherConfig.json");
            // Only the host is checked, to show the address was not written out as plain text.
            Assert.DoesNotContain("ar.test", stored);

            // Clearing the cache makes the next read decrypt the file on disk instead of returning
            // what was just saved.
            ApiConfigManager.ClearCache();
            Assert.Equal(("https://ar.test", "token-123"), ApiConfigManager.GetApiConfig());

            ApiConfigManager.DeleteConfig();
            Assert.False(File.Exists("ProjectSettings/WebGLPublisherConfig.json"));
            // With the file gone, the getter returns the placeholder pair rather than failing.
            Assert.Equal(("https://your-server.com", "YOUR_TOKEN_HERE"), ApiConfigManager.GetApiConfig());
        }

        [Fact]
        public void SecureStringsRoundTripAndFallBackToTheDefault()
        {
            SecureCredentialsManager.SetSecureString("Secret", "p@ssw0rd");
            Assert.NotEqual("p@ssw0rd", EditorPrefs.GetString("Secret"));
            Assert.Equal("p@ssw0rd", SecureCredentialsManager.GetSecureString("Secret"));
            Assert.Equal("p@ssw0rd", SecureCredentialsManager.Decrypt(SecureCredentialsManager.Encrypt("p@ssw0rd")));

            // This is valid Base64 but was not produced by Encrypt, so decrypting fails and the
            // supplied default must come back instead of an exception.
            EditorPrefs.SetString("Broken", "bm90IGEgY2lwaGVy");
            Assert.Equal("fallback", SecureCredentialsManager.GetSecureString("Broken", "fallback"));
            SecureCredentialsManager.DeleteSecureKey("Secret");
            Assert.Equal("fallback", SecureCredentialsManager.GetSecureString("Secret", "fallback"));
            // The first two and last two characters are kept around a fixed mask, so "p@ssw0rd"
            // gives "p@" + "***" + "rd".
            Assert.Equal("p@***rd", SecureCredentialsManager.ObfuscateForLog("p@ssw0rd"));
        }

        [Fact]
        public void SecureConfigReadsTheFourValuesOrTheRouteDefaults()
        {
            SecureConfig.SaveConfig(SecureConfig.EncryptConfig("https://ar.test"), SecureConfig.EncryptConfig("token-123"),
                SecureConfig.EncryptConfig("/login"), SecureConfig.EncryptConfig("/upload"));
            Assert.Equal("https://ar.test", SecureConfig.GetApiBaseUrl());
            Assert.Equal("token-123", SecureConfig.GetApiToken());
            Assert.Equal("/login", SecureConfig.GetLoginRoute());
            Assert.Equal("/upload", SecureConfig.GetUploadRoute());

            // Only the address and token lines are written back, which drops both route lines.
            string[] lines = File.ReadAllLines("Assets/SeltaLin/Editor/.api_config");
            File.WriteAllLines("Assets/SeltaLin/Editor/.api_config", new[] { lines[0], lines[1] });
            SecureConfig.ClearCache();
            Assert.Equal("token-123", SecureConfig.GetApiToken());
            // The token still reads from line two, while each route falls back to its default.
            Assert.Equal("/wp-json/hub/api/aruser_login", SecureConfig.GetLoginRoute());
            Assert.Equal("/wp-json/hub/api/publishARPost", SecureConfig.GetUploadRoute());
        }

        [Fact]
        public void FolderIsZippedAndExtractedBack()
        {
            Directory.CreateDirectory("source/inner");
            File.WriteAllText("source/inner/a.txt", "hello");
            // A non-ZIP file already sits at the archive path, so CompressDirectory has to replace
            // it for the extraction below to work.
            File.WriteAllText("archive.zip", "an older archive");

            ZipUtility.CompressDirectory("source", "archive.zip");
            ZipUtility.DecompressToDirectory("archive.zip", "target");

            // Entries are stored relative to the source folder, so "inner" lands directly under
            // the target.
            Assert.Equal("hello", File.ReadAllText("target/inner/a.txt"));
        }
    }
}
