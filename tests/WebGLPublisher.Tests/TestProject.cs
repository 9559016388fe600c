using System;
using System.Collections.Generic;
using System.IO;
using EditorHost;
using UnityEditor;
using WebGLPublisher;
using Xunit;

// Tests share the current directory, EditorPrefs and the plug-in's static state: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WebGLPublisher.Tests
{
    /// <summary>For each test, a fresh home for EditorPrefs and a fresh project, opened by the editor host with its demo scene.</summary>
    public abstract class TestProject : IDisposable
    {
        private static readonly string TestsRoot = Path.Combine(Path.GetTempPath(), "webgl-publisher-tests");
        private readonly string root = Path.Combine(TestsRoot, Guid.NewGuid().ToString("N"));
        private readonly string previousDirectory = Directory.GetCurrentDirectory();
        protected readonly string Project;

        protected TestProject()
        {
            Project = Path.Combine(root, "project");
            Environment.SetEnvironmentVariable("HOME", Path.Combine(root, "home"));
            Environment.SetEnvironmentVariable("TMPDIR", Directory.CreateDirectory(Path.Combine(root, "tmp")).FullName);
            Answer();
            Program.OpenProject(Project);
            SecureConfig.ClearCache();
            ApiConfigManager.ClearCache();
        }

        /// <summary>The lines that the next dialogs and panels read; after them every dialog answers false.</summary>
        protected static void Answer(params string[] lines) => Console.SetIn(new StringReader(string.Join("\n", lines) + "\n"));

        /// <summary>A later start of the editor: the welcome question answered "no" and updates checked today.</summary>
        protected static void StartEditor()
        {
            EditorPrefs.SetBool("SeltaLin_FirstImport", true);
            EditorPrefs.SetBool("SeltaLin_AutoOpen", false);
            EditorPrefs.SetString("WebGLPublisher_LastUpdateCheck", DateTime.Now.Ticks.ToString());
            Program.LoadPlugin();
        }

        protected static void OpenPublisher()
        {
            StartEditor();
            EditorApplication.ExecuteMenuItem("Window/IxmeRen ARBox Publisher");
        }

        /// <summary>Runs editor frames until the plug-in is idle, then draws the focused window.</summary>
        protected static List<string> WaitAndDraw()
        {
            Assert.True(EditorDriver.WaitUntilIdle(TimeSpan.FromMinutes(1)));
            return EditorDriver.Draw();
        }

        /// <summary>As the host's click: queued, drawn, one editor frame run; returns the drawn controls.</summary>
        protected static List<string> Click(string name)
        {
            EditorDriver.QueueClick(name);
            List<string> controls = EditorDriver.Draw();
            EditorDriver.RunFrame();
            return controls;
        }

        public virtual void Dispose()
        {
            EditorDriver.CloseAll();
            EditorDriver.WaitUntilIdle(TimeSpan.FromSeconds(30));
            Directory.SetCurrentDirectory(previousDirectory);
            Directory.Delete(root, true);
        }
    }
}
