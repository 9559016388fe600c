// Stand-in for Unity's API (build settings, the WebGL build, scene saving), written from the
// plug-in's calls: not Unity rebuilt. The WebGL compiler is not rebuilt either: a build writes
// index.html and the four Build/ files, the .data holding the scene's objects as JSON and the
// others placeholder text, gzip-compressed when the settings ask for it.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using UnityEditor.Build.Reporting;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace UnityEditor
{
    public enum BuildTarget { WebGL = 20, StandaloneLinux64 = 24 }

    public enum BuildTargetGroup { WebGL = 25 }

    public enum BuildOptions { None = 0 }

    /// <summary>
    /// Unity's enum also has Brotli, as 0; it is absent here, so only gzip or no compression can be
    /// set.
    /// </summary>
    public enum WebGLCompressionFormat { Gzip = 1, Disabled = 2 }

    public struct BuildPlayerOptions
    {
        public string[] scenes;
        public string locationPathName;
        public BuildTarget target;
        public BuildOptions options;
    }

    public static class EditorUserBuildSettings
    {
        public static BuildTarget activeBuildTarget { get; private set; } = BuildTarget.StandaloneLinux64;

        /// <summary>
        /// The switch always succeeds here and takes effect at once, whereas Unity returns false
        /// when the switch fails, for example when the target's build support is not installed.
        /// </summary>
        public static bool SwitchActiveBuildTarget(BuildTargetGroup targetGroup, BuildTarget target)
        {
            activeBuildTarget = target;
            return true;
        }
    }

    public static class PlayerSettings
    {
        /// <summary>Targets whose graphics API list is set by hand rather than chosen automatically.</summary>
        private static readonly Dictionary<BuildTarget, GraphicsDeviceType[]> GraphicsApis = new Dictionary<BuildTarget, GraphicsDeviceType[]>();

        public static bool GetUseDefaultGraphicsAPIs(BuildTarget platform) => !GraphicsApis.ContainsKey(platform);

        public static void SetUseDefaultGraphicsAPIs(BuildTarget platform, bool automatic)
        {
            if (automatic) GraphicsApis.Remove(platform);
            else if (!GraphicsApis.ContainsKey(platform)) GraphicsApis[platform] = new GraphicsDeviceType[0];
        }

        public static GraphicsDeviceType[] GetGraphicsAPIs(BuildTarget platform) =>
            GraphicsApis.TryGetValue(platform, out GraphicsDeviceType[] apis) ? apis : new GraphicsDeviceType[0];

        public static void SetGraphicsAPIs(BuildTarget platform, GraphicsDeviceType[] apis) => GraphicsApis[platform] = apis;

        public static class WebGL
        {
            public static WebGLCompressionFormat compressionFormat { get; set; } = WebGLCompressionFormat.Gzip;
        }
    }

    public static class BuildPipeline
    {
        /// <summary>Fails, with the reason in the report's steps, for a target that is not the active one or a scene that is not open.</summary>
        public static BuildReport BuildPlayer(BuildPlayerOptions buildPlayerOptions)
        {
            Stopwatch watch = Stopwatch.StartNew();
            string openScene = SceneManager.GetActiveScene().path;
            // Unity builds each listed scene from its saved file whether it is open or not; here
            // any path other than the active scene's, or an empty one, fails the build.
            string notOpen = buildPlayerOptions.scenes.FirstOrDefault(s => string.IsNullOrEmpty(s) || s != openScene);
            string error = buildPlayerOptions.target != EditorUserBuildSettings.activeBuildTarget
                ? $"Build target {buildPlayerOptions.target} is not the active build target {EditorUserBuildSettings.activeBuildTarget}"
                : notOpen != null ? $"Scene '{notOpen}' is not the open scene" : null;
            if (error != null)
            {
                BuildStepMessage message = new BuildStepMessage { type = LogType.Error, content = error };
                return new BuildReport(BuildResult.Failed, 0, watch.Elapsed, new BuildStep { name = "Build player", messages = new[] { message } });
            }

            string location = buildPlayerOptions.locationPathName;
            string name = Path.GetFileName(Path.GetFullPath(location).TrimEnd('/'));
            string buildFolder = Path.Combine(location, "Build");
            Directory.CreateDirectory(buildFolder);
            bool gzip = PlayerSettings.WebGL.compressionFormat == WebGLCompressionFormat.Gzip;
            Dictionary<string, string> files = new Dictionary<string, string>
            {
                [Path.Combine(location, "index.html")] = $"<!DOCTYPE html>\n<html><body><canvas id=\"unity-canvas\"></canvas><script src=\"Build/{name}.loader.js\"></script></body></html>\n",
                [Path.Combine(buildFolder, name + ".loader.js")] = $"// WebGL loader placeholder: loads {name}.framework.js, {name}.wasm and {name}.data\n",
                [Path.Combine(buildFolder, name + ".framework.js")] = "// WebGL framework placeholder: the WebGL compiler is not rebuilt\n",
                [Path.Combine(buildFolder, name + ".wasm")] = "WebAssembly placeholder: the WebGL compiler is not rebuilt\n",
                [Path.Combine(buildFolder, name + ".data")] = SceneManager.active.ToJson()
            };
            long totalSize = 0;
            foreach (KeyValuePair<string, string> file in files)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(file.Value);
                string path = file.Key;
                if (gzip && path.StartsWith(buildFolder) && !path.EndsWith(".loader.js"))
                {
                    MemoryStream compressed = new MemoryStream();
                    using (GZipStream stream = new GZipStream(compressed, CompressionLevel.Optimal)) stream.Write(bytes);
                    bytes = compressed.ToArray();
                    path += ".gz";
                }
                File.WriteAllBytes(path, bytes);
                totalSize += bytes.Length;
            }
            return new BuildReport(BuildResult.Succeeded, (ulong)totalSize, watch.Elapsed, new BuildStep { name = "Build player", messages = new BuildStepMessage[0] });
        }
    }
}

namespace UnityEditor.Build.Reporting
{
    public enum BuildResult { Unknown, Succeeded, Failed, Cancelled }

    public struct BuildSummary
    {
        public BuildResult result { get; internal set; }
        public ulong totalSize { get; internal set; }
        public TimeSpan totalTime { get; internal set; }
    }

    public struct BuildStepMessage
    {
        public LogType type { get; internal set; }
        public string content { get; internal set; }
    }

    public struct BuildStep
    {
        public string name { get; internal set; }
        public BuildStepMessage[] messages { get; internal set; }
    }

    public class BuildReport
    {
        internal BuildReport(BuildResult result, ulong totalSize, TimeSpan totalTime, params BuildStep[] steps)
        {
            summary = new BuildSummary { result = result, totalSize = totalSize, totalTime = totalTime };
            this.steps = steps;
        }

        public BuildSummary summary { get; }
        public BuildStep[] steps { get; }
    }
}

namespace UnityEditor.SceneManagement
{
    public static class EditorSceneManager
    {
        /// <summary>Writes the scene's objects to the file and gives the scene that path and name.</summary>
        public static bool SaveScene(Scene scene, string dstScenePath)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(dstScenePath)));
            scene.state.path = dstScenePath;
            scene.state.name = Path.GetFileNameWithoutExtension(dstScenePath);
            // Unity writes scenes in its YAML text format; here the file holds the JSON from
            // ToJson.
            File.WriteAllText(dstScenePath, scene.state.ToJson());
            return true;
        }
    }
}
