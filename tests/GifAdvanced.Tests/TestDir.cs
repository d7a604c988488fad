using GifClient.Util;
using System;
using System.IO;
using Xunit;

// The settings live in static state (Config.Dir, the loaded instances): one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GifAdvanced.Tests
{
    /// <summary>
    /// A temporary folder that also holds the settings while a test runs.
    /// </summary>
    public sealed class TestDir : IDisposable
    {
        public string Path { get; } = Directory.CreateTempSubdirectory("gifadvanced-test").FullName;

        public TestDir()
        {
            Config.Dir = Path;
            Config.Reload();
            UserConfig.Reload();
        }

        public string File(string name) => System.IO.Path.Combine(Path, name);

        public void Dispose()
        {
            Directory.Delete(Path, true);
        }
    }
}
