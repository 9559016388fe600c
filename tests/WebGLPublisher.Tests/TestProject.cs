using System;
using System.IO;
using UnityEditor;
using WebGLPublisher;
using Xunit;

// Tests share the current directory, EditorPrefs and the plug-in's static state: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WebGLPublisher.Tests
{
    /// <summary>A fresh project folder as the current directory and a fresh home for EditorPrefs, for each test.</summary>
    public abstract class TestProject : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), "webgl-publisher-tests", Guid.NewGuid().ToString("N"));
        private readonly string previousDirectory = Directory.GetCurrentDirectory();
        protected readonly string Project;

        protected TestProject()
        {
            Project = Path.Combine(root, "project");
            Directory.CreateDirectory(Path.Combine(Project, "Assets"));
            Directory.CreateDirectory(Path.Combine(Project, "ProjectSettings"));
            Environment.SetEnvironmentVariable("HOME", Path.Combine(root, "home"));
            Directory.SetCurrentDirectory(Project);
            SecureConfig.ClearCache();
            ApiConfigManager.ClearCache();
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
