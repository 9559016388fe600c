using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;

namespace WebGLPublisher.Tests
{
    /// <summary>The platform's stand-in server started in-process on a free port, and the plug-in's encrypted config pointing at it.</summary>
    public abstract class ServerTest : TestProject
    {
        protected const string Token = "stand-in-token-7f3a9c";
        protected readonly string Address = $"https://localhost:{FreePort()}";
        protected readonly string Data = Path.Combine(AppContext.BaseDirectory, "data");
        protected readonly string Storage;
        private WebApplication server;

        protected ServerTest()
        {
            Storage = Path.Combine(Project, "..", "posts");
            Configure(Address);
        }

        protected static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>What the 生成加密配置 menu writes.</summary>
        protected static void Configure(string address)
        {
            SecureConfig.SaveConfig(SecureConfig.EncryptConfig(address), SecureConfig.EncryptConfig(Token),
                SecureConfig.EncryptConfig(SecureConfig.GetLoginRoute()), SecureConfig.EncryptConfig(SecureConfig.GetUploadRoute()));
        }

        protected void StartServer()
        {
            server = PlatformServer.Program.Create(new[]
            {
                "--urls", Address, "--data", Data, "--storage", Storage, "--Logging:LogLevel:Default=Warning"
            });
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
            base.Dispose();
            server?.StopAsync().Wait();
        }
    }
}
