using System;
using System.IO;
using System.Linq;
using Xunit;

// The library's classes are process-wide singletons, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ixdalin.Licensing.Tests
{
    /// <summary>
    /// A fresh folder under the system's temp folder, removed again on Dispose.
    /// </summary>
    internal sealed class TempDir : IDisposable
    {
        public string Path { get; } =
            System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public TempDir()
        {
            Directory.CreateDirectory(Path);
        }

        /// <summary>
        /// Writes a file below this folder, creating the folders on its way.
        /// </summary>
        public string Write(string relativePath, string content)
        {
            var file = System.IO.Path.Combine(Path, relativePath);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file));
            File.WriteAllText(file, content);
            return file;
        }

        /// <summary>
        /// Every file below this folder with its content, to tell whether anything changed.
        /// </summary>
        public string[] Snapshot()
        {
            return Directory.GetFiles(Path, "*", SearchOption.AllDirectories).OrderBy(f => f)
                .Select(f => f + "=" + File.ReadAllText(f)).ToArray();
        }

        public void Dispose()
        {
            Directory.Delete(Path, true);
        }
    }
}
