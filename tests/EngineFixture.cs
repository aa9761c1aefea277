using System;
using System.IO;
using Xunit;

// The engine keeps its state in static classes, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Mivanix.EslControl.Tests
{
    /// <summary>
    /// Every test works in one temporary data folder: settings, databases, Input, Output and
    /// Templates all go there (EWS_PERSISTENT_DATA_DIR), never into the user's own.
    /// </summary>
    public static class DataFolder
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "esl-tests-" + Guid.NewGuid().ToString("N"));

        public static void Use()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable(PathHelper.PersistentDataDirectoryEnvironmentVariable, Root);
        }
    }

    /// <summary>
    /// One engine for the tests that need it, started the way EslServer's Program starts it.
    /// </summary>
    public sealed class EngineFixture : IDisposable
    {
        public EslService Service { get; }

        public EngineFixture()
        {
            DataFolder.Use();
            EslController.Init(true);
            Assert.True(EslController.Start(true, "1.0.0"));
            Service = new EslService();
        }

        public void Dispose()
        {
            EslController.Stop();
        }
    }

    [CollectionDefinition("Engine")]
    public class EngineCollection : ICollectionFixture<EngineFixture>
    {
    }
}
