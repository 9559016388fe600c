// Stand-in for the AR platform's WordPress server: not the server rebuilt. Only the routes the
// plug-in calls, every answer computed from the request and the data files beside it. HTTPS with
// the self-signed localhost certificate in cert/ (clients trust it through SSL_CERT_DIR).
//   dotnet run --project stubs/Server -- --urls https://localhost:5443
// Settings: --data FOLDER (token.txt, users.json, versions.json, versions/<version>/SeltaLin/),
// --storage FOLDER (where uploaded posts go; default under the system temp folder).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;

namespace PlatformServer
{
    public static class Program
    {
        private static readonly JsonSerializerOptions DataOptions = new JsonSerializerOptions { ReadCommentHandling = JsonCommentHandling.Skip };

        private sealed class User
        {
            public string user_name { get; set; }
            public string password { get; set; }
            public string user_id { get; set; }
            public string display_name { get; set; }
        }

        private sealed class Version
        {
            public string version { get; set; }
            public string description { get; set; }
            public string download_url { get; set; }
            public string changelog { get; set; }
            public string release_date { get; set; }
            public long file_size { get; set; }
            public bool force_update { get; set; }
        }

        public static void Main(string[] args) => Create(args).Run();

        public static WebApplication Create(string[] args)
        {
            string here = AppContext.BaseDirectory;
            WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
            builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureHttpsDefaults(https =>
                https.ServerCertificate = X509Certificate2.CreateFromPemFile(Path.Combine(here, "cert", "localhost.pem"), Path.Combine(here, "localhost.key"))));
            WebApplication app = builder.Build();
            string data = app.Configuration["data"] ?? Path.Combine(here, "data");
            string storage = app.Configuration["storage"] ?? Path.Combine(Path.GetTempPath(), "platform-server-posts");

            string Token() => File.ReadAllLines(Path.Combine(data, "token.txt")).Last(l => l.Trim() != "" && !l.StartsWith("#")).Trim();
            List<User> Users() => JsonSerializer.Deserialize<List<User>>(File.ReadAllText(Path.Combine(data, "users.json")), DataOptions);
            string Address(HttpRequest request) => $"{request.Scheme}://{request.Host}";
            IResult Refuse(string message) => Results.Json(new { success = false, message });

            app.MapPost("/wp-json/hub/api/aruser_login", async (HttpRequest request) =>
            {
                IFormCollection form = await request.ReadFormAsync();
                User user = Users().FirstOrDefault(u => u.user_name == form["user_name"]);
                if (form["token"] != Token()) return Refuse("API令牌无效");
                if (user == null) return Refuse($"用户不存在: {form["user_name"]}");
                // Passwords are compared as plain text read from users.json, whereas WordPress
                // stores only password hashes and checks the typed password against the hash.
                if (user.password != form["user_password"]) return Refuse("密码错误");
                return Results.Json(new { success = true, message = "登录成功", user.user_id, user.user_name, user.display_name });
            });

            app.MapPost("/wp-json/hub/api/publishARPost", async (HttpRequest request) =>
            {
                IFormCollection form = await request.ReadFormAsync();
                IFormFile archive = form.Files["ardata_file"];
                if (form["token"] != Token()) return Refuse("API令牌无效");
                if (!Users().Any(u => u.user_id == form["user_id"])) return Refuse($"用户不存在: {form["user_id"]}");
                if (string.IsNullOrWhiteSpace(form["title"])) return Refuse("标题不能为空");
                if (archive == null || !IsZip(archive)) return Refuse("ardata_file 不是有效的ZIP文件");

                string address = Address(request);
                int postId;
                string folder;
                lock (storage)
                {
                    Directory.CreateDirectory(storage);
                    // Post IDs come from the storage folders: one more than the largest numeric
                    // folder name, so an empty folder gives 1 and folders 1, 2 and 7 give 8.
                    // WordPress instead takes IDs from its posts table, which pages and other
                    // posts share.
                    postId = Directory.GetDirectories(storage).Select(d => int.TryParse(Path.GetFileName(d), out int id) ? id : 0).DefaultIfEmpty(0).Max() + 1;
                    folder = Directory.CreateDirectory(Path.Combine(storage, postId.ToString())).FullName;
                }
                using (FileStream zip = File.Create(Path.Combine(folder, "ardata.zip"))) await archive.CopyToAsync(zip);
                string thumbnailUrl = "";
                string cover = form["cover_image"];
                if (!string.IsNullOrEmpty(cover))
                {
                    // data:image/<extension>;base64,<data>
                    string extension = cover.Substring(11, cover.IndexOf(';') - 11);
                    File.WriteAllBytes(Path.Combine(folder, "cover." + extension), Convert.FromBase64String(cover.Substring(cover.IndexOf(',') + 1)));
                    thumbnailUrl = $"{address}/uploads/{postId}/cover.{extension}";
                }
                var post = new
                {
                    post_id = postId,
                    title = form["title"].ToString(),
                    url = $"{address}/ar/{postId}",
                    config_url = $"{address}/ar/{postId}/modeldata.json",
                    thumbnail_url = thumbnailUrl
                };
                File.WriteAllText(Path.Combine(folder, "post.json"), JsonSerializer.Serialize(new
                {
                    post,
                    user_id = form["user_id"].ToString(),
                    content = form["content"].ToString(),
                    version = form["version"].ToString(),
                    source = form["source"].ToString()
                }));
                return Results.Json(new { success = true, message = "发布成功", data = post });
            });

            List<Version> Versions(HttpRequest request)
            {
                List<Version> versions = JsonSerializer.Deserialize<List<Version>>(File.ReadAllText(Path.Combine(data, "versions.json")), DataOptions);
                foreach (Version v in versions)
                {
                    v.download_url = $"{Address(request)}/downloads/{v.version}.zip";
                    v.file_size = Package(data, v.version).Length;
                }
                return versions.OrderByDescending(v => v.version, Comparer<string>.Create(CompareVersions)).ToList();
            }

            app.MapGet("/wp-json/arviewer/v1/latest-version", (HttpRequest request) =>
            {
                Version latest = Versions(request).FirstOrDefault();
                return latest == null ? Results.NotFound(new { code = "no_version", message = "暂无版本信息" }) : Results.Json(latest);
            });

            app.MapGet("/wp-json/arviewer/v1/version-history", (HttpRequest request) => Results.Json(Versions(request)));

            app.MapGet("/downloads/{version}.zip", (string version) =>
                Directory.Exists(Path.Combine(data, "versions", version))
                    ? Results.File(Package(data, version), "application/zip", version + ".zip")
                    : Results.NotFound());

            return app;
        }

        private static bool IsZip(IFormFile file)
        {
            try
            {
                using (Stream stream = file.OpenReadStream())
                using (new ZipArchive(stream, ZipArchiveMode.Read))
                {
                    return true;
                }
            }
            catch (InvalidDataException)
            {
                return false;
            }
        }

        /// <summary>A version's folder zipped, its SeltaLin/ folder at the archive's root.</summary>
        private static byte[] Package(string data, string version)
        {
            using (MemoryStream zip = new MemoryStream())
            {
                ZipFile.CreateFromDirectory(Path.Combine(data, "versions", version), zip, CompressionLevel.Optimal, false);
                return zip.ToArray();
            }
        }

        /// <summary>Number by number: 1.10.0 is newer than 1.9.2.</summary>
        private static int CompareVersions(string a, string b)
        {
            int[] x = a.Split('.').Select(int.Parse).ToArray();
            int[] y = b.Split('.').Select(int.Parse).ToArray();
            for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
            {
                int c = (i < x.Length ? x[i] : 0).CompareTo(i < y.Length ? y[i] : 0);
                if (c != 0) return c;
            }
            return 0;
        }
    }
}
