/*
 * Creates a uniquely named folder under the system temp path and deletes it with its content on
 * Dispose. An IOException during deletion is ignored, so a file still in use does not fail the
 * test.
 */
using System;
using System.IO;

namespace Maps.Avizo2D.Plugin.Tests
{
    /// <summary>A temporary folder, deleted with its content.</summary>
    public sealed class TestFolder : IDisposable
    {
        public TestFolder()
        {
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "avizo2d-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path);
        }

        public string Path { get; }

        public void Dispose()
        {
            try
            {
                Directory.Delete(Path, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
