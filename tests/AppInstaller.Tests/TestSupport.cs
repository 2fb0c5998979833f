using System;
using System.IO;
using Xunit;

// InstallLog, LocalizationManager and the registry stand-in are static state shared by all tests.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AppInstaller.Tests
{
    /// <summary>A folder in the temp directory, removed with everything in it when the test ends.</summary>
    public sealed class TempDir : IDisposable
    {
        public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "appinstaller-tests-" + Guid.NewGuid().ToString("N"));

        public TempDir() => Directory.CreateDirectory(Path);

        public string File(string relative, string content = "x")
        {
            string full = System.IO.Path.Combine(Path, relative);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full)!);
            System.IO.File.WriteAllText(full, content);
            return full;
        }

        public void Dispose()
        {
            try { Directory.Delete(Path, true); } catch { }
        }
    }
}
