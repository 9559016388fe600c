/*
 * Gives each test instance its own server address and encrypted config. The constructor picks a
 * free port and writes the config before the test runs. StartServer then starts the platform
 * server on that address with the given data and the Storage folder. Dispose stops the server
 * after the base cleanup.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;

namespace WebGLPublisher.Tests
{
    /// <summary>The platform's stand-in server started in-process on a free port, and the plug-in's encrypted config pointing at it.</summary>
    public abstract class ServerTest : TestProject
    {
        protected const string Token = "stand-in-token-7f3a9c";
        /// <summary>
        /// FreePort runs when each instance is made, so each test gets a separate port.
        /// </summary>
        protected readonly string Address = $"https://localhost:{FreePort()}";
        protected readonly string Data = Path.Combine(AppContext.BaseDirectory, "data");
        protected readonly string Storage;
        private WebApplication server;

        protected ServerTest()
        {
            // Storage sits beside the project folder. Tests expect it to be absent until the
            // server stores a post.
            Storage = Path.Combine(Project, "..", "posts");
            Configure(Address);
        }

        protected static int FreePort()
        {
            // Port 0 lets the system pick an unused port, which is read back and released so the
            // server can bind it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>What the 生成加密配置 menu writes.</summary>
        protected static void Configure(string address)
        {
            // Each value is encrypted separately. The two routes are the ones SecureConfig already
            // reports, so only the address and token change.
            SecureConfig.SaveConfig(SecureConfig.EncryptConfig(address), SecureConfig.EncryptConfig(Token),
                SecureConfig.EncryptConfig(SecureConfig.GetLoginRoute()), SecureConfig.EncryptConfig(SecureConfig.GetUploadRoute()));
        }

        /// <summary>A copy of the server's data offering only these versions.</summary>
        protected string DataWithVersions(params string[] versions)
        {
            // Every data file is copied beside the project. Then versions.json is rewritten to
            // hold only the entries whose version field is one of the given versions.
            string copy = Path.Combine(Project, "..", "data");
            foreach (string file in Directory.GetFiles(Data, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(copy, Path.GetRelativePath(Data, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            // Comments in versions.json are skipped when parsing. Each kept entry is deep-cloned
            // because a JsonNode can belong to only one parent array.
            JsonArray offered = (JsonArray)JsonNode.Parse(File.ReadAllText(Path.Combine(Data, "versions.json")), null,
                new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip });
            File.WriteAllText(Path.Combine(copy, "versions.json"),
                new JsonArray(offered.Where(v => versions.Contains((string)v["version"])).Select(v => v.DeepClone()).ToArray()).ToJsonString());
            return copy;
        }

        protected void StartServer(string data = null)
        {
            server = PlatformServer.Program.Create(new[]
            {
                "--urls", Address, "--data", data ?? Data, "--storage", Storage, "--Logging:LogLevel:Default=Warning"
            });
            // Blocks until the server has started, so a request made right after reaches it.
            server.StartAsync().Wait();
        }

        protected static void LogIn(string user, string password)
        {
            UnityEditor.EditorDriver.QueueText("用户名/邮箱:", user);
            UnityEditor.EditorDriver.QueueText("密码:", password);
            Click("登录");
        }

        public override void Dispose()
        {
            // The base cleanup runs first, then the server stops.
            base.Dispose();
            server?.StopAsync().Wait();
        }
    }
}
